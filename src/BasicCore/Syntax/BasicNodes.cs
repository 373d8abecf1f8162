using System;
using System.Collections.Generic;

namespace BraraLor.Core.Syntax;

public sealed record StringSliceExpression(string Name, BasicExpression Start, BasicExpression End) : BasicExpression;
public sealed record UnaryExpression(string Operator, BasicExpression Operand) : BasicExpression;
public sealed record BinaryExpression(BasicExpression Left, string Operator, BasicExpression Right) : BasicExpression;
public sealed record CallExpression(string Name, IReadOnlyList<BasicExpression> Arguments) : BasicExpression;
public sealed class BasicSyntaxException : Exception
{
    public int Line { get; }
    public int Column { get; }
}
