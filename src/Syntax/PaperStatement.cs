/*
 * Syntax record with one color expression operand and its source line.
 */
namespace BraraLor.Core.Syntax;

public sealed record PaperStatement(BasicExpression Color, int SourceLine) : BasicStatement(SourceLine);
