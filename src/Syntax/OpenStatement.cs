namespace BraraLor.Core.Syntax;

/// <summary>Represents an OPEN statement that opens a file for reading or writing.</summary>
/// <param name="Channel">The file channel number expression.</param>
/// <param name="FileName">The file name to open.</param>
/// <param name="Mode">The access mode expression.</param>
/// <param name="SourceLine">1-based source line number.</param>
public sealed record OpenStatement(BasicExpression Channel, BasicExpression FileName, BasicExpression Mode, int SourceLine) : BasicStatement(SourceLine);
