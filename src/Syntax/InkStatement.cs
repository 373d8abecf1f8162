/*
 * Syntax record wrapping a single color expression and its source line.
 */
namespace BraraLor.Core.Syntax;

public sealed record InkStatement(BasicExpression Color, int SourceLine) : BasicStatement(SourceLine);
