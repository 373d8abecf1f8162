/*
 * Parses the BASIC file named by the second argument, then acts on the first argument. It writes
 * the emitted C to standard output, builds an executable at the path in the third argument, or
 * runs the program in the interpreter tied to the console. Lex, syntax, runtime and file-access
 * errors are written to standard error and end with exit code 1, and other exceptions are not
 * caught here.
 */
using BraraLor.Core.CodeGen;
using BraraLor.Core.Interpreter;
using BraraLor.Core.Lexing;
using BraraLor.Core.Parsing;
using BraraLor.Core.Syntax;

// Rejects a missing file argument, an unknown command, and build given without an output path.
if (args.Length < 2 || args[0] is not ("run" or "c" or "build") || (args[0] == "build" && args.Length < 3))
{
    Console.Error.WriteLine("usage: run FILE | c FILE | build FILE OUT");
    return 64;
}

try
{
    // Parsing comes first for every command, so lex and syntax errors reach the handlers below
    // before anything is emitted, built or run.
    var program = new Parser().Parse(File.ReadAllText(args[1]));
    if (args[0] == "c")
    {
        Console.Write(new SingleFileCEmitter().Emit(program));
        return 0;
    }
    if (args[0] == "build")
    {
        var result = await new ClangAotCompilationService().CompileAsync(program, args[2]);
        Console.Error.Write(result.StandardError);
        return result.Succeeded ? 0 : 1;
    }

    await using var interpreter = new BasicInterpreter(program);
    interpreter.OnConsoleOutput += Console.Write;
    // At end of input ReadLine gives null, and that is answered as an empty line.
    interpreter.OnConsoleInputRequested += (_, _) => Task.FromResult(Console.ReadLine() ?? string.Empty);
    await interpreter.RunAsync();
    return 0;
}
catch (BasicSyntaxException error)
{
    Console.Error.WriteLine($"Syntax error at line {error.Line}, column {error.Column}: {error.Message}");
}
catch (BasicLexException error)
{
    Console.Error.WriteLine($"Syntax error at line {error.Line}, column {error.Column}: {error.Message}");
}
catch (BasicRuntimeException error)
{
    Console.Error.WriteLine($"Runtime error at line {error.SourceLine}: {error.Message}");
}
catch (Exception error) when (error is IOException or UnauthorizedAccessException)
{
    Console.Error.WriteLine(error.Message);
}
return 1;
