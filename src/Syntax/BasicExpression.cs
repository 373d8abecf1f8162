namespace BraraLor.Core.Syntax;

/// <summary>Base class for all BASIC expressions.</summary>
public abstract record BasicExpression;

/// <summary>Represents a numeric literal.</summary>
/// <param name="Value">The numeric value.</param>
public sealed record NumberExpression(double Value) : BasicExpression;

/// <summary>Represents a string literal.</summary>
/// <param name="Value">The string value without quotes.</param>
public sealed record StringExpression(string Value) : BasicExpression;

/// <summary>Represents a variable reference.</summary>
/// <param name="Name">The variable name.</param>
public sealed record VariableExpression(string Name) : BasicExpression;

/// <summary>Represents an array element reference.</summary>
/// <param name="Name">The array name.</param>
/// <param name="Indices">The index expressions.</param>
public sealed record ArrayExpression(string Name, IReadOnlyList<BasicExpression> Indices) : BasicExpression;
