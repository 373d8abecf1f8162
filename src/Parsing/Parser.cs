/*
 * Turns BASIC source text into a BasicProgram by recursive descent over the tokens the Lexer
 * produces. Parse walks the source one line at a time. Each line may start with a number and holds
 * colon-separated statements, which ParseStatement dispatches by leading keyword; expressions go
 * through precedence climbing in ParseExpression, ParseUnary and ParsePrimary. After all lines are
 * read, Parse rejects duplicate line numbers, checks that GOTO/GOSUB targets exist, and gathers
 * DATA literals in program order. The token list, the cursor and the graphics flag are instance
 * fields shared by every helper, so a parse must run start to finish on one instance before the
 * next begins.
 */
using BraraLor.Core.Lexing;
using BraraLor.Core.Syntax;

namespace BraraLor.Core.Parsing;

/// <summary>
/// Every method below reads and moves the same cursor through Current, Check, Match, Consume and
/// Advance. Any failure is thrown at once as a BasicSyntaxException carrying the offending token's
/// line and column, with no recovery.
/// </summary>
public sealed class Parser
{
    /// <summary>
    /// Starts empty so the field is never null. Parse replaces it before any helper reads it.
    /// </summary>
    private IReadOnlyList<Token> _tokens = Array.Empty<Token>();
    /// <summary>
    /// Index of the token under the cursor. Advance moves it, and Current/Previous/PeekNext clamp
    /// it into range.
    /// </summary>
    private int _current;
    private int _sourceLine;
    /// <summary>
    /// Set by graphics statements during the walk and copied into the BasicProgram, so a caller can
    /// see whether any graphics statement appeared.
    /// </summary>
    private bool _usesGraphics;

    public BasicProgram Parse(string source)
    {
        return Parse(source.AsSpan());
    }

    public BasicProgram Parse(ReadOnlySpan<char> source)
    {
        // Every field is reset here, so one Parser can parse several sources in turn. The loops
        // below stop only at EndOfFile, so the token list must end with that token.
        _tokens = Lexer.Tokenize(source);
        _current = 0;
        _sourceLine = 1;
        _usesGraphics = false;
        var lines = new List<BasicLine>();

        while (!Check(TokenKind.EndOfFile))
        {
            // A blank line adds no BasicLine.
            if (Match(TokenKind.NewLine))
            {
                _sourceLine++;
                continue;
            }

            // Kept even when no line number follows, so an unnumbered line still reports the
            // source line of its first token.
            var lineToken = Current;
            // A leading number counts as a line number only when the next token could start a
            // statement or end the line. "10 PRINT" and a bare "10" qualify, but "10 + 2" does not
            // and then fails as a statement.
            var lineNumberIsDeclared = Check(TokenKind.Number) && PeekNext().Kind is TokenKind.Identifier or TokenKind.Keyword or TokenKind.NewLine or TokenKind.Colon or TokenKind.Hash or TokenKind.EndOfFile;
            int? number = null;
            if (lineNumberIsDeclared)
            {
                lineToken = Advance();
                var lineNumber = lineToken.NumberValue;
                // Rejects 0, 70000 and 10.5: the last fails because Truncate(10.5) is 10, not
                // 10.5. The cast below is therefore exact.
                if (lineNumber is < 1 or > 65535 || lineNumber != Math.Truncate(lineNumber))
                {
                    throw Error("Line numbers must be integers from 1 to 65535", Previous);
                }
                number = (int)lineNumber;
            }

            var statements = new List<BasicStatement>();
            while (!Check(TokenKind.NewLine) && !Check(TokenKind.EndOfFile))
            {
                // Empty statements between colons, as in "10 A=1 :: B=2", are skipped.
                if (Match(TokenKind.Colon))
                {
                    continue;
                }

                statements.Add(ParseStatement());

                // Each statement must end at a colon, a newline or end of file. A stray token left
                // after a complete statement, as in "PRINT A B", is reported here.
                if (!Check(TokenKind.Colon) && !Check(TokenKind.NewLine) && !Check(TokenKind.EndOfFile))
                {
                    throw Error("Expected ':' or end of line", Current);
                }
            }

            // The line is added even with no statements, so "20" on its own still exists as a GOTO
            // target.
            lines.Add(new BasicLine(number, statements, lineToken.Line));
            if (Match(TokenKind.NewLine))
            {
                _sourceLine++;
            }
        }

        // Only numbered lines take part. Two lines both numbered 10 make the Distinct count one
        // less than the array length.
        var numbers = lines.Where(item => item.Number is not null).Select(item => item.Number!.Value).ToArray();
        if (numbers.Distinct().Count() != numbers.Length)
        {
            throw new BasicSyntaxException("Duplicate BASIC line number", 1, 1);
        }

        // Runs only after all lines are read, so forward jumps such as "10 GOTO 50" resolve
        // against numbers defined later.
        ValidateLineTargets(lines);
        // Flattens every DATA value in line order into one list for READ. Each entry is tagged
        // with its BASIC line number, or with its source line when the line has none, which lets
        // RESTORE-style lookups key on either.
        var dataEntries = lines.SelectMany(line =>
            line.Statements.OfType<DataStatement>()
                .SelectMany(statement => statement.Values.Select(value => new DataEntry(value, line.Number ?? line.SourceLine, line.SourceLine))))
            .ToArray();

        return new BasicProgram(lines, dataEntries, _usesGraphics);
    }

    /// <summary>
    /// Keyword checks run before the assignment fallback at the end. Because CheckKeyword also
    /// accepts identifiers, a name spelled like any keyword tested here is read as that statement,
    /// not as a variable.
    /// </summary>
    private BasicStatement ParseStatement()
    {
        var line = Current.Line;
        if (MatchKeyword("LET")) return ParseAssignment(line);
        if (MatchKeyword("DIM")) return ParseDim(line);
        if (MatchKeyword("PRINT")) return ParsePrint(line);
        if (MatchKeyword("IF")) return ParseIf(line);
        if (MatchKeyword("GOTO")) return new GotoStatement(ParseLineTarget(), line);
        if (MatchKeyword("GOSUB")) return new GosubStatement(ParseGosubTarget(), line);
        if (MatchKeyword("RETURN")) return new ReturnStatement(line);
        if (MatchKeyword("FOR")) return ParseFor(line);
        // The variable after NEXT is optional; a bare NEXT stores null.
        if (MatchKeyword("NEXT")) return new NextStatement(CheckNameToken() ? Advance().Text : null, line);
        if (MatchKeyword("WHILE")) return new WhileStatement(ParseExpression(), line);
        if (MatchKeyword("WEND")) return new WendStatement(line);
        if (MatchKeyword("DATA")) return ParseData(line);
        if (MatchKeyword("READ")) return new ReadStatement(ParseNameList(), line);
        // RESTORE takes an optional numbered target only when a number literal follows, so
        // "RESTORE" alone stores null.
        if (MatchKeyword("RESTORE")) return new RestoreStatement(Check(TokenKind.Number) ? ParseLineTarget() : null, line);
        if (MatchKeyword("PAUSE")) return new PauseStatement(ParseExpression(), line);
        if (MatchKeyword("END") || MatchKeyword("STOP")) return new EndStatement(line);
        // Only CLS, SCREEN, PALETTE, PSET, PLOT, graphics LINE, DRAW, BOX and CIRCLE set the
        // graphics flag; INK, PAPER, COLOR and LOCATE do not.
        if (MatchKeyword("CLS")) { _usesGraphics = true; return new ClsStatement(line); }
        if (MatchKeyword("INK")) return new InkStatement(ParseExpression(), line);
        if (MatchKeyword("PAPER")) return new PaperStatement(ParseExpression(), line);
        if (MatchKeyword("COLOR")) return ParseColor(line);
        if (MatchKeyword("LOCATE")) return ParseLocate(line);
        if (MatchKeyword("SCREEN")) { _usesGraphics = true; return new ScreenStatement(ParseExpression(), line); }
        if (MatchKeyword("PALETTE")) { _usesGraphics = true; return ParsePalette(line); }
        if (MatchKeyword("PSET")) { _usesGraphics = true; return ParsePset(line); }
        // PLOT is parsed with the same grammar as PSET and yields the same statement type.
        if (MatchKeyword("PLOT")) { _usesGraphics = true; return ParsePset(line); }
        if (MatchKeyword("LINE"))
        {
            // LINE followed by INPUT becomes a line-input statement and does not set the graphics
            // flag. Otherwise LINE draws, and the flag is set before the coordinates are parsed.
            if (MatchKeyword("INPUT")) return ParseInput(line, null, lineInput: true);
            _usesGraphics = true;
            return ParseLine(line);
        }
        if (MatchKeyword("DRAW")) { _usesGraphics = true; return ParseDraw(line); }
        if (MatchKeyword("BOX")) { _usesGraphics = true; return ParseBox(line); }
        if (MatchKeyword("CIRCLE")) { _usesGraphics = true; return ParseCircle(line); }
        if (MatchKeyword("INPUT")) return ParseInput(line, null, lineInput: false);
        // The one-word spelling LINEINPUT reaches the same parser as "LINE INPUT".
        if (MatchKeyword("LINEINPUT")) return ParseInput(line, null, lineInput: true);
        if (MatchKeyword("OPEN")) return ParseOpen(line);
        if (MatchKeyword("CLOSE")) return ParseClose(line);
        // A statement starting with '#' is a channel write such as "#1, A$".
        if (Match(TokenKind.Hash)) return ParseChannelStatement(line);
        // Implicit LET: any statement that starts with a name and matched no keyword is treated as
        // an assignment.
        if (CheckNameToken()) return ParseAssignment(line);
        throw Error("Expected a BASIC statement", Current);
    }

    /// <summary>
    /// Handles both "A = 1" and "A(I, J) = 1". With no parentheses, indices is the empty array,
    /// which marks a plain variable.
    /// </summary>
    private BasicStatement ParseAssignment(int line)
    {
        var name = ConsumeName("Expected a variable name");
        IReadOnlyList<BasicExpression> indices = Array.Empty<BasicExpression>();
        if (Match(TokenKind.LeftParen))
        {
            var values = new List<BasicExpression> { ParseExpression() };
            while (Match(TokenKind.Comma))
            {
                values.Add(ParseExpression());
            }
            Consume(TokenKind.RightParen, "Expected ')' after array indices");
            indices = values;
        }
        Consume(TokenKind.Equal, "Expected '=' in assignment");
        return new AssignmentStatement(name.Text, indices, ParseExpression(), line);
    }

    /// <summary>
    /// Only one array per DIM; "DIM A(10), B(5)" stops at the comma after ')' and fails at the
    /// end-of-statement check in Parse.
    /// </summary>
    private BasicStatement ParseDim(int line)
    {
        var name = ConsumeName("Expected an array name");
        Consume(TokenKind.LeftParen, "Expected '(' after array name");
        var dimensions = new List<BasicExpression> { ParseExpression() };
        while (Match(TokenKind.Comma))
        {
            dimensions.Add(ParseExpression());
        }
        Consume(TokenKind.RightParen, "Expected ')' after array dimensions");
        return new DimStatement(name.Text, dimensions, line);
    }

    private BasicStatement ParsePrint(int line)
    {
        int? channel = null;
        // "PRINT #n," sends output to a file channel; channel stays null for the screen.
        if (Match(TokenKind.Hash))
        {
            channel = ParseChannelNumber();
            Consume(TokenKind.Comma, "Expected ',' after PRINT channel");
        }

        // "PRINT AT r, c; expr" takes exactly one value and no trailing separator, and it drops
        // any channel parsed just above.
        if (MatchKeyword("AT"))
        {
            var row = ParseExpression();
            Consume(TokenKind.Comma, "Expected ',' between PRINT AT row and column");
            var column = ParseExpression();
            Consume(TokenKind.Semicolon, "Expected ';' after PRINT AT position");
            var value = ParseExpression();
            return new PrintAtStatement(row, column, value, line);
        }

        var items = new List<PrintItem>();
        var appendNewLine = true;
        // A bare PRINT yields no items and a newline.
        if (IsStatementEnd())
        {
            return new PrintStatement(items, true, line, channel);
        }

        // Each item records the separator after it. "PRINT A; B" ends at B with no separator and
        // keeps the newline, while "PRINT A; B;" ends the statement right after a separator, which
        // suppresses it.
        while (true)
        {
            var expression = ParseExpression();
            var separator = PrintSeparator.None;
            if (Match(TokenKind.Semicolon)) separator = PrintSeparator.Semicolon;
            else if (Match(TokenKind.Comma)) separator = PrintSeparator.Comma;
            items.Add(new PrintItem(expression, separator));

            if (separator == PrintSeparator.None)
            {
                break;
            }
            if (IsStatementEnd())
            {
                appendNewLine = false;
                break;
            }
        }

        return new PrintStatement(items, appendNewLine, line, channel);
    }

    /// <summary>
    /// Each branch is a single statement. In "IF X THEN A=1 : B=2", B=2 is a separate statement on
    /// the line, parsed by Parse after this returns. A bare number after THEN or ELSE becomes a
    /// GOTO, so "IF X THEN 100" jumps.
    /// </summary>
    private BasicStatement ParseIf(int line)
    {
        var condition = ParseExpression();
        ConsumeKeyword("THEN", "Expected THEN after IF condition");
        var thenStatement = Check(TokenKind.Number)
            ? new GotoStatement(ParseLineTarget(), line)
            : ParseStatement();
        BasicStatement? elseStatement = null;
        // ELSE is recognised here because IsStatementEnd stops PRINT lists at it, which lets "THEN
        // PRINT A ELSE PRINT B" split correctly.
        if (MatchKeyword("ELSE"))
        {
            elseStatement = Check(TokenKind.Number)
                ? new GotoStatement(ParseLineTarget(), line)
                : ParseStatement();
        }
        return new IfStatement(condition, thenStatement, elseStatement, line);
    }

    private BasicStatement ParseFor(int line)
    {
        var name = ConsumeName("Expected a FOR variable").Text;
        Consume(TokenKind.Equal, "Expected '=' after FOR variable");
        var start = ParseExpression();
        ConsumeKeyword("TO", "Expected TO in FOR statement");
        var end = ParseExpression();
        // A missing STEP defaults to the literal 1.
        var step = MatchKeyword("STEP") ? ParseExpression() : new NumberExpression(1);
        return new ForStatement(name, start, end, step, line);
    }

    /// <summary>
    /// DATA accepts literals only, with no expressions. A negative number written as "-1" arrives
    /// as a Minus token followed by a Number, so it fails the check here.
    /// </summary>
    private BasicStatement ParseData(int line)
    {
        var values = new List<BasicValue>();
        do
        {
            if (Match(TokenKind.String))
            {
                values.Add(BasicValue.FromString(Previous.Text));
            }
            else if (Match(TokenKind.Number))
            {
                values.Add(BasicValue.FromNumber(Previous.NumberValue));
            }
            else
            {
                throw Error("DATA accepts only numeric or string literals", Current);
            }
        } while (Match(TokenKind.Comma));
        return new DataStatement(values, line);
    }

    private BasicStatement ParseColor(int line)
    {
        var foreground = ParseExpression();
        // The background colour is optional and stays null when no comma follows.
        var background = Match(TokenKind.Comma) ? ParseExpression() : null;
        return new ColorStatement(foreground, background, line);
    }

    private BasicStatement ParseLocate(int line)
    {
        var row = ParseExpression();
        Consume(TokenKind.Comma, "Expected ',' between LOCATE row and column");
        var column = ParseExpression();
        return new LocateStatement(row, column, line);
    }

    private BasicStatement ParsePalette(int line)
    {
        var slot = ParseExpression();
        Consume(TokenKind.Comma, "Expected palette red component");
        var red = ParseExpression();
        Consume(TokenKind.Comma, "Expected palette green component");
        var green = ParseExpression();
        Consume(TokenKind.Comma, "Expected palette blue component");
        var blue = ParseExpression();
        return new PaletteStatement(slot, red, green, blue, line);
    }

    private BasicStatement ParsePset(int line)
    {
        var x = ParseExpression();
        Consume(TokenKind.Comma, "Expected ',' after X coordinate");
        var y = ParseExpression();
        var colour = Match(TokenKind.Comma) ? ParseExpression() : null;
        return new PsetStatement(x, y, colour, line);
    }

    private BasicStatement ParseLine(int line)
    {
        var x0 = ParseExpression();
        Consume(TokenKind.Comma, "Expected ',' after first line coordinate");
        var y0 = ParseExpression();
        Consume(TokenKind.Comma, "Expected ',' after second line coordinate");
        var x1 = ParseExpression();
        Consume(TokenKind.Comma, "Expected ',' after third line coordinate");
        var y1 = ParseExpression();
        var colour = Match(TokenKind.Comma) ? ParseExpression() : null;
        return new LineStatement(x0, y0, x1, y1, colour, line);
    }

    private BasicStatement ParseDraw(int line)
    {
        var dx = ParseExpression();
        Consume(TokenKind.Comma, "Expected ',' between DRAW offsets");
        var dy = ParseExpression();
        return new DrawStatement(dx, dy, line);
    }

    private BasicStatement ParseBox(int line)
    {
        var x = ParseExpression();
        Consume(TokenKind.Comma, "Expected ',' after first box coordinate");
        var y = ParseExpression();
        Consume(TokenKind.Comma, "Expected ',' after second box coordinate");
        var width = ParseExpression();
        Consume(TokenKind.Comma, "Expected ',' after third box coordinate");
        var height = ParseExpression();
        var colour = Match(TokenKind.Comma) ? ParseExpression() : null;
        // The fill argument is read only after a colour, so a fourth optional value can never be
        // given without the third.
        var filled = colour is not null && Match(TokenKind.Comma) ? ParseExpression() : null;
        return new BoxStatement(x, y, width, height, colour, filled, line);
    }

    private BasicStatement ParseCircle(int line)
    {
        var x = ParseExpression();
        Consume(TokenKind.Comma, "Expected ',' after circle X coordinate");
        var y = ParseExpression();
        Consume(TokenKind.Comma, "Expected ',' after circle Y coordinate");
        var radius = ParseExpression();
        var colour = Match(TokenKind.Comma) ? ParseExpression() : null;
        var filled = colour is not null && Match(TokenKind.Comma) ? ParseExpression() : null;
        return new CircleStatement(x, y, radius, colour, filled, line);
    }

    /// <summary>
    /// A prompt string followed by ';' is accepted only for plain INPUT. A "#n," channel is
    /// accepted for either form, but not together with a prompt. The two channel branches do the
    /// same work and differ only in which form reaches them.
    /// </summary>
    private BasicStatement ParseInput(int line, int? channel, bool lineInput)
    {
        string? prompt = null;
        if (!lineInput && Check(TokenKind.String))
        {
            prompt = Advance().Text;
            Consume(TokenKind.Semicolon, "Expected ';' after INPUT prompt");
        }
        else if (lineInput && Check(TokenKind.Hash))
        {
            Advance();
            channel = ParseChannelNumber();
            Consume(TokenKind.Comma, "Expected ',' after channel number");
        }
        else if (Match(TokenKind.Hash))
        {
            channel = ParseChannelNumber();
            Consume(TokenKind.Comma, "Expected ',' after channel number");
        }

        return new InputStatement(prompt, ParseNameList(), line, channel, lineInput);
    }

    private BasicStatement ParseOpen(int line)
    {
        // The channel is a full expression, so the 1–16 range that ParseChannelNumber enforces is
        // not applied here at parse time.
        Consume(TokenKind.Hash, "Expected channel number after OPEN");
        var channel = ParseExpression();
        Consume(TokenKind.Comma, "Expected filename after channel");
        var filename = ParseExpression();
        Consume(TokenKind.Comma, "Expected mode after filename");
        var mode = ParseExpression();
        return new OpenStatement(channel, filename, mode, line);
    }

    private BasicStatement ParseClose(int line)
    {
        // The '#' before the channel is optional for CLOSE.
        Match(TokenKind.Hash);
        return new CloseStatement(ParseExpression(), line);
    }

    private BasicStatement ParseChannelStatement(int line)
    {
        var channel = ParseChannelNumber();
        // The same item and separator rules as PRINT apply, but without PRINT's empty-list case.
        // "#1," with nothing after it fails in ParseExpression.
        if (Match(TokenKind.Comma))
        {
            var items = new List<PrintItem>();
            var appendNewLine = true;
            while (true)
            {
                var expression = ParseExpression();
                var separator = PrintSeparator.None;
                if (Match(TokenKind.Semicolon)) separator = PrintSeparator.Semicolon;
                else if (Match(TokenKind.Comma)) separator = PrintSeparator.Comma;
                items.Add(new PrintItem(expression, separator));
                if (separator == PrintSeparator.None) break;
                if (IsStatementEnd())
                {
                    appendNewLine = false;
                    break;
                }
            }
            return new PrintStatement(items, appendNewLine, line, channel);
        }

        throw Error("Expected a comma and PRINT values after a file channel", Current);
    }

    /// <summary>
    /// At least one name is required; a trailing comma with no name after it throws.
    /// </summary>
    private IReadOnlyList<string> ParseNameList()
    {
        var names = new List<string> { ConsumeName("Expected a variable name").Text };
        while (Match(TokenKind.Comma))
        {
            names.Add(ConsumeName("Expected a variable name after comma").Text);
        }
        return names;
    }

    /// <summary>
    /// Precedence climbing. Operators at or above minimumPrecedence are folded left to right. For
    /// "1 - 2 - 3", the right side is parsed with minimum 6, so it stops at the second '-', giving
    /// (1-2)-3.
    /// </summary>
    private BasicExpression ParseExpression(int minimumPrecedence = 1)
    {
        var left = ParseUnary();
        while (TryGetBinaryOperator(Current, out var op, out var precedence) && precedence >= minimumPrecedence)
        {
            Advance();
            // '^' recurses at its own level, which makes it right-associative: "2 ^ 3 ^ 2" becomes
            // 2 ^ (3 ^ 2).
            var nextMinimum = op == "^" ? precedence : precedence + 1;
            var right = ParseExpression(nextMinimum);
            left = new BinaryExpression(left, op, right);
        }
        return left;
    }

    /// <summary>
    /// Prefix operators bind tighter than every binary operator. "-2 ^ 2" parses as (-2) ^ 2, and
    /// "NOT A = B" as (NOT A) = B.
    /// </summary>
    private BasicExpression ParseUnary()
    {
        if (Match(TokenKind.Plus)) return new UnaryExpression("+", ParseUnary());
        if (Match(TokenKind.Minus)) return new UnaryExpression("-", ParseUnary());
        if (MatchKeyword("NOT")) return new UnaryExpression("NOT", ParseUnary());
        return ParsePrimary();
    }

    private BasicExpression ParsePrimary()
    {
        if (Match(TokenKind.Number)) return new NumberExpression(Previous.NumberValue);
        if (Match(TokenKind.String)) return new StringExpression(Previous.Text);
        if (Match(TokenKind.LeftParen))
        {
            var expression = ParseExpression();
            Consume(TokenKind.RightParen, "Expected ')' after expression");
            return expression;
        }
        // Keyword tokens are allowed here only when they name a built-in function, TIMER or
        // INKEY$.
        if (CheckExpressionNameToken())
        {
            var name = Advance().Text;
            // TIMER and INKEY$ are always plain variables and never calls or arrays, even though
            // the lexer may mark them as keywords.
            if (name == "TIMER" || name == "INKEY$")
            {
                return new VariableExpression(name);
            }

            if (Match(TokenKind.LeftParen))
            {
                // Empty parentheses are legal only for names in both sets, so "RND()" is a call
                // while "A()" or "LEN()" throws.
                if (Match(TokenKind.RightParen))
                {
                    if (BuiltInFunctions.Contains(name) && ZeroArgumentFunctions.Contains(name))
                    {
                        return new CallExpression(name, Array.Empty<BasicExpression>());
                    }
                    throw Error($"Function or array '{name}' requires an argument.", Previous);
                }

                var first = ParseExpression();
                // A string name with "TO" after its first index is a slice: "A$(2 TO 5)" becomes a
                // StringSliceExpression with start 2 and end 5.
                if (name.EndsWith('$') && MatchKeyword("TO"))
                {
                    var end = ParseExpression();
                    Consume(TokenKind.RightParen, "Expected ')' after string slice");
                    return new StringSliceExpression(name, first, end);
                }
                var values = new List<BasicExpression> { first };
                while (Match(TokenKind.Comma))
                {
                    values.Add(ParseExpression());
                }
                Consume(TokenKind.RightParen, "Expected ')' after function arguments or array indices");
                // The same "NAME(args)" syntax becomes a call when NAME is built in, and an array
                // read otherwise.
                return BuiltInFunctions.Contains(name)
                    ? new CallExpression(name, values)
                    : new ArrayExpression(name, values);
            }

            // Without parentheses a built-in name is still a call with no arguments, so "X = RND"
            // calls RND; any other name is a variable.
            return BuiltInFunctions.Contains(name)
                ? new CallExpression(name, Array.Empty<BasicExpression>())
                : new VariableExpression(name);
        }

        throw Error("Expected an expression", Current);
    }

    /// <summary>
    /// The lookup is case-insensitive. Membership decides three things: whether "NAME(...)" is a
    /// call or an array access, whether a bare NAME is a call or a variable, and whether a keyword
    /// token may start an expression.
    /// </summary>
    private static readonly HashSet<string> BuiltInFunctions = new(StringComparer.OrdinalIgnoreCase)
    {
        "ABS", "INT", "SGN", "SQR", "SQRT", "SIN", "COS", "TAN", "ATN", "ASIN", "ACOS", "LOG",
        "LOG10", "LN", "EXP", "POWER", "POW", "FLOOR", "CEIL", "ROUND", "TRUNC", "RND",
        "RANDOMSEED", "RANDOMUINT32", "RANDOMRANGE", "RANDOMREAL", "LEN", "LEFT$", "RIGHT$", "MID$",
        "CHR$", "ASC", "STR$", "VAL", "UTF8VALID", "POINT", "EOF",
        "ARGCOUNT", "ARGV$",
        "JSONLOAD$", "JSONGET$", "JSONENCODE$", "JSONWRITE", "DATETIME", "DATEFORMAT$",
        "SHA1$", "SHA224$", "SHA256$", "SHA384$", "SHA512$", "BASE64$", "BASE64DECODE$", "HEX$", "HEXDECODE$", "CRC32", "UUID$", "UUIDVALID",
        "PARSEDOUBLE", "FORMATDOUBLE$", "BOOLEAN$", "FORMATINT64$", "FORMATUINT64$",
        "SCREENMODE", "GRAPHICSINIT", "GRAPHICSORIGIN", "GRAPHICSWIDTH", "GRAPHICSHEIGHT", "GRAPHICSSAVEPNG", "GRAPHICSORIGINX", "GRAPHICSORIGINY",
        "CHARTXRANGE", "CHARTYRANGE", "CHARTTYPE", "CHARTSERIES", "CHARTVALUE", "CHARTLEGEND", "CHARTDRAW", "CHARTSAVEPNG", "CHARTRESET",
        "EVENTINIT", "EVENTBIND", "EVENTBINDCALLBACK", "EVENTUNBIND", "EVENTPOLL", "EVENTWAIT",
        "EVENTPOLLCALLBACK", "EVENTWAITCALLBACK",
        "EVENTCURRENTCODE", "EVENTCURRENTKEY", "EVENTCURRENTMODIFIERS",
        "EVENTCURRENTMOUSEX", "EVENTCURRENTMOUSEY", "EVENTCURRENTMOUSEBUTTONS",
        "EVENTTEXT$", "EVENTQUITREQUESTED", "EVENTSHUTDOWN",
        "KEYBOARDWAITKEY", "KEYBOARDISDOWN",
        "KEYBOARDSTARTTEXTINPUT", "KEYBOARDSTOPTEXTINPUT", "KEYBOARDREADCHAR$",
        "MOUSEX", "MOUSEY", "MOUSEBUTTONS", "MOUSESETPOSITION", "MOUSESHOWCURSOR",
        "IMAGE_DRAW_BMP", "IMAGE_SAVE_PNG",
        "ZIPCREATE", "ZIPADDFILE", "ZIPADDTEXT", "ZIPCLOSE",
        "DEFLATECOMPRESSFILE", "DEFLATEDECOMPRESSFILE",
        "XMLVALID", "XMLXSDVALID", "XMLXSLT", "XMLXPATH$",
        "LISTCREATE", "LISTCOUNT", "LISTAPPEND", "LISTGET", "LISTSET", "LISTREMOVE", "LISTCLEAR", "LISTDESTROY",
        "ARRAYCREATE", "ARRAYLENGTH", "ARRAYGET", "ARRAYSET", "ARRAYDESTROY",
        "MAPCREATE", "MAPCOUNT", "MAPCLEAR", "MAPDESTROY",
        "MAPSETSS", "MAPSETSI", "MAPSETIS", "MAPSETII",
        "MAPGETSS$", "MAPGETSI", "MAPGETIS$", "MAPGETII",
        "MAPHASSTRING", "MAPHASINTEGER", "MAPDELETESTRING", "MAPDELETEINTEGER",
        "SYSINFOOS$", "SYSINFOOSVERSION$", "SYSINFOHOSTNAME$", "SYSINFOCPUCOUNT", "SYSINFOTOTALMEMORY", "SYSINFOAVAILABLEMEMORY",
        "SYSINFONETWORKCOUNT", "SYSINFONETWORKNAME$", "SYSINFONETWORKADDRESS$",
        "SYSINFODISKCOUNT", "SYSINFODISKROOT$", "SYSINFODISKTOTALBYTES", "SYSINFODISKFREEBYTES",
        "DISKROOTCOUNT", "DISKROOT$", "DISKFINDFIRST", "DISKFINDNEXT", "DISKFINDNAME$", "DISKFINDATTRIBUTES", "DISKFINDSIZE", "DISKFINDCLOSE",
        "NETOPEN", "NETLISTEN", "NETACCEPT", "NETTIMEOUT", "NETWRITE", "NETREAD$", "NETCLOSE", "NETERROR",
        "NETEVENTWATCH", "NETEVENTBIND", "NETEVENTBINDCALLBACK", "NETEVENTUNBIND", "NETEVENTPOLL", "NETEVENTPOLLCALLBACK", "NETEVENTCURRENTCODE", "NETEVENTCLIENT", "NETEVENTTEXT$",
        "SERIALPORTCOUNT", "SERIALPORT$", "SERIALOPEN", "SERIALTIMEOUT", "SERIALWRITE", "SERIALREAD$", "SERIALCLOSE", "SERIALERROR",
        "STAT_DATA_CREATE", "STAT_DATA_ADD", "STAT_DATA_COUNT", "STAT_DATA_GET", "STAT_DATA_CLEAR", "STAT_DATA_DESTROY",
        "STAT_MEAN", "STAT_MEDIAN", "STAT_MODE", "STAT_TRIMMED_MEAN", "STAT_VARIANCE", "STAT_STD_DEV", "STAT_QUANTILE", "STAT_PERCENTILE", "STAT_IQR",
        "STAT_SKEWNESS", "STAT_KURTOSIS", "STAT_COVARIANCE", "STAT_PEARSON", "STAT_SPEARMAN",
        "STAT_LINEAR_REGRESSION", "STAT_REGRESSION_SLOPE", "STAT_REGRESSION_INTERCEPT", "STAT_REGRESSION_R_SQUARED",
        "STAT_POLY_FIT", "STAT_POLY_COEFFICIENT",
        "STAT_CURVE_FIT", "STAT_CURVE_PARAMETER",
        "STAT_INTERPOLATE", "STAT_T_TEST", "STAT_T_TEST_P_VALUE", "STAT_CHI_SQUARE_TEST", "STAT_CHI_SQUARE_P_VALUE",
        "STAT_PDF", "STAT_CDF", "STAT_PPF", "STAT_SAMPLE", "STAT_MOVING_AVERAGE", "STAT_AUTOCORRELATION", "STAT_QUADRATIC", "STAT_QUADRATIC_ROOT",
        "HANDLE_CREATE", "HANDLE_COUNT", "HANDLE_CLEAR", "HANDLE_DESTROY",
        "HANDLE_SET_SS", "HANDLE_SET_SI", "HANDLE_SET_IS", "HANDLE_SET_II",
        "HANDLE_GET_SS$", "HANDLE_GET_SI", "HANDLE_GET_IS$", "HANDLE_GET_II",
        "HANDLE_DELETE_STRING", "HANDLE_DELETE_INTEGER", "HANDLE_HAS_STRING", "HANDLE_HAS_INTEGER"
    };

    /// <summary>
    /// Consulted only for the "NAME()" form; a name listed here must also be in BuiltInFunctions to
    /// be accepted.
    /// </summary>
    private static readonly HashSet<string> ZeroArgumentFunctions = new(StringComparer.OrdinalIgnoreCase)
    {
        "ARGCOUNT", "DATETIME", "RND", "RANDOMUINT32", "RANDOMREAL", "GRAPHICSINIT", "GRAPHICSWIDTH", "GRAPHICSHEIGHT",
        "GRAPHICSORIGINX", "GRAPHICSORIGINY", "CHARTDRAW", "CHARTRESET",
        "EVENTINIT", "EVENTPOLL", "EVENTWAIT", "EVENTPOLLCALLBACK", "EVENTWAITCALLBACK", "EVENTCURRENTCODE", "EVENTCURRENTKEY", "EVENTCURRENTMODIFIERS",
        "EVENTCURRENTMOUSEX", "EVENTCURRENTMOUSEY", "EVENTCURRENTMOUSEBUTTONS", "EVENTTEXT$",
        "EVENTQUITREQUESTED", "EVENTSHUTDOWN",
        "KEYBOARDWAITKEY", "KEYBOARDSTARTTEXTINPUT", "KEYBOARDSTOPTEXTINPUT", "KEYBOARDREADCHAR$",
        "MOUSEX", "MOUSEY", "MOUSEBUTTONS", "SYSINFOOS$", "SYSINFOOSVERSION$", "SYSINFOHOSTNAME$", "SYSINFOCPUCOUNT", "SYSINFOTOTALMEMORY", "SYSINFOAVAILABLEMEMORY",
        "SYSINFONETWORKCOUNT", "SYSINFODISKCOUNT", "DISKROOTCOUNT", "SERIALPORTCOUNT", "NETERROR", "SERIALERROR", "NETERROR",
        "NETEVENTCURRENTCODE", "NETEVENTCLIENT", "NETEVENTTEXT$",
        "STAT_DATA_CREATE", "STAT_REGRESSION_SLOPE", "STAT_REGRESSION_INTERCEPT", "STAT_REGRESSION_R_SQUARED", "STAT_T_TEST_P_VALUE", "STAT_CHI_SQUARE_P_VALUE",
        "ZIPCLOSE", "UUID$"
    };

    /// <summary>
    /// Maps a token to its binary operator and precedence. From lowest to highest: OR 2, AND 3,
    /// comparisons 4, + and - at 5, *, / and MOD at 6, ^ at 7. Precedence 0 means the token is not
    /// an operator, which is how THEN, ':' or ')' end an expression. For "2 + 3 * 4", the '*' at 6
    /// clears the minimum of 6 set after '+', so the result is 2 + (3 * 4).
    /// </summary>
    private static bool TryGetBinaryOperator(Token token, out string op, out int precedence)
    {
        // Uppercasing lets MOD, AND and OR match in any case, whether the lexer marked them as
        // keywords or as identifiers.
        op = token.Text.ToUpperInvariant();
        precedence = token.Kind switch
        {
            TokenKind.Power => 7,
            TokenKind.Star or TokenKind.Slash => 6,
            TokenKind.Plus or TokenKind.Minus => 5,
            TokenKind.Equal or TokenKind.NotEqual or TokenKind.Less or TokenKind.Greater or TokenKind.LessEqual or TokenKind.GreaterEqual => 4,
            _ when op == "MOD" => 6,
            _ when op == "AND" => 3,
            _ when op == "OR" => 2,
            _ => 0
        };

        if (precedence == 0)
        {
            return false;
        }

        // Symbol tokens get a canonical spelling; word operators keep the uppercased text taken
        // above.
        if (token.Kind is not TokenKind.Identifier and not TokenKind.Keyword)
        {
            op = token.Kind switch
            {
                TokenKind.Power => "^",
                TokenKind.Star => "*",
                TokenKind.Slash => "/",
                TokenKind.Plus => "+",
                TokenKind.Minus => "-",
                TokenKind.Equal => "=",
                TokenKind.NotEqual => "<>",
                TokenKind.Less => "<",
                TokenKind.Greater => ">",
                TokenKind.LessEqual => "<=",
                TokenKind.GreaterEqual => ">=",
                _ => op
            };
        }

        return true;
    }

    private int ParseLineTarget()
    {
        var token = Consume(TokenKind.Number, "Expected a numbered line target");
        // The same integer and range rule as line numbers: 1 to 65535 with no fraction.
        if (token.NumberValue is < 1 or > 65535 || token.NumberValue != Math.Truncate(token.NumberValue))
        {
            throw Error("Line targets must be integers from 1 to 65535", token);
        }
        return (int)token.NumberValue;
    }

    /// <summary>
    /// A GOSUB target can be any expression. Only a literal number is range-checked here; a
    /// computed target is left as an expression.
    /// </summary>
    private BasicExpression ParseGosubTarget()
    {
        var expression = ParseExpression();
        if (expression is NumberExpression literal)
        {
            if (literal.Value is < 1 or > 65535 || literal.Value != Math.Truncate(literal.Value))
            {
                // Previous is the last token consumed, which for a lone literal is the number
                // itself.
                throw Error("GOSUB targets must be integers from 1 to 65535", Previous);
            }
        }
        return expression;
    }

    private int ParseChannelNumber()
    {
        var token = Consume(TokenKind.Number, "Expected a channel number");
        // File channels given by number literal must be whole numbers from 1 to 16.
        if (token.NumberValue is < 1 or > 16 || token.NumberValue != Math.Truncate(token.NumberValue))
        {
            throw Error("File channels must be from 1 to 16", token);
        }
        return (int)token.NumberValue;
    }

    private void ValidateLineTargets(IEnumerable<BasicLine> lines)
    {
        var lineNumbers = lines.Where(line => line.Number is not null).Select(line => line.Number!.Value).ToHashSet();
        // Flatten is used so that jumps nested in IF branches, as in "IF X THEN 500", are checked
        // too.
        foreach (var statement in lines.SelectMany(line => line.Statements).SelectMany(Flatten))
        {
            int? target = statement switch
            {
                GotoStatement value => value.TargetLine,
                GosubStatement value => value.TargetLine,
                _ => null
            };
            // Targets that come out null are skipped. A missing target is reported at its
            // statement's source line, column 1.
            if (target is not null && !lineNumbers.Contains(target.Value))
            {
                throw new BasicSyntaxException($"Target line {target.Value} does not exist", statement.SourceLine, 1);
            }
        }
    }

    /// <summary>
    /// Yields the statement itself, then recurses into the Then and Else branches of an
    /// IfStatement, so "IF A THEN IF B THEN 10" yields all three statements.
    /// </summary>
    private static IEnumerable<BasicStatement> Flatten(BasicStatement statement)
    {
        yield return statement;
        if (statement is IfStatement conditional)
        {
            foreach (var item in Flatten(conditional.Then)) yield return item;
            if (conditional.Else is not null)
            {
                foreach (var item in Flatten(conditional.Else)) yield return item;
            }
        }
    }

    private bool IsStatementEnd()
    {
        // ELSE counts as an end so that a PRINT list inside a THEN branch stops before it.
        return Check(TokenKind.Colon) || Check(TokenKind.NewLine) || Check(TokenKind.EndOfFile) || CheckKeyword("ELSE");
    }

    private bool CheckExpressionNameToken()
    {
        return CheckNameToken() || (Check(TokenKind.Keyword) &&
            (BuiltInFunctions.Contains(Current.Text) || Current.Text is "TIMER" or "INKEY$"));
    }

    private bool CheckNameToken()
    {
        // Identifiers are names, and so is a keyword token ending in '$', which lets such tokens
        // be assigned to or read into.
        return Check(TokenKind.Identifier) || (Check(TokenKind.Keyword) && Current.Text.EndsWith('$'));
    }

    private Token ConsumeName(string message)
    {
        if (!CheckNameToken()) throw Error(message, Current);
        return Advance();
    }

    private bool MatchKeyword(string keyword)
    {
        if (!CheckKeyword(keyword)) return false;
        Advance();
        return true;
    }

    private void ConsumeKeyword(string keyword, string message)
    {
        if (!MatchKeyword(keyword)) throw Error(message, Current);
    }

    private bool CheckKeyword(string keyword)
    {
        // Keywords are matched case-insensitively against Keyword or Identifier tokens, so
        // recognition does not depend on how the lexer classified the word.
        return (Check(TokenKind.Keyword) || Check(TokenKind.Identifier)) && Current.Text.Equals(keyword, StringComparison.OrdinalIgnoreCase);
    }

    private bool Match(TokenKind kind)
    {
        if (!Check(kind)) return false;
        Advance();
        return true;
    }

    private Token Consume(TokenKind kind, string message)
    {
        if (!Check(kind)) throw Error(message, Current);
        return Advance();
    }

    private bool Check(TokenKind kind) => Current.Kind == kind;

    /// <summary>
    /// Never moves past EndOfFile, so repeated calls at the end keep returning that token, and the
    /// loops that check for it terminate.
    /// </summary>
    private Token Advance()
    {
        if (!Check(TokenKind.EndOfFile))
        {
            _current++;
        }
        return Previous;
    }

    /// <summary>
    /// Indexes are clamped so that lookahead past the end returns the final token. The list must
    /// still hold at least one token, or the index becomes -1.
    /// </summary>
    private Token Current => _tokens[Math.Min(_current, _tokens.Count - 1)];
    private Token Previous => _tokens[Math.Max(0, _current - 1)];
    private Token PeekNext() => _tokens[Math.Min(_current + 1, _tokens.Count - 1)];

    /// <summary>
    /// Builds the exception but leaves throwing to the caller, which lets call sites write "throw
    /// Error(...)".
    /// </summary>
    private static BasicSyntaxException Error(string message, Token token)
        => new(message, token.Line, token.Column);
}
