/*
 * Immutable syntax record with no operands, carrying only its source line.
 */
namespace BraraLor.Core.Syntax;

public sealed record ClsStatement(int SourceLine) : BasicStatement(SourceLine);
