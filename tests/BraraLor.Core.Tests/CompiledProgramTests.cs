/*
 * Integration tests that compile BASIC programs to native executables, run them, and check their
 * standard output. The output is compared with exact expected text, with the interpreter's output,
 * or with reference numbers. CompileAndRunAsync is the shared path: it parses, compiles through
 * ClangAotCompilationService, asserts success, runs the program with optional arguments and
 * working directory, and asserts exit code 0; GraphicsRuntimeTests reuses it. Several tests need
 * real host facilities: files, loopback sockets, a socat pseudo-terminal pair and a Linux system
 * report.
 */
using System.Diagnostics;
using BraraLor.Core.CodeGen;
using BraraLor.Core.Parsing;

namespace BraraLor.Core.Tests;

public sealed class CompiledProgramTests
{
    /// <summary>
    /// Each call writes a uniquely named executable, so tests that share a folder do not collide;
    /// without a workingDirectory a fresh temp folder is created and left in place. Standard output
    /// is read to the end before waiting for exit, so a full pipe cannot stall the child. Arguments
    /// go through ArgumentList, so one with spaces, such as "two words", stays a single argument.
    /// </summary>
    internal static async Task<string> CompileAndRunAsync(string source, string[]? arguments = null, string? workingDirectory = null)
    {
        var folder = workingDirectory ?? Directory.CreateTempSubdirectory("braralor-").FullName;
        var result = await new ClangAotCompilationService().CompileAsync(new Parser().Parse(source), Path.Combine(folder, $"program{Guid.NewGuid():N}"));
        Assert.True(result.Succeeded, result.StandardError);
        var start = new ProcessStartInfo(result.ExecutablePath) { RedirectStandardOutput = true, WorkingDirectory = folder };
        arguments?.ToList().ForEach(start.ArgumentList.Add);
        using var process = Process.Start(start)!;
        var output = await process.StandardOutput.ReadToEndAsync();
        await process.WaitForExitAsync();
        Assert.Equal(0, process.ExitCode);
        return output;
    }

    [Fact]
    public async Task CompiledProgramPrintsWhatTheInterpreterPrints()
    {
        // The data file path is spliced into the BASIC source, so both runs below write and read
        // the same file; it is deleted only after the assertions pass.
        var path = Path.Combine(Path.GetTempPath(), $"braralor-{Guid.NewGuid():N}.txt");
        var source = $"""
            10 DIM A(5) : DIM N$(2) : N$(0) = "alpha" : N$(1) = "BETA"
            20 FOR I = 0 TO 5 : A(I) = I * I : S = S + A(I) : NEXT I : PRINT "SUM"; S, S / 6
            30 FOR I = 0 TO 1 : GOSUB 500 : NEXT I
            40 PRINT 1 / 3; 2 ^ 10; 0.1 + 0.2; -7 MOD 3; 5 AND 3; STR$(2 / 3)
            50 PRINT ABS(-4); INT(-2.5); SGN(-3); SQR(2); ATN(1) * 4; LOG(10); EXP(1); ROUND(-2.5); TRUNC(-2.7)
            60 PRINT RANDOMSEED(42); RANDOMUINT32; RANDOMRANGE(-100, 100); RANDOMREAL
            70 READ X, Y$ : RESTORE 910 : READ Z : PRINT X; Y$; Z
            80 K = 3 : IF K = 3 THEN PRINT "THREE"; K
            90 IF N$(1) = "beta" THEN PRINT "SAME" : IF "apple" < "BANANA" THEN PRINT "LESS"
            100 PRINT NOT (K = 3); K <> 3; K >= 3
            110 OPEN #1, "{path}", "O" : PRINT #1, "LINE ONE" : PRINT #1, "LINE TWO" : CLOSE #1
            120 OPEN #1, "{path}", "I"
            130 WHILE NOT EOF(1) : LINE INPUT #1, L$ : PRINT L$ : WEND : PRINT "DONE"
            140 END
            500 PRINT I; N$(I) : RETURN
            900 DATA 1, "TWO"
            910 DATA 3
            """;
        var interpreted = await InterpreterTests.RunAsync(source);
        // Checks the interpreter side before comparing. K = 3 prints THREE3, "beta" equals "BETA"
        // and "apple" sorts before "BANANA", so comparisons ignore case, and NOT (K = 3) prints 0.
        Assert.Contains("THREE3\nSAME\nLESS\n0", interpreted);
        // The compiled program must reproduce the interpreter's text exactly; the interpreter's
        // line endings were normalized to \n, while the compiled output is taken as it is.
        Assert.Equal(interpreted, await CompileAndRunAsync(source));
        File.Delete(path);
    }

    [Fact]
    public async Task RuntimeFamiliesGiveKnownAnswers()
    {
        var output = await CompileAndRunAsync("""
            10 PRINT ABS(-4); 2 ^ 3; FLOOR(-1.5); CEIL(1.2); LOG10(1000)
            20 PRINT RANDOMSEED(7); RANDOMUINT32; RANDOMSEED(-1); RANDOMUINT32
            30 PRINT UTF8VALID("caf" + CHR$(195) + CHR$(169)); UTF8VALID(CHR$(200)); " "; FORMATINT64$(-42, B$, 1024); " "; B$
            40 PRINT FORMATUINT64$(42, C$, 1024); " "; FORMATDOUBLE$(3.14159, 2, D$, 1024); " "; BOOLEAN$(-1); BOOLEAN$(0)
            50 PRINT PARSEDOUBLE("2.5e3", X); X; PARSEDOUBLE("2.5x", Y); Y
            60 PRINT DATEFORMAT$(86400, "%Y-%m-%d %H:%M"); DATETIME > 1700000000
            70 PRINT ARGCOUNT; ARGV$(1); "|"; ARGV$(2); "|"; ARGV$(3); "|"
            """, ["one", "two words"]);
        Assert.Equal("""
            48-223
            1340902318113933164268
            10 -42 -42
            42 3.14 TRUEFALSE
            1250000
            1970-01-02 00:00-1
            3one|two words||

            """, output.Replace("\r\n", "\n"));
    }

    [Fact]
    public async Task HashesEncodingsUuidsAndJsonGiveKnownAnswers()
    {
        // The hash lines are fixed reference digests. BASE64DECODE$ of input containing a stray $
        // yields an empty string. LEN of a UUID is 36, with UUIDVALID 1 for it and 0 for the
        // variant ending in Z. JSONWRITE returns 1 for valid JSON and 0 for {oops, giving 10. The
        // JSON files land in the fresh working folder that CompileAndRunAsync creates.
        var output = await CompileAndRunAsync(""""
            10 PRINT SHA1$("abc") : PRINT SHA224$("abc") : PRINT SHA256$("abc") : PRINT LEFT$(SHA384$("abc"), 8); " "; RIGHT$(SHA512$("abc"), 8)
            20 PRINT BASE64$("hello world"); " "; BASE64DECODE$("aGVsbG8gd29ybGQ="); " ["; BASE64DECODE$("a$=="); "]"
            30 PRINT HEX$("Hi!"); " "; HEXDECODE$("486921"); CRC32("The quick brown fox jumps over the lazy dog")
            40 U$ = UUID$ : PRINT LEN(U$); UUIDVALID(U$); UUIDVALID("123e4567-e89b-12d3-a456-42661417400Z")
            50 PRINT JSONENCODE$("say ""hi"""); JSONWRITE("t.json", "{""items"":[{""n"":""a""},{""n"":""b"",""v"":2.5}]}"); JSONWRITE("u.json", "{oops")
            60 J$ = JSONLOAD$("t.json") : PRINT JSONGET$(J$, "items[1].n"); JSONGET$(J$, "items[1].v"); "["; JSONGET$(J$, "items[5].n"); "]"; JSONGET$(J$, "items[0]")
            """");
        // JSONGET$ follows dotted paths with indexes: items[1].n is b, items[1].v is 2.5, a
        // missing index gives an empty string, and an object comes back as compact JSON.
        Assert.Equal(""""
            a9993e364706816aba3e25717850c26c9cd0d89d
            23097d223405d8228642a477bda255b32aadbce4bda0b3f7e36c9da7
            ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad
            cb00753f a54ca49f
            aGVsbG8gd29ybGQ= hello world []
            486921 Hi!1095738169
            3610
            "say \"hi\""10
            b2.5[]{"n":"a"}

            """", output);
    }

    [Fact]
    public async Task ListsArraysMapsAndHandlesKeepTheirValues()
    {
        var output = await CompileAndRunAsync("""
            10 L = LISTCREATE(0) : PRINT LISTAPPEND(L, 1.5); LISTAPPEND(L, 2); LISTAPPEND(L, 3); LISTSET(L, 1, 20); LISTREMOVE(L, 0); LISTCOUNT(L); LISTGET(L, 0); LISTGET(L, 9)
            20 PRINT LISTCLEAR(L); LISTCOUNT(L); LISTDESTROY(L); LISTAPPEND(L, 1)
            30 A = ARRAYCREATE(3) : PRINT ARRAYLENGTH(A); ARRAYSET(A, 2, 7); ARRAYGET(A, 2); ARRAYGET(A, 0); ARRAYSET(A, 3, 1); ARRAYDESTROY(A); ARRAYLENGTH(A)
            40 M = MAPCREATE(HANDLE_STRING_STRING) : X = MAPSETSS(M, "a", "x") + MAPSETSS(M, "a", "y") + MAPSETSI(M, "n", 42) + MAPSETIS(M, 7, "s") + MAPSETII(M, 8, 64)
            50 PRINT MAPCOUNT(M); MAPGETSS$(M, "a"); MAPGETSI(M, "n"); MAPGETIS$(M, 7); MAPGETII(M, 8); MAPHASSTRING(M, "a"); MAPHASINTEGER(M, 9)
            60 PRINT MAPDELETESTRING(M, "a"); MAPDELETEINTEGER(M, 7); MAPDELETEINTEGER(M, 7); MAPCOUNT(M); MAPCLEAR(M); MAPCOUNT(M); MAPDESTROY(M)
            70 H = HANDLE_CREATE(HANDLE_INTEGER_INTEGER) : PRINT HANDLE_SET_II(H, 1, 10); HANDLE_GET_II(H, 1); HANDLE_SET_SS(H, "k", "v"); HANDLE_GET_SS$(H, "k"); HANDLE_COUNT(H)
            80 PRINT HANDLE_DESTROY(H); HANDLE_COUNT(H); HANDLE_GET_II(H, 1); LISTGET(99, 0); MAPGETSS$(H, "k"); "|"
            """);
        // In these lines, operations on a destroyed or unknown handle, an out-of-range index or an
        // absent key return 0 or an empty string instead of failing. Setting key a twice still
        // leaves four keys, with the last value y. A map created as HANDLE_STRING_STRING still
        // accepts integer keys and values.
        Assert.Equal("""
            123112200
            1010
            3170010
            4y42s6410
            1102101
            1101v2
            1000|

            """, output);
    }

    [Fact]
    public async Task StatisticsAgreeWithSciPy()
    {
        // STAT_REGRESSION_SLOPE, STAT_POLY_COEFFICIENT, STAT_CURVE_PARAMETER and
        // STAT_T_TEST_P_VALUE read the most recent fit or test, so each must follow its fitting
        // call. Each PRINT ends its line, giving 21 numbers, one per line, matched in order. The
        // empty set EM gives a mean of 0 and a moving average with 0 items.
        var output = await CompileAndRunAsync("""
            10 X = STAT_DATA_CREATE() : Y = STAT_DATA_CREATE() : EM = STAT_DATA_CREATE()
            20 FOR I = 1 TO 10 : READ A, B : Z = STAT_DATA_ADD(X, A) + STAT_DATA_ADD(Y, B) : NEXT I
            30 PRINT STAT_MEAN(X) : PRINT STAT_MEDIAN(Y) : PRINT STAT_VARIANCE(Y, 1) : PRINT STAT_STD_DEV(Y, 0) : PRINT STAT_QUANTILE(X, 0.3) : PRINT STAT_KURTOSIS(X)
            40 PRINT STAT_LINEAR_REGRESSION(X, Y) : PRINT STAT_REGRESSION_SLOPE() : PRINT STAT_REGRESSION_R_SQUARED()
            50 PRINT STAT_POLY_FIT(X, Y, 2) : PRINT STAT_POLY_COEFFICIENT(2) : PRINT STAT_CURVE_FIT("LOGARITHMIC", X, Y, 2) : PRINT STAT_CURVE_PARAMETER(1)
            60 PRINT STAT_T_TEST(X, Y) : PRINT STAT_T_TEST_P_VALUE() : PRINT STAT_CDF(STAT_NORMAL, 0.5, 2) : PRINT STAT_PPF(STAT_NORMAL, 0.975, 1)
            70 PRINT STAT_MEAN(EM) : PRINT STAT_DATA_COUNT(STAT_MOVING_AVERAGE(EM, 3))
            80 W = STAT_DATA_CREATE() : Z = STAT_DATA_ADD(W, 1) : PRINT STAT_T_TEST(W, X) : PRINT STAT_T_TEST_P_VALUE()
            90 DATA 1, 2.1, 2, 3.9, 3, 6.2, 4, 7.8, 5, 10.1, 6, 12.2, 7, 13.8, 8, 16.1, 9, 18.3, 10, 19.9
            """);
        // Reference values, compared with an absolute tolerance of 1e-9; the first, 5.5, is the
        // mean of 1 to 10.
        double[] scipy = [5.5, 11.15, 36.83155555555555, 5.7574647198224325, 3.7, -1.2242424242424244,
            1, 2.0036363636363634, 0.999146537718535, 1, 3.7878787878794167e-04, 1, 7.868842781475771,
            -2.583088234056431, 0.01875385482060658, 0.5987063256829237, 1.959963984540054, 0, 0, -1.4171324789199904, 0.19011811321303274];
        // RemoveEmptyEntries drops the empty piece after the final newline, and the invariant
        // culture keeps the decimal point fixed.
        var values = output.Split('\n', StringSplitOptions.RemoveEmptyEntries).Select(line => double.Parse(line, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
        Assert.Equal(scipy.Length, values.Length);
        for (var i = 0; i < scipy.Length; i++) Assert.True(Math.Abs(scipy[i] - values[i]) < 1e-9, $"value {i}: {values[i]} against {scipy[i]}");
    }

    [Fact]
    public async Task DiskSearchZipAndDeflateWorkOnRealFiles()
    {
        // The folder holds two .txt files, one of them hidden, a 10-byte file and a subfolder, so
        // searches with and without DISK_ATTRIBUTE_HIDDEN give different results.
        var folder = Directory.CreateTempSubdirectory("braralor-files-").FullName;
        File.WriteAllText(Path.Combine(folder, "a.txt"), "hello");
        File.WriteAllText(Path.Combine(folder, ".hidden.txt"), "x");
        File.WriteAllText(Path.Combine(folder, "b.dat"), "1234567890");
        Directory.CreateDirectory(Path.Combine(folder, "sub"));
        var output = await CompileAndRunAsync($"""
            10 H = DISKFINDFIRST("{folder}", "*.txt", DISK_ATTRIBUTE_FILE) : PRINT DISKFINDNAME$(H); DISKFINDSIZE(H); DISKFINDATTRIBUTES(H); DISKFINDNEXT(H); DISKFINDCLOSE(H)
            20 H = DISKFINDFIRST("{folder}", "*", DISK_ATTRIBUTE_DIRECTORY) : PRINT DISKFINDNAME$(H); DISKFINDATTRIBUTES(H); DISKFINDNEXT(H)
            30 H = DISKFINDFIRST("{folder}", "*.txt", DISK_ATTRIBUTE_FILE + DISK_ATTRIBUTE_HIDDEN) : N = 0 : WHILE H > 0 : N = N + 1 : IF DISKFINDNEXT(H) = 0 THEN H = 0
            40 WEND : PRINT N; DISKFINDFIRST("{folder}", "*.none", 0)
            50 PRINT ZIPCREATE("{folder}/t.zip"); ZIPADDFILE("{folder}/b.dat", "b.dat"); ZIPADDTEXT("d/n.txt", "note"); ZIPCLOSE(); ZIPCLOSE()
            60 PRINT DEFLATECOMPRESSFILE("{folder}/b.dat", "{folder}/b.z"); DEFLATEDECOMPRESSFILE("{folder}/b.z", "{folder}/b.out"); DEFLATEDECOMPRESSFILE("{folder}/a.txt", "{folder}/a.out")
            70 PRINT SYSINFOOS$; " "; SYSINFOHOSTNAME$; SYSINFODISKCOUNT > 0; SYSINFODISKTOTALBYTES(0) > 0; SYSINFONETWORKCOUNT > 0; SYSINFOTOTALMEMORY > 0
            """);
        Assert.Equal($"a.txt5801\nsub10\n20\n11110\n110\nLinux {Environment.MachineName}-1-1-1-1\n", output);
        using (var zip = System.IO.Compression.ZipFile.OpenRead(Path.Combine(folder, "t.zip")))
            Assert.Equal(["b.dat:1234567890", "d/n.txt:note"], zip.Entries.Select(entry => entry.FullName + ":" + new StreamReader(entry.Open()).ReadToEnd()));
        // Offset 6 of the first local file header is its general-purpose flag field, and bit 11
        // there marks entry names as UTF-8.
        Assert.Equal(0x0800, BitConverter.ToUInt16(File.ReadAllBytes(Path.Combine(folder, "t.zip")), 6));
        Assert.Equal("1234567890", File.ReadAllText(Path.Combine(folder, "b.out")));
        // The compressed file carries a zlib wrapper, so it is read back with ZLibStream.
        using var zlib = new System.IO.Compression.ZLibStream(File.OpenRead(Path.Combine(folder, "b.z")), System.IO.Compression.CompressionMode.Decompress);
        Assert.Equal("1234567890", new StreamReader(zlib).ReadToEnd());
    }

    [Fact]
    public async Task XmlIsCheckedTransformedAndQueried()
    {
        // Running in this folder lets the BASIC code name files relatively. invalid.xml is well
        // formed but breaks the schema's integer and decimal types.
        var folder = Directory.CreateTempSubdirectory("braralor-xml-").FullName;
        File.WriteAllText(Path.Combine(folder, "good.xml"), "<books><book id=\"1\"><title>C</title><price>10</price></book><book id=\"2\"><title>BASIC</title><price>7.5</price></book></books>");
        File.WriteAllText(Path.Combine(folder, "invalid.xml"), "<books><book id=\"x\"><title>C</title><price>cheap</price></book></books>");
        File.WriteAllText(Path.Combine(folder, "bad.xml"), "<books><book>");
        File.WriteAllText(Path.Combine(folder, "schema.xsd"), """
            <xs:schema xmlns:xs="http://www.w3.org/2001/XMLSchema"><xs:element name="books"><xs:complexType><xs:sequence>
            <xs:element name="book" maxOccurs="unbounded"><xs:complexType><xs:sequence><xs:element name="title" type="xs:string"/>
            <xs:element name="price" type="xs:decimal"/></xs:sequence><xs:attribute name="id" type="xs:integer"/></xs:complexType></xs:element>
            </xs:sequence></xs:complexType></xs:element></xs:schema>
            """);
        File.WriteAllText(Path.Combine(folder, "style.xsl"), """
            <xsl:stylesheet version="1.0" xmlns:xsl="http://www.w3.org/1999/XSL/Transform"><xsl:output method="text"/>
            <xsl:template match="/"><xsl:for-each select="books/book"><xsl:value-of select="title"/>=<xsl:value-of select="price"/>;</xsl:for-each></xsl:template></xsl:stylesheet>
            """);
        var output = await CompileAndRunAsync("""
            10 PRINT XMLVALID("good.xml"); XMLVALID("bad.xml"); XMLXSDVALID("good.xml", "schema.xsd"); XMLXSDVALID("invalid.xml", "schema.xsd")
            20 PRINT XMLXSLT("good.xml", "style.xsl", "out.txt"); XMLXSLT("bad.xml", "style.xsl", "bad.txt")
            30 PRINT XMLXPATH$("good.xml", "/books/book[2]/title"); XMLXPATH$("good.xml", "count(//book)"); XMLXPATH$("good.xml", "//book[1]/@id"); "["; XMLXPATH$("good.xml", "//none"); "]"
            """, workingDirectory: folder);
        // 1010 means good.xml passes both checks, while bad.xml fails the well-formedness check
        // and invalid.xml fails the schema. The XSLT of the malformed file returns 0. XPath
        // returns text, a count and an attribute value, and an empty string when nothing matches.
        Assert.Equal("1010\n10\nBASIC21[]\n", output);
        Assert.Equal("C=10;BASIC=7.5;", File.ReadAllText(Path.Combine(folder, "out.txt")));
    }

    /// <summary>
    /// Binding port 0 lets the OS choose a free loopback port, which is released again when the
    /// socket is disposed so the test programs can use it.
    /// </summary>
    private static int FreePort(System.Net.Sockets.SocketType type)
    {
        using var socket = new System.Net.Sockets.Socket(System.Net.Sockets.AddressFamily.InterNetwork, type, System.Net.Sockets.ProtocolType.Unspecified);
        socket.Bind(new System.Net.IPEndPoint(System.Net.IPAddress.Loopback, 0));
        return ((System.Net.IPEndPoint)socket.LocalEndPoint!).Port;
    }

    [Fact]
    public async Task CompiledProgramsTalkOverLoopback()
    {
        // Nothing ever listens on the third port, so connecting to it must fail.
        var (port, udp, closed) = (FreePort(System.Net.Sockets.SocketType.Stream), FreePort(System.Net.Sockets.SocketType.Dgram), FreePort(System.Net.Sockets.SocketType.Stream));
        // The server is started but not awaited, so it runs alongside the client. NETEVENTPOLL
        // returns the line bound to the event, which GOSUB then enters. The loop stops once the
        // disconnect handler sets DONE, or after 100 polls.
        var server = CompileAndRunAsync($"""
            10 H = NETLISTEN({port}) : X = NETTIMEOUT(H, 100) + NETEVENTWATCH(H) + NETEVENTBIND(NETWORK_EVENT_DATA, 200) + NETEVENTBIND(NETWORK_EVENT_DISCONNECTED, 300)
            20 X = NETEVENTBIND(NETWORK_EVENT_CONNECTED, 100) : WHILE DONE = 0 AND N < 100 : N = N + 1 : GOSUB NETEVENTPOLL(H) : WEND : END
            100 PRINT "CONNECTED"; NETEVENTCURRENTCODE() : RETURN
            200 PRINT "DATA "; NETEVENTTEXT$ : X = NETWRITE(NETEVENTCLIENT, "ECHO " + NETEVENTTEXT$) : RETURN
            300 PRINT "DISCONNECTED" : X = NETCLOSE(NETEVENTCLIENT) : DONE = 1 : RETURN
            """);
        // The client retries NETOPEN up to 100 times with PAUSE 20 between tries, because the
        // server may not be listening yet.
        var client = await CompileAndRunAsync($"""
            10 WHILE C = 0 AND T < 100 : C = NETOPEN("localhost", {port}, NETWORK_TCP) : T = T + 1 : PAUSE 20 : WEND
            20 X = NETTIMEOUT(C, 5000) : PRINT NETWRITE(C, "HELLO"); NETERROR(); " "; NETREAD$(C, 100) : X = NETCLOSE(C)
            30 U = NETOPEN("", {udp}, NETWORK_UDP) : V = NETOPEN("localhost", {udp}, NETWORK_UDP) : X = NETTIMEOUT(U, 5000)
            40 PRINT NETWRITE(V, "DATAGRAM"); " "; NETREAD$(U, 100) : PRINT NETOPEN("localhost", {closed}, NETWORK_TCP); NETERROR() <> 0
            """);
        // NETWRITE returns the number of bytes sent, 5 for HELLO and 8 for DATAGRAM, with NETERROR
        // 0. The failed connect returns 0, and NETERROR() <> 0 prints -1.
        Assert.Equal("50 ECHO HELLO\n8 DATAGRAM\n0-1\n", client);
        // The 30-second limit bounds the wait if the server never sees the disconnect.
        Assert.Equal("CONNECTED1\nDATA HELLO\nDISCONNECTED\n", await server.WaitAsync(TimeSpan.FromSeconds(30)));
    }

    [Fact]
    public async Task SerialExchangeOverPseudoTerminals()
    {
        var folder = Directory.CreateTempSubdirectory("braralor-serial-").FullName;
        // socat joins two raw pseudo-terminals and links them at a and b in the folder, giving a
        // serial pair without hardware; it is killed in the finally block.
        using var socat = Process.Start("socat", [$"pty,raw,echo=0,link={folder}/a", $"pty,raw,echo=0,link={folder}/b"]);
        try
        {
            // Waits up to 100 times 50 ms for both links to appear.
            for (var i = 0; i < 100 && !(File.Exists($"{folder}/a") && File.Exists($"{folder}/b")); i++) await Task.Delay(50);
            var output = await CompileAndRunAsync($"""
                10 A = SERIALOPEN("{folder}/a", SERIAL_DEFAULT_BAUD) : B = SERIALOPEN("{folder}/b", 9600) : PRINT A; B; SERIALERROR()
                20 PRINT SERIALWRITE(A, "PING"); " "; SERIALREAD$(B, 100, 2000)
                30 X = SERIALTIMEOUT(A, 2000) : PRINT SERIALWRITE(B, "PONG"); " "; SERIALREAD$(A, 100, 0); "|"; SERIALREAD$(A, 10, 50); "|"
                40 PRINT SERIALCLOSE(A); SERIALCLOSE(B); SERIALCLOSE(B); SERIALOPEN("{folder}/none", 9600); SERIALERROR() <> 0
                """);
            // SERIALOPEN returns handles 1 and 2, with SERIALERROR 0, and each write returns 4.
            // After SERIALTIMEOUT(A, 2000), the read with timeout 0 still receives PONG, and the
            // 50 ms read with nothing pending returns empty. The two closes return 1, while the
            // repeated close and the missing device return 0, and the error check prints -1.
            Assert.Equal("120\n4 PING\n4 PONG||\n1100-1\n", output);
        }
        finally { socat.Kill(); }
    }

    [Fact]
    public async Task FailedCompileReportsClangsError()
    {
        var program = new Parser().Parse("10 PRINT 1\n");
        var folder = Directory.CreateTempSubdirectory("braralor-").FullName;
        // The output path is an existing directory, so compilation fails and the error text names
        // that path.
        var failed = await new ClangAotCompilationService().CompileAsync(program, folder);
        Assert.False(failed.Succeeded);
        Assert.Contains(folder, failed.StandardError);
        // A compiler path that does not exist gives a failed result whose error text names the
        // path, not an exception.
        var missing = await new ClangAotCompilationService("/nonexistent/clang").CompileAsync(program, Path.Combine(folder, "program"));
        Assert.False(missing.Succeeded);
        Assert.Contains("/nonexistent/clang", missing.StandardError);
    }
}
