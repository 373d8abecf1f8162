/*
 * Syntax record holding a mode expression operand and its source line.
 */
namespace BraraLor.Core.Syntax;

public sealed record ScreenStatement(BasicExpression Mode, int SourceLine) : BasicStatement(SourceLine);
