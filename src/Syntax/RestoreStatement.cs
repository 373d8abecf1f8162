/*
 * Syntax record whose TargetLine may be null, while SourceLine is required.
 */
namespace BraraLor.Core.Syntax;

public sealed record RestoreStatement(int? TargetLine, int SourceLine) : BasicStatement(SourceLine);
