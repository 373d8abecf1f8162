namespace BraraLor.Core.CodeGen;

public sealed record ClangCompilationResult(
    string ExecutablePath,
    int ExitCode,
    string StandardOutput,
    string StandardError)
{
    public bool Succeeded => ExitCode == 0;
}
