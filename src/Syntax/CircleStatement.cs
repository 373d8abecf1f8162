namespace BraraLor.Core.Syntax;

/// <summary>Represents a CIRCLE statement that draws a circle.</summary>
/// <param name="X">Expression evaluating to the X center coordinate.</param>
/// <param name="Y">Expression evaluating to the Y center coordinate.</param>
/// <param name="Radius">Expression evaluating to the radius.</param>
/// <param name="Color">Expression evaluating to the color.</param>
/// <param name="Fill">Expression evaluating to the fill mode.</param>
/// <param name="SourceLine">1-based source line number.</param>
public sealed record CircleStatement(
    BasicExpression X,
    BasicExpression Y,
    BasicExpression Radius,
    BasicExpression Color,
    BasicExpression Fill,
    int SourceLine) : BasicStatement(SourceLine);
