/*
 * Syntax record keeping its duration as an expression node, not a number.
 */
namespace BraraLor.Core.Syntax;

public sealed record PauseStatement(BasicExpression Duration, int SourceLine) : BasicStatement(SourceLine);
