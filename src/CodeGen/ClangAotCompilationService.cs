/*
 * Turns a parsed BASIC program into one C source file and builds it by running an external clang
 * process. CompileAsync emits the program's C and keeps only the embedded runtime C files whose
 * rb_ functions the emitted code names. It merges and trims that runtime, writes the combined
 * source beside the requested executable, and runs the compiler with the link flags collected for
 * the chosen files. The compiler's output and exit code come back as a ClangCompilationResult, not
 * as an exception.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Text.RegularExpressions;
using BraraLor.Core.Syntax;

namespace BraraLor.Core.CodeGen;

public sealed record ClangCompilationResult(
    string ExecutablePath,
    int ExitCode,
    string StandardOutput,
    string StandardError)
{
    /// <summary>
    /// Zero means success, so the -1 used when clang cannot be started also counts as failure.
    /// </summary>
    public bool Succeeded => ExitCode == 0;
}

/// <summary>Compiles a parsed BASIC program to a native executable: the emitted C and the C runtime, through clang.</summary>
/// <param name="compilerPath">The clang to run.</param>
public sealed class ClangAotCompilationService(string compilerPath = "clang")
{
    // Compiler and linker flags that a runtime file needs beyond the C library and libm, by file name.
    private static readonly Dictionary<string, string[]> RuntimeFlags = new(StringComparer.Ordinal)
    {
        ["archive.c"] = ["-lz"],
        ["crypto.c"] = ["-lcrypto", "-lz", "-luuid"],
        ["graphics.c"] = ["-lSDL2", "-lz"],
        ["json.c"] = ["-lcjson"],
        ["statistics.c"] = ["-lgsl", "-lgslcblas"],
        ["xml.c"] = ["-I/usr/include/libxml2", "-lxslt", "-lxml2"],
    };

    /// <summary>
    /// Captures the names of functions declared at the start of a line with static; a line such as
    /// 'static int rb_len(' gives rb_len, and the excluded characters keep a match from running
    /// past a statement, a body, an initializer or an earlier parenthesis.
    /// </summary>
    private static readonly Regex RuntimeFunction = new(@"(?m)^static[^;{=(]*?\b(rb_\w+)[ \t]*\(", RegexOptions.CultureInvariant);

    public async Task<ClangCompilationResult> CompileAsync(BasicProgram program, string executablePath, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(program);
        var emitted = new SingleFileCEmitter().Emit(program);
        // Only the runtime files that the program calls into; each file stands alone.
        var files = LoadRuntimeFiles()
            .Where(file => RuntimeFunction.Matches(file.Source).Any(match => Regex.IsMatch(emitted, $@"\b{match.Groups[1].Value}\b")))
            .ToArray();
        var runtime = CSourceOptimizer.PruneRuntime(CSourceOptimizer.GroupRuntimeSections(string.Join("\n", files.Select(static file => file.Source))), emitted);
        var source = CSourceOptimizer.DeduplicateIncludes(runtime + "\n" + emitted);

        var outputPath = Path.GetFullPath(executablePath);
        var sourcePath = Path.ChangeExtension(outputPath, ".c");
        await File.WriteAllTextAsync(sourcePath, source, cancellationToken).ConfigureAwait(false);
        var start = new ProcessStartInfo(compilerPath) { RedirectStandardOutput = true, RedirectStandardError = true };
        // The libraries come after the source file so the linker can resolve the runtime's
        // references against them.
        List<string> arguments = ["-std=c11", "-O2", sourcePath, "-o", outputPath, "-lm"];
        if (program.UsesGraphics) arguments.Add("-lSDL2");
        arguments.AddRange(files.SelectMany(file => RuntimeFlags.GetValueOrDefault(file.Name, [])).Distinct());
        arguments.ForEach(start.ArgumentList.Add);
        try
        {
            using var process = Process.Start(start)!;
            // Both pipes are drained while the process runs; waiting first could stall clang once
            // a full pipe buffer blocks its writes.
            var output = process.StandardOutput.ReadToEndAsync(cancellationToken);
            var error = process.StandardError.ReadToEndAsync(cancellationToken);
            await process.WaitForExitAsync(cancellationToken).ConfigureAwait(false);
            return new ClangCompilationResult(outputPath, process.ExitCode, await output.ConfigureAwait(false), await error.ConfigureAwait(false));
        }
        catch (Win32Exception ex)
        {
            return new ClangCompilationResult(outputPath, -1, string.Empty, $"Cannot run '{compilerPath}': {ex.Message}");
        }
    }

    private static IEnumerable<(string Name, string Source)> LoadRuntimeFiles()
    {
        var assembly = typeof(ClangAotCompilationService).Assembly;
        // Only .c resources are taken, in ordinal name order, so the merged source comes out the
        // same on every run.
        foreach (var name in assembly.GetManifestResourceNames().Where(static name => name.EndsWith(".c", StringComparison.Ordinal)).Order(StringComparer.Ordinal))
        {
            using var reader = new StreamReader(assembly.GetManifestResourceStream(name)!);
            yield return (name, reader.ReadToEnd());
        }
    }
}
