/*
 * Immutable records describing parsed statements, each carrying its source line through the shared
 * abstract base.
 */
using System.Collections.Generic;
using BraraLor.Core.Lexing;

namespace BraraLor.Core.Syntax;

public abstract record BasicStatement(int SourceLine);

public sealed record AssignmentStatement(
	string Name,
	IReadOnlyList<BasicExpression> Indices,
	BasicExpression Value,
	int SourceLine
) : BasicStatement(SourceLine);

public sealed record DimStatement(
	string Name,
	IReadOnlyList<BasicExpression> Dimensions,
	int SourceLine
) : BasicStatement(SourceLine);

/// <summary>
/// Channel defaults to null, so callers that omit it build a print with no channel set.
/// </summary>
public sealed record PrintStatement(
	IReadOnlyList<PrintItem> Items,
	bool NewLine,
	int SourceLine,
	int? Channel = null
) : BasicStatement(SourceLine);

public sealed record PrintAtStatement(
	BasicExpression Row,
	BasicExpression Column,
	BasicExpression Value,
	int SourceLine
) : BasicStatement(SourceLine);

public sealed record PrintItem(
	BasicExpression Expression,
	PrintSeparator SeparatorAfter
);

/// <summary>
/// Then and Else each hold a single statement, and Else may be null.
/// </summary>
public sealed record IfStatement(
	BasicExpression Condition,
	BasicStatement Then,
	BasicStatement? Else,
	int SourceLine
) : BasicStatement(SourceLine);
