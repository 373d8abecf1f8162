/*
 * Syntax record holding row and column expressions, in that order, plus source line.
 */
namespace BraraLor.Core.Syntax;

public sealed record LocateStatement(
    BasicExpression Row,
    BasicExpression Column,
    int SourceLine) : BasicStatement(SourceLine);
