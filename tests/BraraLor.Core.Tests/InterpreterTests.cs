/*
 * Tests for parsing and for BasicInterpreter. They cover console output and input through its
 * events, file channels, virtual-screen graphics, the debugger's pause, step and stop states, and
 * runtime errors tied to their source line. RunAsync is the shared helper, and
 * CompiledProgramTests uses it to get the text a compiled program must match.
 */
using System.Text;
using BraraLor.Core.Interpreter;
using BraraLor.Core.Parsing;
using BraraLor.Core.Syntax;

namespace BraraLor.Core.Tests;

public sealed class InterpreterTests
{
    /// <summary>
    /// Answers are handed out in order, one per input request, and a program that asks for more
    /// than were given makes Dequeue throw. A run that ends in any state but Completed fails, and
    /// line endings are normalized to \n.
    /// </summary>
    internal static async Task<string> RunAsync(string source, params string[] input)
    {
        await using var interpreter = new BasicInterpreter(new Parser().Parse(source));
        var output = new StringBuilder();
        var answers = new Queue<string>(input);
        interpreter.OnConsoleOutput += text => output.Append(text);
        interpreter.OnConsoleInputRequested += (_, _) => Task.FromResult(answers.Dequeue());
        await interpreter.RunAsync();
        Assert.Equal(BasicExecutionState.Completed, interpreter.State);
        return output.ToString().ReplaceLineEndings("\n");
    }

    [Fact]
    public void ParseBuildsLinesDataAndGraphicsFlagAndReportsSyntaxErrorPosition()
    {
        var program = new Parser().Parse("10 DATA 1, \"A\"\n20 PSET 1, 2 : PRINT X\n");
        Assert.Equal([10, 20], program.Lines.Select(line => line.Number!.Value));
        Assert.IsType<PrintStatement>(program.Lines[1].Statements[1]);
        Assert.Equal(["1", "A"], program.DataTable.Select(entry => entry.Value.AsString()));
        Assert.True(program.UsesGraphics);

        // Column 8 of 20 LET = 5 is the = sign, standing where a variable name is expected.
        var error = Assert.Throws<BasicSyntaxException>(() => new Parser().Parse("10 PRINT 1\n20 LET = 5\n"));
        Assert.Equal((2, 8), (error.Line, error.Column));
        // A GOTO to a line that does not exist is rejected at parse time, not at run time.
        Assert.Throws<BasicSyntaxException>(() => new Parser().Parse("10 GOTO 99\n"));
        // The digit 2 is invalid in the &B literal, and column 10 is where that literal starts.
        var lexError = Assert.Throws<BraraLor.Core.Lexing.BasicLexException>(() => new Parser().Parse("10 PRINT 1\n20 PRINT &B102\n"));
        Assert.Equal((2, 10), (lexError.Line, lexError.Column));
        // A trailing 20 with nothing after it still makes a line.
        Assert.Equal([10, 20], new Parser().Parse("10 #1, \"A\"\n20").Lines.Select(line => line.Number!.Value));
    }

    [Fact]
    public async Task ProgramWritesItsConsoleOutput()
    {
        var output = await RunAsync("""
            10 PRINT "A"; "B", "C"
            20 FOR I = 1 TO 3 : PRINT I; : NEXT I : PRINT
            30 N = 0 : WHILE N < 2 : N = N + 1 : GOSUB 100 : WEND
            40 IF N = 2 THEN PRINT "TWO" ELSE PRINT "NOT TWO"
            50 DIM A(2, 1) : A(2, 1) = 7 : DIM B$(3) : B$(3) = "Z"
            60 PRINT A(2, 1); B$(3); LEN("HELLO"); MID$("HELLO", 2, 3); LEFT$("AB", 1); RIGHT$("AB", 1)
            70 READ X, Y$ : RESTORE : READ Z : PRINT X; Y$; Z
            80 PRINT 0.1 + 0.2; 1 / 3; 2 ^ 10; NOT (N = 2); "a" = "A"
            90 END
            100 PRINT "SUB"; N : RETURN
            110 DATA 5, "FIVE"
            """);
        // The comma moves C to column 15, so AB is followed by 12 spaces, and numbers print with
        // no padding. 0.1 + 0.2 prints 0.3, and 1 / 3 prints fifteen significant digits. NOT (N =
        // 2) is 0 and "a" = "A" is -1. RESTORE without a line number sends the next READ back to
        // the first DATA item, 5.
        Assert.Equal("""
            AB            C
            123
            SUB1
            SUB2
            TWO
            7Z5ELLAB
            5FIVE5
            0.30.33333333333333310240-1

            """, output);
    }

    [Fact]
    public async Task InputIsAnsweredThroughTheInputEvent()
    {
        var output = await RunAsync("10 INPUT \"NAME\"; N$\n20 INPUT A, B\n30 PRINT N$; A + B\n", "ADA", "2, 3");
        // The prompt is followed by "? ", the answer is not echoed, and "2, 3" fills A and B,
        // which print as their sum, 5.
        Assert.Equal("NAME? ADA5\n", output);
    }

    [Fact]
    public async Task FileChannelsWriteAndReadBackUntilEof()
    {
        var path = Path.GetTempFileName();
        try
        {
            var output = await RunAsync($"""
                10 OPEN #1, "{path}", "O" : PRINT #1, "ONE" : PRINT #1, 2 : CLOSE #1
                20 OPEN #2, "{path}", "I"
                30 WHILE NOT EOF(2) : LINE INPUT #2, L$ : PRINT L$ : WEND : PRINT "DONE"
                """);
            Assert.Equal("ONE\n2\nDONE\n", output);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task GraphicsStatementsDrawOnTheVirtualScreen()
    {
        await using var interpreter = new BasicInterpreter(new Parser().Parse("""
            10 SCREEN 1 : PSET 10, 10, 4 : LINE 0, 0, 10, 0, 2 : BOX 20, 20, 30, 30, 3
            20 BOX 40, 40, 50, 50, 6, 1 : CIRCLE 100, 100, 10, 5 : PRINT AT 2, 3; "A"
            """));
        await interpreter.RunAsync();
        var screen = interpreter.Screen;
        Assert.Equal(4, screen.Point(10, 10));
        Assert.Equal(2, screen.Point(5, 0));
        // BOX without the fill argument colours only the edges, so (20, 25) has 3 and (25, 25) has
        // 0; the extra 1 argument fills the second box.
        Assert.Equal((3, 0), (screen.Point(20, 25), screen.Point(25, 25)));
        Assert.Equal(6, screen.Point(45, 45));
        // The circle of radius 10 marks (110, 100) and leaves its centre empty.
        Assert.Equal((5, 0), (screen.Point(110, 100), screen.Point(100, 100)));
        // PRINT AT 2, 3 draws into the 8-pixel cell at x = 24, y = 16; its glyph lights (28, 16)
        // with colour 15 and leaves (24, 16) unset.
        Assert.Equal((15, 0), (screen.Point(3 * 8 + 4, 2 * 8), screen.Point(3 * 8, 2 * 8)));
        screen.ResetPalette();
        // ResetPalette leaves stored colour indexes as they are. LastX 31 and LastY 23 are 3 * 8 +
        // 7 and 2 * 8 + 7, the far corner of that character cell.
        Assert.Equal((4, 31, 23), (screen.Point(10, 10), screen.LastX, screen.LastY));
    }

    [Fact]
    public async Task DebuggerPausesAtBreakpointContinuesPastItAndSteps()
    {
        var program = new Parser().Parse("10 A = 1\n20 A = A + 1\n30 PRINT A\n40 A = A * 10\n50 PRINT A\n");
        await using var interpreter = new BasicInterpreter(program);
        var output = new StringBuilder();
        interpreter.OnConsoleOutput += text => output.Append(text);
        interpreter.SetBreakpoint(40);
        await interpreter.RunAsync();
        Assert.Equal((BasicExecutionState.Paused, 4), (interpreter.State, interpreter.CurrentSourceLine));
        await interpreter.ContinueAsync();
        Assert.Equal(BasicExecutionState.Completed, interpreter.State);
        Assert.Equal("2\n20\n", output.ToString().ReplaceLineEndings("\n"));

        interpreter.ClearBreakpoints();
        await interpreter.StepIntoAsync();
        await interpreter.StepIntoAsync();
        Assert.Equal((BasicExecutionState.Paused, 3), (interpreter.State, interpreter.CurrentSourceLine));
        Assert.Equal(2, interpreter.Variables["A"].AsNumber());
        interpreter.Stop();
        Assert.Equal(BasicExecutionState.Stopped, interpreter.State);

        var looping = new BasicInterpreter(new Parser().Parse("10 GOTO 10\n"));
        var started = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        // The handler signals the first line and then sleeps 20 ms on every line, so disposal
        // arrives while the endless GOTO loop is still running. Disposing must stop the loop and
        // let RunAsync return.
        looping.OnLineExecuting += _ => { started.TrySetResult(); Thread.Sleep(20); };
        var run = Task.Run(() => looping.RunAsync());
        await started.Task;
        await looping.DisposeAsync();
        await run;
        Assert.Equal(BasicExecutionState.Stopped, looping.State);
    }

    [Fact]
    public async Task RuntimeErrorFaultsWithItsSourceLine()
    {
        await using var interpreter = new BasicInterpreter(new Parser().Parse("10 PRINT 1\n20 X = 1 / 0\n"));
        // Division by zero is a runtime error here, and it leaves the interpreter Faulted.
        var error = await Assert.ThrowsAsync<BasicRuntimeException>(() => interpreter.RunAsync());
        Assert.Equal(2, error.SourceLine);
        Assert.Equal(BasicExecutionState.Faulted, interpreter.State);
        error = await Assert.ThrowsAsync<BasicRuntimeException>(() => RunAsync("10 RETURN\n"));
        Assert.Equal(1, error.SourceLine);
    }

    /// <summary>
    /// The recursive GOSUB ends with an error whose message contains 256. The OPEN case checks only
    /// the line, because an empty message matches anything.
    /// </summary>
    [Theory]
    [InlineData("10 PRINT 1\n20 READ A\n", 2, "READ exhausted")]
    [InlineData("10 FOR I = 1 TO 2 STEP 0\n20 NEXT I\n", 1, "STEP cannot be zero")]
    [InlineData("10 NEXT I\n", 1, "NEXT without")]
    [InlineData("10 DIM A(2)\n20 A(3) = 1\n", 2, "outside 0..2")]
    [InlineData("10 B(1) = 1\n", 1, "DIM")]
    [InlineData("10 GOSUB 10\n", 1, "256")]
    [InlineData("10 OPEN #1, \"/nonexistent/x\", \"I\"\n", 1, "")]
    public async Task RuntimeErrorsNameTheirLine(string source, int line, string message)
    {
        var error = await Assert.ThrowsAsync<BasicRuntimeException>(() => RunAsync(source));
        Assert.Equal(line, error.SourceLine);
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public async Task FalseIfWithoutElseFallsThrough()
    {
        Assert.Equal("OK\n", await RunAsync("10 A = 5 : IF A <> 5 THEN PRINT \"NE\"\n20 PRINT \"OK\"\n"));
    }
}
