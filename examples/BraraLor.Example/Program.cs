using BraraLor.Core.CodeGen;
using BraraLor.Core.Interpreter;
using BraraLor.Core.Lexing;
using BraraLor.Core.Parsing;
using BraraLor.Core.Syntax;

if (args.Length < 2 || args[0] is not ("run" or "c"))
{
    Console.Error.WriteLine("usage: run FILE | c FILE");
    return 64;
}

try
{
    var program = new Parser().Parse(File.ReadAllText(args[1]));
    if (args[0] == "c")
    {
        Console.Write(new SingleFileCEmitter().Emit(program));
        return 0;
    }

    await using var interpreter = new BasicInterpreter(program);
    interpreter.OnConsoleOutput += Console.Write;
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
return 1;
