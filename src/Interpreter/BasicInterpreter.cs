/*
 * Runs a parsed BasicProgram one statement at a time for a host that drives it through async calls
 * and events. The constructor flattens every program line into an indexed instruction list,
 * records where each numbered line starts, and pairs FOR/NEXT and WHILE/WEND by instruction index.
 * RunAsync, ContinueAsync and StepIntoAsync each take a single lock and then hand off to
 * ExecuteLoopAsync. That loop advances _programCounter through the list and dispatches each
 * statement. Statements that jump set a flag so the loop does not also advance. Variables, arrays,
 * stacks, the screen and file channels persist between calls, which is what lets a paused program
 * resume. The host sees output, input requests, screen changes and state changes only through the
 * events.
 */
using System.Buffers;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Text;
using BraraLor.Core.Syntax;

namespace BraraLor.Core.Interpreter;

/// <summary>
/// Only one execution call runs at a time. Program state survives between calls until a run that
/// has finished is restarted.
/// </summary>
public sealed class BasicInterpreter : IAsyncDisposable
{
    private readonly BasicProgram _program;
    /// <summary>
    /// Holds every statement in program order, and _programCounter indexes into it. A line holding
    /// several statements spans several consecutive entries.
    /// </summary>
    private readonly List<Instruction> _instructions = [];
    /// <summary>
    /// Maps a BASIC line number to the index of its first instruction. Only numbered lines are
    /// entered here, so GOTO and GOSUB can reach only those lines.
    /// </summary>
    private readonly Dictionary<int, int> _lineStarts = [];
    /// <summary>
    /// These four maps are keyed and valued by instruction index, not line number.
    /// PairStructuredLoops fills them once, at construction.
    /// </summary>
    private readonly Dictionary<int, int> _forToNext = [];
    private readonly Dictionary<int, int> _nextToFor = [];
    private readonly Dictionary<int, int> _whileToWend = [];
    private readonly Dictionary<int, int> _wendToWhile = [];
    /// <summary>
    /// Names match case-insensitively. A scalar and an array may share a name because they are
    /// stored in separate maps.
    /// </summary>
    private readonly Dictionary<string, BasicValue> _variables = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, BasicArray> _arrays = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Holds BASIC line numbers, compared against Instruction.LineNumber. An unnumbered line is
    /// matched by its source line instead.
    /// </summary>
    private readonly HashSet<int> _breakpoints = [];
    /// <summary>
    /// Return addresses are instruction indices rather than line numbers. That way RETURN resumes
    /// at the statement after the GOSUB, even in the middle of a line.
    /// </summary>
    private readonly Stack<int> _gosubStack = new();
    private readonly Stack<ForFrame> _forStack = new();
    private readonly Stack<int> _whileStack = new();
    /// <summary>
    /// Indexed directly by channel number 1..16. Slot 0 is never opened, because OpenChannelAsync
    /// clamps to that range and CloseChannelAsync rejects anything outside it.
    /// </summary>
    private readonly StreamReader?[] _readers = new StreamReader?[17];
    private readonly StreamWriter?[] _writers = new StreamWriter?[17];
    /// <summary>
    /// Serializes RunAsync, ContinueAsync, StepIntoAsync and DisposeAsync. Stop does not take the
    /// lock, so it can cancel a run that is in progress.
    /// </summary>
    private readonly SemaphoreSlim _executionLock = new(1, 1);
    /// <summary>
    /// Feeds TIMER, and ResetExecution restarts it.
    /// </summary>
    private readonly Stopwatch _stopwatch = Stopwatch.StartNew();
    /// <summary>
    /// _random backs RND only. _randomState is the separate 64-bit state behind the RANDOMSEED,
    /// RANDOMREAL, RANDOMUINT32 and RANDOMRANGE functions, so seeding one generator never affects
    /// the other.
    /// </summary>
    private readonly Random _random = new();
    private ulong _randomState = 9600629759793949339UL;
    /// <summary>
    /// Linked to the caller's token for the current run, so that Stop can cancel it.
    /// </summary>
    private CancellationTokenSource? _runCancellation;
    private int _programCounter;
    private int _dataPointer;
    /// <summary>
    /// Default colour indices for text and for any drawing statement given no colour argument. The
    /// text cursor below is counted in character cells, with rows 0..59 and columns 0..79.
    /// </summary>
    private int _foreground = 15, _background;
    private int _textRow, _textColumn;
    /// <summary>
    /// The line number whose breakpoint has already fired, so that resuming executes the line
    /// instead of pausing again. It is -1 when no line is suppressed.
    /// </summary>
    private int _suppressedBreakpointLine = -1;
    /// <summary>
    /// Set by any statement that moves _programCounter itself, so the loop skips its automatic
    /// advance.
    /// </summary>
    private bool _instructionTransferred;
    private bool _disposed;

    /// <summary>
    /// LineNumber is the BASIC number, or the source line when the line is unnumbered. SourceLine
    /// is what hosts and error messages receive.
    /// </summary>
    private sealed record Instruction(BasicStatement Statement, int LineNumber, int SourceLine);
    /// <summary>
    /// BodyIndex is the instruction right after the FOR, where every later iteration resumes.
    /// Because of this, start, end and step are evaluated only once.
    /// </summary>
    private sealed record ForFrame(string Name, double End, double Step, int BodyIndex, int NextIndex);

    public event Action<int>? OnLineExecuting;
    public event Action<string>? OnConsoleOutput;
    /// <summary>
    /// Must be attached before the program reaches console INPUT or PAUSE 0, otherwise
    /// RequestInputAsync throws.
    /// </summary>
    public event Func<string, CancellationToken, Task<string>>? OnConsoleInputRequested;
    public event Action<ReadOnlyMemory<byte>>? OnScreenUpdated;
    public event Action<BasicExecutionState>? OnStateChanged;

    public VirtualScreen8Bit Screen { get; }
    public BasicExecutionState State { get; private set; } = BasicExecutionState.Ready;
    public int CurrentSourceLine => _programCounter < _instructions.Count ? _instructions[_programCounter].SourceLine : -1;
    /// <summary>
    /// Returns a copy taken at the moment of the call, so later execution does not change a
    /// snapshot the host is holding.
    /// </summary>
    public IReadOnlyDictionary<string, BasicValue> Variables => new ReadOnlyDictionary<string, BasicValue>(new Dictionary<string, BasicValue>(_variables, StringComparer.OrdinalIgnoreCase));
    public int DataPointer => _dataPointer;

    /// <summary>
    /// Loop pairing works over the finished instruction list, so BuildInstructionMap must run
    /// first.
    /// </summary>
    public BasicInterpreter(BasicProgram program)
    {
        _program = program ?? throw new ArgumentNullException(nameof(program));
        BuildInstructionMap();
        PairStructuredLoops();
        Screen = new VirtualScreen8Bit();
    }

    public void SetBreakpoint(int lineNumber, bool enabled = true)
    {
        if (enabled) _breakpoints.Add(lineNumber);
        else _breakpoints.Remove(lineNumber);
    }

    public void ClearBreakpoints() => _breakpoints.Clear();

    /// <summary>
    /// A program that ended as Stopped, Completed or Faulted starts over from instruction 0, with
    /// variables, arrays, stacks and screen cleared. From Ready or Paused it resumes at the current
    /// instruction.
    /// </summary>
    public async Task RunAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        await _executionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (State is BasicExecutionState.Stopped or BasicExecutionState.Completed or BasicExecutionState.Faulted)
                ResetExecution();
            _runCancellation?.Dispose();
            // Each call gets a fresh linked source, so a Stop aimed at an earlier run cannot
            // cancel this one, while the caller's token still can.
            _runCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            SetState(BasicExecutionState.Running);
            await ExecuteLoopAsync(_runCancellation.Token, false).ConfigureAwait(false);
        }
        finally { _executionLock.Release(); }
    }

    /// <summary>
    /// Unlike RunAsync, does nothing on a program that has already finished.
    /// </summary>
    public async Task ContinueAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        await _executionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (State is BasicExecutionState.Stopped or BasicExecutionState.Completed or BasicExecutionState.Faulted)
                return;
            // After a step the counter may rest on a breakpoint line that has not fired yet.
            // Suppressing it lets Continue run that line instead of pausing straight away.
            if (State == BasicExecutionState.Paused)
                _suppressedBreakpointLine = _programCounter < _instructions.Count ? _instructions[_programCounter].LineNumber : -1;
            _runCancellation?.Dispose();
            _runCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            SetState(BasicExecutionState.Running);
            await ExecuteLoopAsync(_runCancellation.Token, false).ConfigureAwait(false);
        }
        finally { _executionLock.Release(); }
    }

    /// <summary>
    /// Runs a single instruction and then pauses, restarting a finished program first. An empty
    /// program goes directly to Completed.
    /// </summary>
    public async Task StepIntoAsync(CancellationToken cancellationToken = default)
    {
        ThrowIfDisposed();
        await _executionLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (State is BasicExecutionState.Stopped or BasicExecutionState.Completed or BasicExecutionState.Faulted)
                ResetExecution();
            _runCancellation?.Dispose();
            _runCancellation = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
            if (_programCounter >= _instructions.Count)
            {
                SetState(BasicExecutionState.Completed);
                return;
            }
            SetState(BasicExecutionState.Running);
            await ExecuteLoopAsync(_runCancellation.Token, true).ConfigureAwait(false);
        }
        finally { _executionLock.Release(); }
    }

    /// <summary>
    /// Cancels the run token, and the loop notices at its next instruction or at a cancellable
    /// await. The state switches to Stopped here at once, so hosts see it before the loop exits.
    /// </summary>
    public void Stop()
    {
        _runCancellation?.Cancel();
        if (State is BasicExecutionState.Running or BasicExecutionState.Paused)
            SetState(BasicExecutionState.Stopped);
    }

    /// <summary>
    /// Each pass checks cancellation, then any breakpoint, then raises OnLineExecuting, executes
    /// the statement and advances unless the statement jumped. Running off the end reports
    /// Completed. A cancellation of this run reports Stopped. A BasicRuntimeException is rethrown
    /// after Faulted, and any other exception is wrapped with the current source line.
    /// </summary>
    private async Task ExecuteLoopAsync(CancellationToken cancellationToken, bool stopAfterOne)
    {
        var executed = 0;
        try
        {
            while (_programCounter < _instructions.Count)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var instruction = _instructions[_programCounter];
                // The breakpoint is tested before the statement runs, so the line a pause stops on
                // has not executed yet.
                if (_breakpoints.Contains(instruction.LineNumber) && _suppressedBreakpointLine != instruction.LineNumber)
                {
                    _suppressedBreakpointLine = instruction.LineNumber;
                    SetState(BasicExecutionState.Paused);
                    return;
                }
                // Moving to a different line re-arms the suppressed breakpoint, so it fires again
                // on a later visit such as the next loop pass. All statements of one line share
                // its number, so the whole line runs before re-arming.
                if (_suppressedBreakpointLine != instruction.LineNumber) _suppressedBreakpointLine = -1;
                OnLineExecuting?.Invoke(instruction.SourceLine);
                _instructionTransferred = false;
                await ExecuteStatementAsync(instruction.Statement, cancellationToken).ConfigureAwait(false);
                if (!_instructionTransferred) _programCounter++;
                executed++;
                // In step mode, pauses after the first statement that executed.
                if (stopAfterOne && executed != 0)
                {
                    SetState(BasicExecutionState.Paused);
                    return;
                }
            }
            SetState(BasicExecutionState.Completed);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            SetState(BasicExecutionState.Stopped);
        }
        catch (BasicRuntimeException)
        {
            SetState(BasicExecutionState.Faulted);
            throw;
        }
        catch (Exception ex)
        {
            // The counter has not advanced when a statement throws, so this still names the
            // failing line.
            var sourceLine = CurrentSourceLine;
            SetState(BasicExecutionState.Faulted);
            throw new BasicRuntimeException(ex.Message, sourceLine, ex);
        }
    }

    /// <summary>
    /// Statements that move control set _programCounter and _instructionTransferred. All others
    /// leave the advance to ExecuteLoopAsync.
    /// </summary>
    private async Task ExecuteStatementAsync(BasicStatement statement, CancellationToken cancellationToken)
    {
        switch (statement)
        {
            case AssignmentStatement assignment:
                // Each index is truncated to an int before the value is evaluated and stored.
                SetValue(assignment.Name, assignment.Indices.Select(index => ToInt(Evaluate(index))).ToArray(), Evaluate(assignment.Value));
                break;
            case DimStatement dim:
                AllocateArray(dim);
                break;
            case PrintStatement print:
                await ExecutePrintAsync(print, cancellationToken).ConfigureAwait(false);
                break;
            case PrintAtStatement print:
            {
                // PRINT AT moves the cursor to the clamped row and column, then writes the text
                // with no newline added.
                _textRow = Clamp(Evaluate(print.Row).AsNumber(), 0, 59);
                _textColumn = Clamp(Evaluate(print.Column).AsNumber(), 0, 79);
                var text = Evaluate(print.Value).AsString();
                RenderText(text);
                EmitOutput(text);
                break;
            }
            case IfStatement conditional:
            {
                // A missing ELSE runs an empty statement. The chosen branch runs recursively, so a
                // GOTO or END inside it sets the transfer flag that the outer loop checks.
                var branch = Evaluate(conditional.Condition).IsTrue
                    ? conditional.Then
                    : conditional.Else ?? new NoOpStatement(statement.SourceLine);
                await ExecuteStatementAsync(branch, cancellationToken).ConfigureAwait(false);
                break;
            }
            case GotoStatement jump:
                JumpToLine(jump.TargetLine);
                break;
            case GosubStatement gosub:
            {
                var target = Evaluate(gosub.Target).AsNumber();
                // GOSUB 0 does nothing, and execution simply continues with the next statement.
                if (target == 0) break;
                // Only whole numbers 1..65535 are accepted. For example, 100.5, -1 or NaN all
                // throw.
                if (!double.IsFinite(target) || target < 1 || target > 65535 || target != Math.Truncate(target))
                    throw RuntimeError("GOSUB target must be zero or a numbered line from 1 to 65535", statement);
                if (_gosubStack.Count >= 256) throw RuntimeError("GOSUB nesting exceeds 256 calls", statement);
                // Pushes the index of the next instruction, so RETURN lands on the statement after
                // this one even when it sits on the same line.
                _gosubStack.Push(_programCounter + 1);
                JumpToLine((int)target);
                break;
            }
            case ReturnStatement:
                if (_gosubStack.Count == 0) throw RuntimeError("RETURN without a matching GOSUB", statement);
                _programCounter = _gosubStack.Pop();
                _instructionTransferred = true;
                break;
            case ForStatement forLoop:
                await BeginForAsync(forLoop, _programCounter, cancellationToken).ConfigureAwait(false);
                break;
            case NextStatement next:
                ExecuteNext(next);
                break;
            case WhileStatement whileLoop:
                ExecuteWhile(whileLoop, _programCounter);
                break;
            case WendStatement:
                ExecuteWend(statement);
                break;
            // DATA values already sit in _program.DataTable, so executing the statement does
            // nothing.
            case DataStatement or NoOpStatement:
                break;
            case ReadStatement read:
                foreach (var name in read.Names)
                {
                    if (_dataPointer >= _program.DataTable.Count)
                        throw RuntimeError("READ exhausted the DATA table", statement);
                    // Consumes entries in order into scalar variables, storing each value as the
                    // DATA table holds it.
                    SetValue(name, [], _program.DataTable[_dataPointer++].Value);
                }
                break;
            case RestoreStatement restore:
                _dataPointer = restore.TargetLine is null
                    ? 0
                    : _program.DataTable.ToList().FindIndex(entry => entry.LineNumber >= restore.TargetLine.Value);
                if (_dataPointer < 0) _dataPointer = _program.DataTable.Count;
                break;
            case PauseStatement pause:
            {
                // The duration in milliseconds is truncated and clamped. A value of 0 waits for
                // Enter through the input handler instead of sleeping.
                var milliseconds = Math.Max(0, Clamp(Evaluate(pause.Duration).AsNumber(), 0, int.MaxValue));
                if (milliseconds == 0) await RequestInputAsync("Press Enter to continue", cancellationToken).ConfigureAwait(false);
                else await Task.Delay(milliseconds, cancellationToken).ConfigureAwait(false);
                break;
            }
            case EndStatement:
                // Moving the counter past the last instruction ends the loop, which then reports
                // Completed.
                _programCounter = _instructions.Count;
                _instructionTransferred = true;
                break;
            case ClsStatement:
                Screen.Cls((byte)_background);
                OnScreenUpdated?.Invoke(Screen.Pixels);
                break;
            case InkStatement ink:
                _foreground = Clamp(Evaluate(ink.Color).AsNumber(), 0, 255);
                break;
            case PaperStatement paper:
                _background = Clamp(Evaluate(paper.Color).AsNumber(), 0, 255);
                break;
            case ColorStatement color:
                _foreground = Clamp(Evaluate(color.Foreground).AsNumber(), 0, 255);
                if (color.Background is not null) _background = Clamp(Evaluate(color.Background).AsNumber(), 0, 255);
                break;
            case LocateStatement locate:
                _textRow = Clamp(Evaluate(locate.Row).AsNumber(), 0, 59);
                _textColumn = Clamp(Evaluate(locate.Column).AsNumber(), 0, 79);
                break;
            // Any nonzero mode clears the screen to the paper colour, while mode 0 leaves the
            // screen unchanged.
            case ScreenStatement request:
                if (Evaluate(request.Mode).AsNumber() != 0)
                {
                    Screen.Cls((byte)_background);
                    OnScreenUpdated?.Invoke(Screen.Pixels);
                }
                break;
            case PaletteStatement palette:
                Screen.SetPalette(
                    Clamp(Evaluate(palette.Index).AsNumber(), 0, 255),
                    Clamp(Evaluate(palette.Red).AsNumber(), 0, 255),
                    Clamp(Evaluate(palette.Green).AsNumber(), 0, 255),
                    Clamp(Evaluate(palette.Blue).AsNumber(), 0, 255));
                OnScreenUpdated?.Invoke(Screen.Pixels);
                break;
            case PsetStatement pset:
                // Coordinates are only saturated to the int range. The colour falls back to the
                // current foreground when none is given.
                Screen.Pset(ToInt(Evaluate(pset.X)), ToInt(Evaluate(pset.Y)),
                    (byte)(pset.Color is null ? _foreground : Clamp(Evaluate(pset.Color).AsNumber(), 0, 255)));
                OnScreenUpdated?.Invoke(Screen.Pixels);
                break;
            case LineStatement line:
                Screen.Line(ToInt(Evaluate(line.X1)), ToInt(Evaluate(line.Y1)), ToInt(Evaluate(line.X2)), ToInt(Evaluate(line.Y2)),
                    (byte)(line.Color is null ? _foreground : Clamp(Evaluate(line.Color).AsNumber(), 0, 255)));
                OnScreenUpdated?.Invoke(Screen.Pixels);
                break;
            case DrawStatement draw:
                Screen.Draw(ToInt(Evaluate(draw.Dx)), ToInt(Evaluate(draw.Dy)), (byte)_foreground);
                OnScreenUpdated?.Invoke(Screen.Pixels);
                break;
            case BoxStatement box:
                Screen.Box(ToInt(Evaluate(box.X1)), ToInt(Evaluate(box.Y1)), ToInt(Evaluate(box.X2)), ToInt(Evaluate(box.Y2)),
                    (byte)(box.Color is null ? _foreground : Clamp(Evaluate(box.Color).AsNumber(), 0, 255)), box.Fill is not null && Evaluate(box.Fill).IsTrue);
                OnScreenUpdated?.Invoke(Screen.Pixels);
                break;
            case CircleStatement circle:
                // The radius is truncated and clamped to 0..10000.
                Screen.Circle(ToInt(Evaluate(circle.X)), ToInt(Evaluate(circle.Y)), Clamp(Evaluate(circle.Radius).AsNumber(), 0, 10_000),
                    (byte)(circle.Color is null ? _foreground : Clamp(Evaluate(circle.Color).AsNumber(), 0, 255)), circle.Fill is not null && Evaluate(circle.Fill).IsTrue);
                OnScreenUpdated?.Invoke(Screen.Pixels);
                break;
            case InputStatement input:
                await ExecuteInputAsync(input, cancellationToken).ConfigureAwait(false);
                break;
            case OpenStatement open:
                await OpenChannelAsync(open, cancellationToken).ConfigureAwait(false);
                break;
            case CloseStatement close:
                await CloseChannelAsync(ToInt(Evaluate(close.Channel)), cancellationToken).ConfigureAwait(false);
                break;
            default:
                throw RuntimeError($"Unsupported statement {statement.GetType().Name}", statement);
        }
    }

    /// <summary>
    /// Builds the whole line first, then sends it either to a file channel or to the console and
    /// the screen. A comma pads the accumulated text to the next 14-character zone. For example,
    /// length 2 gets 12 spaces, while length 14 gets 14 more spaces and reaches 28.
    /// </summary>
    private async Task ExecutePrintAsync(PrintStatement print, CancellationToken cancellationToken)
    {
        var output = new StringBuilder();
        foreach (var item in print.Items)
        {
            output.Append(Evaluate(item.Expression).AsString());
            if (item.SeparatorAfter == PrintSeparator.Comma)
            {
                var padding = 14 - output.Length % 14;
                output.Append(' ', padding);
            }
        }
        if (print.NewLine) output.AppendLine();
        var text = output.ToString();
        if (print.Channel.HasValue)
        {
            var channel = print.Channel.Value;
            var writer = _writers[channel] ?? throw new IOException($"File channel #{channel} is not open for writing.");
            await writer.WriteAsync(text.AsMemory(), cancellationToken).ConfigureAwait(false);
            // Flushing after every PRINT keeps the file current even if the channel is never
            // closed.
            await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
        }
        else
        {
            EmitOutput(text);
            RenderText(text);
        }
    }

    private async Task ExecuteInputAsync(InputStatement input, CancellationToken cancellationToken)
    {
        if (input.Channel is { } channel)
        {
            var reader = _readers[channel] ?? throw new IOException($"File channel #{channel} is not open for reading.");
            var line = await reader.ReadLineAsync(cancellationToken).ConfigureAwait(false);
            if (line is null) throw new EndOfStreamException($"End of file on channel #{channel}.");
            // The split is limited to Names.Count pieces, so the last variable receives the rest
            // of the line. For example, two names reading "1,2,3" get 1 and "2,3".
            var fields = line.Split([',', '\t'], input.Names.Count, StringSplitOptions.TrimEntries);
            for (var i = 0; i < input.Names.Count; i++)
                SetValue(input.Names[i], [], ConvertInput(fields.ElementAtOrDefault(i) ?? string.Empty, input.Names[i]));
        }
        else
        {
            // The prompt, or "? " when there is none, is echoed to console output. The handler
            // receives the prompt, or the variable names joined by ", " when there is no prompt.
            if (input.Prompt is not null) EmitOutput(input.Prompt);
            else EmitOutput("? ");
            var text = await RequestInputAsync(input.Prompt ?? string.Join(", ", input.Names), cancellationToken).ConfigureAwait(false);
            // Console input splits on commas only, whereas file input also splits on tabs.
            var fields = text.Split(',', input.Names.Count, StringSplitOptions.TrimEntries);
            for (var i = 0; i < input.Names.Count; i++)
                SetValue(input.Names[i], [], ConvertInput(fields.ElementAtOrDefault(i) ?? string.Empty, input.Names[i]));
        }
    }

    private async Task OpenChannelAsync(OpenStatement statement, CancellationToken cancellationToken)
    {
        // The channel is clamped to 1..16, so OPEN #20 uses channel 16 and OPEN #0 uses channel 1.
        var channel = Clamp(Evaluate(statement.Channel).AsNumber(), 1, 16);
        var path = Path.GetFullPath(Evaluate(statement.FileName).AsString());
        var mode = Evaluate(statement.Mode).AsString().Trim().ToUpperInvariant();
        // Any stream already on the channel is closed first, so reopening a channel can switch its
        // mode.
        await CloseChannelAsync(channel, cancellationToken).ConfigureAwait(false);
        if (mode == "I")
        {
            var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.SequentialScan | FileOptions.Asynchronous);
            _readers[channel] = new StreamReader(stream);
        }
        else if (mode is "O" or "A")
        {
            var stream = new FileStream(path, mode == "A" ? FileMode.Append : FileMode.Create, FileAccess.Write, FileShare.Read, 4096, FileOptions.Asynchronous);
            _writers[channel] = new StreamWriter(stream);
        }
        else throw new IOException($"Unsupported OPEN mode '{mode}'. Use I, O, or A.");
    }

    /// <summary>
    /// Flushes and closes whatever reader or writer sits on the channel. Closing an unused channel
    /// does nothing, while a channel outside 1..16 throws.
    /// </summary>
    private async Task CloseChannelAsync(int channel, CancellationToken cancellationToken)
    {
        if (channel < 1 || channel > 16) throw new IOException("File channels must be between #1 and #16.");
        _readers[channel]?.Dispose();
        _readers[channel] = null;
        if (_writers[channel] is { } writer)
        {
            await writer.FlushAsync(cancellationToken).ConfigureAwait(false);
            await writer.DisposeAsync().ConfigureAwait(false);
            _writers[channel] = null;
        }
    }

    private async Task<string> RequestInputAsync(string prompt, CancellationToken cancellationToken)
    {
        var handler = OnConsoleInputRequested ?? throw new InvalidOperationException("The interpreter needs input but no console input handler is connected.");
        return await handler(prompt, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// The variable is set to start before the range test, so a skipped loop still leaves it equal
    /// to start. When start already lies beyond end in the step's direction, execution jumps past
    /// the matching NEXT. For example, FOR I=5 TO 1 skips the body, while FOR I=1 TO 3 pushes a
    /// frame.
    /// </summary>
    private async Task BeginForAsync(ForStatement loop, int instructionIndex, CancellationToken cancellationToken)
    {
        var start = Evaluate(loop.Start).AsNumber();
        var end = Evaluate(loop.End).AsNumber();
        var step = Evaluate(loop.Step).AsNumber();
        if (step == 0) throw RuntimeError("FOR STEP cannot be zero", loop);
        _variables[loop.Name] = BasicValue.FromNumber(start);
        if (!_forToNext.TryGetValue(instructionIndex, out var nextIndex)) throw RuntimeError("FOR has no matching NEXT", loop);
        if ((step > 0 && start > end) || (step < 0 && start < end))
        {
            _programCounter = nextIndex + 1;
            _instructionTransferred = true;
            return;
        }
        _forStack.Push(new ForFrame(loop.Name, end, step, instructionIndex + 1, nextIndex));
        await Task.CompletedTask.ConfigureAwait(false);
    }

    private void ExecuteNext(NextStatement statement)
    {
        if (_forStack.Count == 0) throw RuntimeError("NEXT without an active FOR loop", statement);
        var frame = _forStack.Peek();
        // A NEXT without a name matches whatever frame is innermost.
        if (statement.Name is not null && !frame.Name.Equals(statement.Name, StringComparison.OrdinalIgnoreCase))
            throw RuntimeError($"NEXT {statement.Name} does not match FOR {frame.Name}", statement);
        var next = _variables.GetValueOrDefault(frame.Name).AsNumber() + frame.Step;
        _variables[frame.Name] = BasicValue.FromNumber(next);
        var continues = frame.Step > 0 ? next <= frame.End : next >= frame.End;
        if (continues)
        {
            _programCounter = frame.BodyIndex;
            _instructionTransferred = true;
        }
        else _forStack.Pop();
    }

    /// <summary>
    /// Runs on first entry and again after every WEND jumps back. A false condition exits past the
    /// WEND and drops this loop's stack entry. A true condition pushes the entry only if it is not
    /// already on top, so repeated passes do not grow the stack.
    /// </summary>
    private void ExecuteWhile(WhileStatement statement, int instructionIndex)
    {
        if (!_whileToWend.TryGetValue(instructionIndex, out var wendIndex)) throw RuntimeError("WHILE has no matching WEND", statement);
        if (!Evaluate(statement.Condition).IsTrue)
        {
            if (_whileStack.Count > 0 && _whileStack.Peek() == instructionIndex) _whileStack.Pop();
            _programCounter = wendIndex + 1;
            _instructionTransferred = true;
            return;
        }
        if (_whileStack.Count == 0 || _whileStack.Peek() != instructionIndex)
            _whileStack.Push(instructionIndex);
    }

    /// <summary>
    /// Always jumps back to the paired WHILE, which re-tests the condition.
    /// </summary>
    private void ExecuteWend(BasicStatement statement)
    {
        var wendIndex = _programCounter;
        if (!_wendToWhile.TryGetValue(wendIndex, out var whileIndex)) throw RuntimeError("WEND without a matching WHILE", statement);
        _programCounter = whileIndex;
        _instructionTransferred = true;
    }

    /// <summary>
    /// An unknown node throws here, and ExecuteLoopAsync wraps the exception as a runtime error on
    /// the current line.
    /// </summary>
    private BasicValue Evaluate(BasicExpression expression) => expression switch
    {
        NumberExpression number => BasicValue.FromNumber(number.Value),
        StringExpression text => BasicValue.FromString(text.Value),
        VariableExpression variable => EvaluateVariable(variable.Name),
        ArrayExpression array => GetValue(array.Name, array.Indices.Select(index => ToInt(Evaluate(index))).ToArray()),
        StringSliceExpression slice => SliceString(slice),
        UnaryExpression unary => EvaluateUnary(unary),
        BinaryExpression binary => EvaluateBinary(binary),
        CallExpression call => EvaluateCall(call),
        _ => throw new InvalidOperationException($"Unknown expression {expression.GetType().Name}.")
    };

    /// <summary>
    /// TIMER gives seconds since the stopwatch last restarted, and INKEY$ always reads as an empty
    /// string. Unset names read as "" when they end in $, and as 0 otherwise.
    /// </summary>
    private BasicValue EvaluateVariable(string name)
    {
        if (name.Equals("TIMER", StringComparison.OrdinalIgnoreCase))
            return BasicValue.FromNumber(_stopwatch.Elapsed.TotalSeconds);
        if (name.Equals("INKEY$", StringComparison.OrdinalIgnoreCase))
            return BasicValue.FromString(string.Empty);
        return _variables.GetValueOrDefault(name, name.EndsWith('$') ? BasicValue.FromString(string.Empty) : BasicValue.FromNumber(0));
    }

    /// <summary>
    /// Bounds are 1-based and inclusive. For example, "HELLO" sliced 2 to 4 takes indices 1 up to 4
    /// and gives "ELL". Out-of-range bounds clamp, and reversed bounds give an empty string.
    /// </summary>
    private BasicValue SliceString(StringSliceExpression slice)
    {
        var value = EvaluateVariable(slice.Name).AsString();
        var start = Clamp(Evaluate(slice.Start).AsNumber(), 1, value.Length + 1) - 1;
        var end = Clamp(Evaluate(slice.End).AsNumber(), 0, value.Length);
        return BasicValue.FromString(end <= start ? string.Empty : value[start..end]);
    }

    /// <summary>
    /// NOT is the bitwise complement of the truncated value. So NOT -1 gives 0, NOT 0 gives -1 and
    /// NOT 5 gives -6.
    /// </summary>
    private BasicValue EvaluateUnary(UnaryExpression expression)
    {
        var value = Evaluate(expression.Operand);
        return expression.Operator switch
        {
            "+" => BasicValue.FromNumber(value.AsNumber()),
            "-" => BasicValue.FromNumber(-value.AsNumber()),
            "NOT" => BasicValue.FromNumber(~(long)value.AsNumber()),
            _ => throw new InvalidOperationException($"Unknown unary operator '{expression.Operator}'.")
        };
    }

    private BasicValue EvaluateBinary(BinaryExpression expression)
    {
        var left = Evaluate(expression.Left);
        var right = Evaluate(expression.Right);
        var @operator = expression.Operator.ToUpperInvariant();
        // The + operator concatenates when either side is a string, converting the other side with
        // AsString.
        if (@operator == "+" && (left.IsString || right.IsString)) return BasicValue.FromString(left.AsString() + right.AsString());
        if (@operator is "=" or "<>" or "<" or ">" or "<=" or ">=")
        {
            // Strings are compared ordinally ignoring case only when both sides are strings. A
            // mixed pair is compared as numbers.
            var comparison = left.IsString && right.IsString
                ? string.Compare(left.AsString(), right.AsString(), StringComparison.OrdinalIgnoreCase)
                : left.AsNumber().CompareTo(right.AsNumber());
            var result = @operator switch
            {
                "=" => comparison == 0,
                "<>" => comparison != 0,
                "<" => comparison < 0,
                ">" => comparison > 0,
                "<=" => comparison <= 0,
                _ => comparison >= 0
            };
            // True is -1, so the bitwise AND and OR also work as logical operators. For example,
            // -1 AND 0 gives 0.
            return BasicValue.FromNumber(result ? -1 : 0);
        }
        // Arithmetic is done on doubles. A zero divisor for / or MOD throws instead of yielding
        // infinity or NaN. MOD keeps the dividend's sign, so -7 MOD 3 gives -1.
        var x = left.AsNumber();
        var y = right.AsNumber();
        return @operator switch
        {
            "+" => BasicValue.FromNumber(x + y),
            "-" => BasicValue.FromNumber(x - y),
            "*" => BasicValue.FromNumber(x * y),
            "/" => y != 0 ? BasicValue.FromNumber(x / y)
                : throw new DivideByZeroException("Division by zero in BASIC expression."),
            "^" => BasicValue.FromNumber(Math.Pow(x, y)),
            "MOD" => y != 0 ? BasicValue.FromNumber(x % y)
                : throw new DivideByZeroException("MOD by zero."),
            "AND" => BasicValue.FromNumber((long)x & (long)y),
            "OR" => BasicValue.FromNumber((long)x | (long)y),
            _ => throw new InvalidOperationException($"Unknown binary operator '{@operator}'.")
        };
    }

    /// <summary>
    /// Every argument is evaluated up front. N and S read arguments by position and fall back to a
    /// default BasicValue when one is missing. Function names match case-insensitively, and several
    /// functions have aliases.
    /// </summary>
    private BasicValue EvaluateCall(CallExpression expression)
    {
        var args = expression.Arguments.Select(Evaluate).ToArray();
        double N(int index) => args.ElementAtOrDefault(index).AsNumber();
        string S(int index) => args.ElementAtOrDefault(index).AsString();
        return expression.Name.ToUpperInvariant() switch
        {
            "ABS" => BasicValue.FromNumber(Math.Abs(N(0))),
            "INT" => BasicValue.FromNumber(Math.Floor(N(0))),
            "SGN" => BasicValue.FromNumber(Math.Sign(N(0))),
            "SQR" or "SQRT" => BasicValue.FromNumber(Math.Sqrt(N(0))),
            "SIN" => BasicValue.FromNumber(Math.Sin(N(0))),
            "COS" => BasicValue.FromNumber(Math.Cos(N(0))),
            "TAN" => BasicValue.FromNumber(Math.Tan(N(0))),
            "ATN" => BasicValue.FromNumber(Math.Atan(N(0))),
            "ASIN" => BasicValue.FromNumber(Math.Asin(N(0))),
            "ACOS" => BasicValue.FromNumber(Math.Acos(N(0))),
            "LOG" or "LN" => BasicValue.FromNumber(Math.Log(N(0))),
            "LOG10" => BasicValue.FromNumber(Math.Log10(N(0))),
            "EXP" => BasicValue.FromNumber(Math.Exp(N(0))),
            "POW" or "POWER" => BasicValue.FromNumber(Math.Pow(N(0), N(1))),
            "FLOOR" => BasicValue.FromNumber(Math.Floor(N(0))),
            "CEIL" => BasicValue.FromNumber(Math.Ceiling(N(0))),
            "ROUND" => BasicValue.FromNumber(Math.Round(N(0), MidpointRounding.AwayFromZero)),
            "TRUNC" => BasicValue.FromNumber(Math.Truncate(N(0))),
            "RND" => BasicValue.FromNumber(_random.NextDouble()),
            "RANDOMREAL" => BasicValue.FromNumber(NextRandomUInt32() / 4_294_967_296.0),
            "RANDOMSEED" => SeedRandom(unchecked((ulong)(long)N(0))),
            "RANDOMUINT32" => BasicValue.FromNumber(NextRandomUInt32()),
            "RANDOMRANGE" => BasicValue.FromNumber(RandomRange(ToInt(args.ElementAtOrDefault(0)), ToInt(args.ElementAtOrDefault(1)))),
            "UTF8VALID" => BasicValue.FromNumber(IsWellFormedUtf16(S(0)) ? 1 : 0),
            "LEN" => BasicValue.FromNumber(S(0).Length),
            "LEFT$" => BasicValue.FromString(S(0)[..Clamp(N(1), 0, S(0).Length)]),
            "RIGHT$" => BasicValue.FromString(S(0)[(S(0).Length - Clamp(N(1), 0, S(0).Length))..]),
            "MID$" => MidString(S(0), N(1), args.Length > 2 ? N(2) : S(0).Length),
            "CHR$" => BasicValue.FromString(char.ConvertFromUtf32(Clamp(N(0), 0, 255))),
            "ASC" => BasicValue.FromNumber(S(0).Length == 0 ? 0 : S(0)[0]),
            "STR$" => BasicValue.FromString(BasicValue.FromNumber(N(0)).AsString()),
            "VAL" => BasicValue.FromNumber(double.TryParse(S(0), System.Globalization.NumberStyles.Float,
                System.Globalization.CultureInfo.InvariantCulture, out var value) ? value : 0),
            "POINT" => BasicValue.FromNumber(Screen.Point(ToInt(args.ElementAtOrDefault(0)), ToInt(args.ElementAtOrDefault(1)))),
            "EOF" => BasicValue.FromNumber(IsEof(Clamp(N(0), 1, 16)) ? -1 : 0),
            _ => throw new InvalidOperationException($"Unsupported BASIC function '{expression.Name}'.")
        };
    }

    /// <summary>
    /// Decodes rune by rune and fails on any status other than Done. An empty string passes.
    /// </summary>
    private static bool IsWellFormedUtf16(string value)
    {
        var span = value.AsSpan();
        while (!span.IsEmpty)
        {
            if (Rune.DecodeFromUtf16(span, out _, out var consumed) != OperationStatus.Done) return false;
            span = span[consumed..];
        }
        return true;
    }

    /// <summary>
    /// Advances the state once after storing the seed and discards that output. It returns 1 so it
    /// can be used inside an expression.
    /// </summary>
    private BasicValue SeedRandom(ulong seed)
    {
        _randomState = seed;
        NextRandomUInt32();
        return BasicValue.FromNumber(1);
    }

    /// <summary>
    /// Advances the 64-bit state by a multiply and add that wraps modulo 2^64. The output comes
    /// from the old state: its bits are xor-shift folded down to 32, then rotated right by the top
    /// 5 bits, a rotation of 0..31. The (-rotation) &amp; 31 term keeps the left shift in range, so
    /// a rotation of 0 returns the word unchanged.
    /// </summary>
    private uint NextRandomUInt32()
    {
        var state = _randomState;
        _randomState = state * 6364136223846793005UL + 1442695040888963407UL;
        var word = (uint)(((state >> 18) ^ state) >> 27);
        var rotation = (int)(state >> 59);
        return (word >> rotation) | (word << ((-rotation) & 31));
    }

    /// <summary>
    /// Returns a uniform integer in the inclusive range minimum..maximum, or 0 when the range is
    /// empty. Unchecked wraparound gives the right width for negative bounds, so -3..2 has width 6.
    /// The full int range has width 2^32 and uses the raw sample directly.
    /// </summary>
    private int RandomRange(int minimum, int maximum)
    {
        if (minimum > maximum) return 0;
        var width = unchecked((ulong)maximum - (ulong)minimum + 1);
        ulong sample;
        if (width == 0x1_0000_0000UL) sample = NextRandomUInt32();
        else
        {
            var divisor = (uint)width;
            // The threshold equals 2^32 mod divisor. Retrying raw values below it leaves a count
            // that is a multiple of divisor, so the modulo is unbiased. For example, divisor 6
            // gives threshold 4, so raw values 0..3 are retried.
            var threshold = unchecked((uint)(0U - divisor) % divisor);
            uint raw;
            do raw = NextRandomUInt32();
            while (raw < threshold);
            sample = raw % divisor;
        }
        return unchecked((int)(minimum + (long)sample));
    }

    /// <summary>
    /// For example, "HELLO" with start 2 and length 3 gives index 1 and count 3, which is "ELL".
    /// The count is clamped to the characters remaining.
    /// </summary>
    private static BasicValue MidString(string value, double start, double length)
    {
        var index = Clamp(start, 1, value.Length + 1) - 1;
        var count = Clamp(length, 0, value.Length - index);
        return BasicValue.FromString(value.Substring(index, count));
    }

    private bool IsEof(int channel) => _readers[channel] is null || _readers[channel]!.Peek() < 0;

    /// <summary>
    /// An empty index list writes a scalar. An indexed write requires that the array was declared
    /// with DIM.
    /// </summary>
    private void SetValue(string name, IReadOnlyList<int> indices, BasicValue value)
    {
        if (indices.Count == 0)
        {
            _variables[name] = value;
            return;
        }
        if (!_arrays.TryGetValue(name, out var array))
            throw new InvalidOperationException($"Array {name} has not been declared with DIM.");
        array.Set(indices, value);
    }

    private BasicValue GetValue(string name, IReadOnlyList<int> indices)
    {
        if (!_arrays.TryGetValue(name, out var array))
            throw new InvalidOperationException($"Array {name} has not been declared with DIM.");
        return array.Get(indices);
    }

    /// <summary>
    /// Each value is an inclusive upper bound clamped to 0..10000, so DIM A(10) holds 11 elements.
    /// The total is computed in long first, so A(10000,10000), about 100 million elements, is
    /// rejected. A repeated DIM replaces the array and its contents.
    /// </summary>
    private void AllocateArray(DimStatement statement)
    {
        var dimensions = statement.Dimensions
            .Select(Evaluate)
            .Select(value => Clamp(value.AsNumber(), 0, 10_000))
            .ToArray();
        if (dimensions.Length is < 1 or > 2)
            throw new InvalidOperationException("DIM supports one- or two-dimensional arrays.");
        var total = dimensions.Aggregate(1L, (total, size) => total * (size + 1));
        if (total > 5_000_000)
            throw new InvalidOperationException("DIM array allocation exceeds the five-million-element safety limit.");
        _arrays[statement.Name] = new BasicArray(dimensions, statement.Name.EndsWith('$'));
    }

    /// <summary>
    /// A carriage return is ignored, and a line feed moves to column 0 of the next row. Column 80
    /// wraps to the next row, and row 59 wraps to row 0 with no scrolling. Each call raises one
    /// screen update.
    /// </summary>
    private void RenderText(string text)
    {
        foreach (var character in text)
        {
            if (character == '\r') continue;
            if (character == '\n') { _textRow = (_textRow + 1) % 60; _textColumn = 0; continue; }
            Screen.DrawChar8x8(_textColumn, _textRow, character, (byte)_foreground, (byte)_background);
            _textColumn++;
            if (_textColumn >= 80) { _textColumn = 0; _textRow = (_textRow + 1) % 60; }
        }
        OnScreenUpdated?.Invoke(Screen.Pixels);
    }

    private void EmitOutput(string text) => OnConsoleOutput?.Invoke(text);

    private void JumpToLine(int targetLine)
    {
        if (!_lineStarts.TryGetValue(targetLine, out var instructionIndex))
            throw new InvalidOperationException($"BASIC line {targetLine} does not exist.");
        _programCounter = instructionIndex;
        _instructionTransferred = true;
    }

    /// <summary>
    /// Unnumbered lines use their source line as LineNumber for breakpoints but get no _lineStarts
    /// entry. A numbered line with no statements maps to the next instruction's index, and a
    /// duplicated number keeps the last occurrence.
    /// </summary>
    private void BuildInstructionMap()
    {
        foreach (var line in _program.Lines)
        {
            var first = _instructions.Count;
            foreach (var statement in line.Statements)
                _instructions.Add(new Instruction(statement, line.Number ?? line.SourceLine, line.SourceLine));
            if (line.Number is { } number) _lineStarts[number] = first;
        }
    }

    /// <summary>
    /// Pairs each NEXT or WEND with the nearest unclosed FOR or WHILE by position alone, ignoring
    /// variable names and control flow. An unmatched NEXT or WEND is skipped. An unmatched FOR or
    /// WHILE gets no entry and throws when executed.
    /// </summary>
    private void PairStructuredLoops()
    {
        var forStarts = new Stack<int>();
        var whileStarts = new Stack<int>();
        for (var index = 0; index < _instructions.Count; index++)
        {
            switch (_instructions[index].Statement)
            {
                case ForStatement:
                    forStarts.Push(index);
                    break;
                case NextStatement:
                    if (forStarts.Count <= 0) continue;
                    var start = forStarts.Pop();
                    _forToNext[start] = index;
                    _nextToFor[index] = start;
                    break;
                case WhileStatement:
                    whileStarts.Push(index);
                    break;
                case WendStatement:
                    if (whileStarts.Count <= 0) continue;
                    var whileStart = whileStarts.Pop();
                    _whileToWend[whileStart] = index;
                    _wendToWhile[index] = whileStart;
                    break;
            }
        }
    }

    /// <summary>
    /// Colours, _randomState, open file channels and breakpoints carry over into the restarted run.
    /// </summary>
    private void ResetExecution()
    {
        _programCounter = 0;
        _dataPointer = 0;
        _gosubStack.Clear();
        _forStack.Clear();
        _whileStack.Clear();
        _variables.Clear();
        _arrays.Clear();
        _textRow = _textColumn = 0;
        _stopwatch.Restart();
        // Clears to colour index 0 regardless of the current paper colour.
        Screen.Cls(0);
    }

    /// <summary>
    /// Raises OnStateChanged only when the state actually changes.
    /// </summary>
    private void SetState(BasicExecutionState state)
    {
        if (State == state) return;
        State = state;
        OnStateChanged?.Invoke(state);
    }

    private bool IsEofStatementEnd() => _programCounter >= _instructions.Count;

    /// <summary>
    /// Names ending in $ take the raw text. Other names must parse as invariant-culture numbers, so
    /// "3.5" works while "3,5" throws a FormatException that the loop reports as a runtime error.
    /// </summary>
    private static BasicValue ConvertInput(string text, string name)
    {
        if (name.EndsWith('$')) return BasicValue.FromString(text);
        return double.TryParse(text, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var value)
            ? BasicValue.FromNumber(value)
            : throw new FormatException($"'{text}' is not a valid number for {name}.");
    }

    /// <summary>
    /// Truncates toward zero and then clamps. For example, -1.7 with range 0..59 becomes -1 and
    /// then 0, and 99.9 with range 0..79 becomes 79.
    /// </summary>
    private static int Clamp(double value, int minimum, int maximum) => (int)Math.Clamp(Math.Truncate(value), minimum, maximum);
    private static int ToInt(BasicValue value) => Clamp(value.AsNumber(), int.MinValue, int.MaxValue);
    private static BasicRuntimeException RuntimeError(string message, BasicStatement statement)
        => new(message, statement.SourceLine);

    private void ThrowIfDisposed()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(BasicInterpreter));
    }

    /// <summary>
    /// Marks the interpreter disposed first, so new calls throw. Stop cancels any current run, and
    /// waiting on the lock lets that run finish before the channels and the lock are disposed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposed) return;
        _disposed = true;
        Stop();
        await _executionLock.WaitAsync().ConfigureAwait(false);
        for (var channel = 1; channel <= 16; channel++)
            await CloseChannelAsync(channel, CancellationToken.None).ConfigureAwait(false);
        _runCancellation?.Dispose();
        _executionLock.Dispose();
    }

    /// <summary>
    /// The empty statement executed when an IF has no ELSE.
    /// </summary>
    private sealed record NoOpStatement(int SourceLine) : BasicStatement(SourceLine);

    private sealed class BasicArray
    {
        private readonly BasicValue[] _values;
        private readonly int[] _dimensions;
        public BasicArray(int[] dimensions, bool isString)
        {
            _dimensions = dimensions;
            // Multiplies sizes under checked arithmetic. String arrays start filled with empty
            // strings, while other arrays keep default BasicValue entries.
            _values = new BasicValue[dimensions.Aggregate(1, (size, dimension) => checked(size * (dimension + 1)))];
            if (isString) Array.Fill(_values, BasicValue.FromString(string.Empty));
        }
        public BasicValue Get(IReadOnlyList<int> indices) => _values[GetOffset(indices)];
        public void Set(IReadOnlyList<int> indices, BasicValue value) => _values[GetOffset(indices)] = value;
        /// <summary>
        /// Row-major layout, so the last index varies fastest. For example, DIM A(2,3) has 3×4 = 12
        /// slots. For A(1,2), i=1 gives offset 2 and multiplier 4, then i=0 gives offset 2 + 1×4 =
        /// 6.
        /// </summary>
        private int GetOffset(IReadOnlyList<int> indices)
        {
            if (indices.Count != _dimensions.Length) throw new IndexOutOfRangeException("Array index count does not match its DIM dimensions.");
            var offset = 0;
            var multiplier = 1;
            for (var i = _dimensions.Length - 1; i >= 0; i--)
            {
                var index = indices[i];
                if (index < 0 || index > _dimensions[i])
                    throw new IndexOutOfRangeException($"Array index {index} is outside 0..{_dimensions[i]}.");
                offset += index * multiplier;
                multiplier *= _dimensions[i] + 1;
            }
            return offset;
        }
    }
}
