/*
 * Operand-free syntax record; value equality compares only the source line.
 */
namespace BraraLor.Core.Syntax;

public sealed record EndStatement(int SourceLine) : BasicStatement(SourceLine);
