namespace BraraLor.Core.Syntax;

/// <summary>Represents an INPUT or LINE INPUT statement that reads user input.</summary>
/// <param name="Prompt">Optional prompt string displayed before input.</param>
/// <param name="Names">Variable and array element names to assign input to.</param>
/// <param name="SourceLine">1-based source line number.</param>
/// <param name="Channel">Optional file channel number.</param>
/// <param name="LineInput">True for LINE INPUT, false for INPUT.</param>
public sealed record InputStatement(
    string Prompt,
    IReadOnlyList<string> Names,
    int SourceLine,
    int? Channel = null,
    bool LineInput = false) : BasicStatement(SourceLine);
