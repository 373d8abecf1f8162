/*
 * Immutable records for a syntax tree: expression nodes nest other expressions, and a program
 * holds its lines plus a separate table of data entries. The exception carries a position
 * alongside its message.
 */
using System;
using System.Collections.Generic;

namespace BraraLor.Core.Syntax;

public sealed record StringSliceExpression(string Name, BasicExpression Start, BasicExpression End) : BasicExpression;
public sealed record UnaryExpression(string Operator, BasicExpression Operand) : BasicExpression;
public sealed record BinaryExpression(BasicExpression Left, string Operator, BasicExpression Right) : BasicExpression;
public sealed record CallExpression(string Name, IReadOnlyList<BasicExpression> Arguments) : BasicExpression;
public sealed record BasicProgram(IReadOnlyList<BasicLine> Lines, IReadOnlyList<DataEntry> DataTable, bool UsesGraphics);
/// <summary>
/// Number is nullable, so a line need not carry a line number; SourceLine is stored apart from it.
/// </summary>
public sealed record BasicLine(int? Number, IReadOnlyList<BasicStatement> Statements, int SourceLine);
/// <summary>
/// Each data value keeps both its line number and its source line.
/// </summary>
public sealed record DataEntry(BasicValue Value, int LineNumber, int SourceLine);
public sealed class BasicSyntaxException(string message, int line, int column) : Exception(message)
{
    public int Line { get; } = line;
    public int Column { get; } = column;
}
