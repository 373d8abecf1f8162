/*
 * Syntax record holding two expression operands, foreground then background, plus source line.
 */
namespace BraraLor.Core.Syntax;

public sealed record ColorStatement(
    BasicExpression Foreground,
    BasicExpression Background,
    int SourceLine) : BasicStatement(SourceLine);
