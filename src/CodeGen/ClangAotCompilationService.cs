using BraraLor.Core.Emulation;
using BraraLor.Core.Formatting;
using BraraLor.Core.Lexer;
using BraraLor.Core.Models;
using BraraLor.Core.Parser;

namespace BraraLor.Core.CodeGen;

public sealed record ClangCompilationResult(
    string ExecutablePath,
    int ExitCode,
    string StandardOutput,
    string StandardError)
{
    public bool Succeeded => ExitCode == 0;
}
