namespace BraraLor.Core.Syntax;

/// <summary>Represents a CLOSE statement that closes a file channel.</summary>
/// <param name="Channel">The file channel number expression.</param>
/// <param name="SourceLine">1-based source line number.</param>
public sealed record CloseStatement(BasicExpression Channel, int SourceLine) : BasicStatement(SourceLine);
