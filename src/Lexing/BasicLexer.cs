/*
 * Turns BASIC source text into a flat list of tokens, each tagged with the 1-based line and column
 * where it starts. Tokenize wraps the span in a Scanner, whose loop marks each token's start and
 * passes one character to ScanToken. ScanToken dispatches to helpers for identifiers, numbers,
 * radix literals, strings and comments. Every token is recorded through Add, which stamps the
 * saved start column and the current line. Malformed input raises BasicLexException at the token's
 * start position, and a successful scan ends with an EndOfFile token.
 */
using System.Globalization;
using System.Text;

namespace BraraLor.Core.Lexing;

/// <summary>
/// NumberValue is only set for Number tokens and is 0 otherwise; identifier and keyword Text is
/// upper-cased.
/// </summary>
public readonly record struct Token(TokenKind Kind, string Text, double NumberValue, int Line, int Column);

/// <summary>
/// Line and Column are the 1-based start of the token being scanned when the error arose.
/// </summary>
public sealed class BasicLexException(string message, int line, int column) : Exception(message)
{
    public int Line { get; } = line;
    public int Column { get; } = column;
}

public static class Lexer
{
    /// <summary>
    /// The lookup ignores case, so "print" and "Print" both count as keywords; REM is intercepted
    /// before this set is consulted.
    /// </summary>
    private static readonly HashSet<string> Keywords = new(StringComparer.OrdinalIgnoreCase)
    {
        "LET", "DIM", "PRINT", "IF", "THEN", "ELSE", "GOTO", "GOSUB", "RETURN", "FOR", "TO", "STEP", "NEXT",
        "WHILE", "WEND", "DATA", "READ", "RESTORE", "PAUSE", "END", "STOP", "CLS", "INK", "PAPER", "COLOR",
        "LOCATE", "AT", "SCREEN", "PALETTE", "PSET", "PLOT", "LINE", "DRAW", "BOX", "CIRCLE", "INPUT", "OPEN",
        "CLOSE", "LINEINPUT", "MOD", "AND", "OR", "NOT", "REM", "EOF", "TIMER", "INKEY$", "ABS", "INT", "SGN",
        "SQR", "SQRT", "SIN", "COS", "TAN", "ATN", "ASIN", "ACOS", "LOG", "LOG10", "LN", "EXP", "POWER", "POW",
        "FLOOR", "CEIL", "ROUND", "TRUNC", "RND", "UTF8VALID", "LEN", "LEFT$", "RIGHT$", "MID$", "CHR$", "ASC",
        "STR$", "VAL", "POINT"
    };

    public static IReadOnlyList<Token> Tokenize(ReadOnlySpan<char> source)
    {
        var scanner = new Scanner(source);
        return scanner.ScanTokens();
    }

    /// <summary>
    /// Declared as a ref struct because it holds a ReadOnlySpan, so it cannot outlive the Tokenize
    /// call that creates it.
    /// </summary>
    private ref struct Scanner
    {
        private readonly ReadOnlySpan<char> _source;
        private readonly List<Token> _tokens;
        private int _start;
        private int _current;
        private int _line;
        private int _column;
        /// <summary>
        /// Frozen at each token's first character, so multi-character tokens and errors report
        /// where the token began rather than where scanning stopped.
        /// </summary>
        private int _startColumn;

        public Scanner(ReadOnlySpan<char> source)
        {
            _source = source;
            _tokens = [];
            _line = 1;
            _column = 1;
            _startColumn = 1;
        }

        private readonly bool AtEnd => _current >= _source.Length;

        public IReadOnlyList<Token> ScanTokens()
        {
            while (!AtEnd)
            {
                _start = _current;
                _startColumn = _column;
                ScanToken();
            }

            // Appended after the last character even for empty input, so the token list is never
            // empty.
            _tokens.Add(new(TokenKind.EndOfFile, string.Empty, 0, _line, _column));
            return _tokens;
        }

        private char Advance()
        {
            var c = _source[_current++];
            _column++;
            return c;
        }

        /// <summary>
        /// '\0' is returned past the end, so lookahead tests simply fail instead of indexing out of
        /// range.
        /// </summary>
        private readonly char Peek() => AtEnd ? '\0' : _source[_current];
        private readonly char PeekNext() => _current + 1 < _source.Length ? _source[_current + 1] : '\0';

        private bool Match(char expected)
        {
            if (AtEnd || _source[_current] != expected) return false;
            _current++;
            _column++;
            return true;
        }

        private void ScanToken()
        {
            var c = Advance();
            switch (c)
            {
                case ' ':
                case '\t':
                case '\f': return;
                // A CR followed by LF is consumed as a single NewLine token, and a lone CR also
                // ends a line.
                case '\r':
                    Match('\n');
                    Add(TokenKind.NewLine, "\\n");
                    _line++; _column = 1; return;
                case '\n': Add(TokenKind.NewLine, "\\n"); _line++; _column = 1; return;
                case '\'': SkipComment(); return;
                case '"': ScanString(); return;
                case ':': Add(TokenKind.Colon, ":"); return;
                case ',': Add(TokenKind.Comma, ","); return;
                case ';': Add(TokenKind.Semicolon, ";"); return;
                case '(' : Add(TokenKind.LeftParen, "("); return;
                case ')' : Add(TokenKind.RightParen, ")"); return;
                case '+': Add(TokenKind.Plus, "+"); return;
                case '-': Add(TokenKind.Minus, "-"); return;
                case '*': Add(TokenKind.Star, "*"); return;
                case '/': Add(TokenKind.Slash, "/"); return;
                case '^': Add(TokenKind.Power, "^"); return;
                case '=': Add(TokenKind.Equal, "="); return;
                case '<':
                    if (Match('=')) { Add(TokenKind.LessEqual, "<="); return; }
                    if (Match('>')) { Add(TokenKind.NotEqual, "<>"); return; }
                    Add(TokenKind.Less, "<"); return;
                // The slice yields ">" or ">=" depending on whether Match consumed the '='.
                case '>': Add(Match('=') ? TokenKind.GreaterEqual : TokenKind.Greater, _source[_start..(_current)].ToString()); return;
                case '#': Add(TokenKind.Hash, "#"); return;
                case '&': ScanRadixNumber(); return;
                default:
                    // Characters not listed above, such as '.', fall through to the throw, so ".5"
                    // is rejected.
                    if (char.IsDigit(c)) { ScanNumber(); return; }
                    // char.IsLetter accepts any Unicode letter, not only ASCII.
                    if (char.IsLetter(c) || c == '_') { ScanIdentifier(); return; }
                    throw new BasicLexException($"Unexpected character '{c}'", _line, _startColumn);
            }
        }

        private void ScanIdentifier()
        {
            while (char.IsLetterOrDigit(Peek()) || Peek() == '_') Advance();
            // A trailing $ becomes part of the name, so "left$" yields Keyword "LEFT$".
            if (Peek() == '$') Advance();
            var text = _source[_start.._current].ToString();
            // The rest of the line is dropped; "REMARK" is a longer identifier and is not treated
            // as a comment.
            if (string.Equals(text, "REM", StringComparison.OrdinalIgnoreCase))
            {
                SkipComment();
                return;
            }
            var isKeyword = Keywords.Contains(text);
            Add(isKeyword ? TokenKind.Keyword : TokenKind.Identifier, text.ToUpperInvariant());
        }

        private void ScanNumber()
        {
            while (char.IsDigit(Peek())) Advance();
            // The '.' is taken only when a digit follows, so "3." yields Number 3 and then fails
            // on '.'.
            if (Peek() == '.' && char.IsDigit(PeekNext()))
            {
                Advance();
                while (char.IsDigit(Peek())) Advance();
            }
            if (Peek() is 'E' or 'e')
            {
                var mark = _current;
                Advance();
                if (Peek() is '+' or '-') Advance();
                // With no exponent digits the scan rewinds both position and column, so "2E" lexes
                // as Number 2 followed by identifier "E".
                if (!char.IsDigit(Peek())) { _column -= _current - mark; _current = mark; }
                else while (char.IsDigit(Peek())) Advance();
            }
            var text = _source[_start.._current].ToString();
            // Invariant culture makes "1.5e3" parse as 1500 regardless of locale.
            if (!double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
                throw new BasicLexException($"Invalid number '{text}'", _line, _startColumn);
            Add(TokenKind.Number, text, value);
        }

        private void ScanRadixNumber()
        {
            var marker = Peek();
            if (marker is not ('H' or 'h' or 'B' or 'b')) throw new BasicLexException("Expected H or B after '&'", _line, _startColumn);
            Advance();
            var start = _current;
            while (char.IsAsciiHexDigit(Peek())) Advance();
            if (start == _current) throw new BasicLexException("Expected digits after radix prefix", _line, _startColumn);
            var text = _source[start.._current].ToString();
            var binary = marker is 'B' or 'b';
            // Hex digits are scanned for both radixes, so binary text is checked afterwards and
            // "&B102" raises an error.
            if (binary && text.Any(ch => ch is not ('0' or '1'))) throw new BasicLexException("Binary literals may contain only 0 and 1", _line, _startColumn);
            long value;
            // "&H1F" gives 31 and "&B101" gives 5; Convert reads 16 hex digits as two's
            // complement, so "&HFFFFFFFFFFFFFFFF" gives -1.
            try { value = Convert.ToInt64(text, binary ? 2 : 16); }
            catch (OverflowException) { throw new BasicLexException($"Radix literal '{text}' is too large", _line, _startColumn); }
            // Text keeps the prefix, for example "&H1F".
            Add(TokenKind.Number, _source[_start.._current].ToString(), value);
        }

        private void ScanString()
        {
            var sb = new StringBuilder();
            while (!AtEnd)
            {
                var c = Advance();
                if (c == '"')
                {
                    // A doubled quote is an escaped quote: "say ""hi""" yields say "hi". The token
                    // text excludes the delimiters.
                    if (Peek() == '"') { sb.Append('"'); Advance(); continue; }
                    Add(TokenKind.String, sb.ToString());
                    return;
                }
                // Strings cannot span lines, and the error points at the opening quote.
                if (c is '\n' or '\r') throw new BasicLexException("Unterminated string literal", _line, _startColumn);
                sb.Append(c);
            }
            throw new BasicLexException("Unterminated string literal", _line, _startColumn);
        }

        /// <summary>
        /// Stops before the line break, so the newline still produces its own NewLine token.
        /// </summary>
        private void SkipComment()
        {
            while (!AtEnd && Peek() is not ('\n' or '\r')) Advance();
        }

        private void Add(TokenKind kind, string text, double number = 0) => _tokens.Add(new(kind, text, number, _line, _startColumn));
    }
}
