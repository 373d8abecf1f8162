/*
 * Separator kinds for print items; None is zero, so it is the default value.
 */
namespace BraraLor.Core.Syntax;

public enum PrintSeparator
{
    None,
    Semicolon,
    Comma,
}
