/*
 * Categories of lexed tokens, from end and line markers through literals to punctuation and
 * comparison operators; EndOfFile is zero, the default value.
 */
namespace BraraLor.Core.Lexing;

public enum TokenKind
{
    EndOfFile,
    NewLine,
    Identifier,
    Keyword,
    Number,
    String,
    Colon,
    Comma,
    Semicolon,
    LeftParen,
    RightParen,
    Hash,
    Plus,
    Minus,
    Star,
    Slash,
    Power,
    Equal,
    NotEqual,
    Less,
    Greater,
    LessEqual,
    GreaterEqual,
}
