namespace BraraLor.Core.Syntax;

// Graphics Statements
/// <summary>Represents a PALETTE statement (palette index + RGB components).</summary>
/// <param name="Index">Palette index expression.</param>
/// <param name="Red">Red component expression.</param>
/// <param name="Green">Green component expression.</param>
/// <param name="Blue">Blue component expression.</param>
public sealed record PaletteStatement(
    BasicExpression Index,
    BasicExpression Red,
    BasicExpression Green,
    BasicExpression Blue,
    int SourceLine) : BasicStatement(SourceLine);

/// <summary>Represents a PSET statement (single pixel).</summary>
/// <param name="X">X coordinate expression.</param>
/// <param name="Y">Y coordinate expression.</param>
/// <param name="Color">Color index expression.</param>
public sealed record PsetStatement(
    BasicExpression X,
    BasicExpression Y,
    BasicExpression Color,
    int SourceLine) : BasicStatement(SourceLine);

/// <summary>Represents a LINE statement.</summary>
/// <param name="X1">Start X expression.</param>
/// <param name="Y1">Start Y expression.</param>
/// <param name="X2">End X expression.</param>
/// <param name="Y2">End Y expression.</param>
/// <param name="Color">Color index expression.</param>
public sealed record LineStatement(
    BasicExpression X1,
    BasicExpression Y1,
    BasicExpression X2,
    BasicExpression Y2,
    BasicExpression Color,
    int SourceLine) : BasicStatement(SourceLine);

/// <summary>Represents a DRAW statement (relative line).</summary>
/// <param name="Dx">Relative X offset expression.</param>
/// <param name="Dy">Relative Y offset expression.</param>
public sealed record DrawStatement(
    BasicExpression Dx,
    BasicExpression Dy,
    int SourceLine) : BasicStatement(SourceLine);

/// <summary>Represents a BOX statement (rectangle, optional fill).</summary>
/// <param name="X1">Left X expression.</param>
/// <param name="Y1">Top Y expression.</param>
/// <param name="X2">Right X expression.</param>
/// <param name="Y2">Bottom Y expression.</param>
/// <param name="Color">Color index expression.</param>
/// <param name="Fill">Fill flag expression.</param>
public sealed record BoxStatement(
    BasicExpression X1,
    BasicExpression Y1,
    BasicExpression X2,
    BasicExpression Y2,
    BasicExpression Color,
    BasicExpression Fill,
    int SourceLine) : BasicStatement(SourceLine);
