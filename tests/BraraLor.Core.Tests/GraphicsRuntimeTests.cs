/*
 * Tests for the compiled graphics runtime. The first renders charts and a BMP to PNG files and
 * checks pixels by decoding the PNGs in the test itself. The second drives a real window under
 * Xvfb with xdotool and checks the events the program reports. Both compile through
 * ClangAotCompilationService, the first by way of CompiledProgramTests.CompileAndRunAsync.
 */
using System.Diagnostics;
using System.IO.Compression;
using BraraLor.Core.CodeGen;
using BraraLor.Core.Parsing;

namespace BraraLor.Core.Tests;

public sealed class GraphicsRuntimeTests
{
    // The RGB pixels of a PNG that the runtime wrote (8-bit RGB, filter 0 on every row).
    private static (int Width, int Height, byte[] Rgb) ReadPng(string path)
    {
        // Width and height are read at offsets 16 and 20, inside the IHDR chunk that follows the
        // 8-byte signature.
        var bytes = File.ReadAllBytes(path);
        // Reads a big-endian 32-bit integer, the byte order PNG uses.
        int Int(int at) => (bytes[at] << 24) | (bytes[at + 1] << 16) | (bytes[at + 2] << 8) | bytes[at + 3];
        var (width, height, data) = (Int(16), Int(20), new MemoryStream());
        // Walks the chunks starting just past the signature. Each chunk spans its data length plus
        // 12 bytes for the length, type and CRC fields, and all IDAT data is joined before
        // inflating.
        for (var at = 8; at < bytes.Length; at += Int(at) + 12)
            if (System.Text.Encoding.ASCII.GetString(bytes, at + 4, 4) == "IDAT") data.Write(bytes, at + 8, Int(at));
        data.Position = 0;
        using var inflated = new MemoryStream();
        new ZLibStream(data, CompressionMode.Decompress).CopyTo(inflated);
        var rows = inflated.ToArray();
        // Each row is one filter byte plus three bytes per pixel, so the 8 by 6 image has 6 rows
        // of 25 bytes.
        Assert.Equal(height * (width * 3 + 1), rows.Length);
        // Drops the filter byte at the start of each row; taking the remaining bytes as pixels
        // holds because every row uses filter 0.
        return (width, height, rows.Where((_, i) => i % (width * 3 + 1) != 0).ToArray());
    }

    private static int Pixel((int Width, int Height, byte[] Rgb) png, int x, int y)
    {
        // Rows are packed without padding, so pixel (x, y) starts at (y * Width + x) * 3 and is
        // returned as 0xRRGGBB.
        var at = (y * png.Width + x) * 3;
        return (png.Rgb[at] << 16) | (png.Rgb[at + 1] << 8) | png.Rgb[at + 2];
    }

    [Fact]
    public async Task ChartAndBmpAreSavedAsPng()
    {
        var folder = Directory.CreateTempSubdirectory("braralor-png-").FullName;
        // A 3x2 24-bit BMP, rows bottom-up and padded to four bytes: top row red, blue, green; bottom row white.
        byte[] pixels = [255, 255, 255, 255, 255, 255, 255, 255, 255, 0, 0, 0, 0, 0, 255, 255, 0, 0, 0, 255, 0, 0, 0, 0];
        var header = new byte[54];
        "BM"u8.CopyTo(header);
        // The fields follow the BMP layout: file size at 2, pixel data offset 54, info header size
        // 40, width 3, height 2, one plane and 24 bits per pixel.
        BitConverter.GetBytes(54 + pixels.Length).CopyTo(header, 2);
        foreach (var (at, value) in new[] { (10, 54), (14, 40), (18, 3), (22, 2), (26, 1), (28, 24) }) BitConverter.GetBytes(value).CopyTo(header, at);
        File.WriteAllBytes(Path.Combine(folder, "in.bmp"), [.. header, .. pixels]);
        var output = await CompiledProgramTests.CompileAndRunAsync("""
            10 PRINT SCREENMODE(320, 200); CHARTXRANGE(0, 10, 5); CHARTYRANGE(0, 100, 4); CHARTTYPE("line"); CHARTLEGEND(1)
            20 A = CHARTSERIES("SQUARES", &HFF0000) : B = CHARTSERIES("LINEAR", &H0000FF)
            30 FOR I = 0 TO 10 : X = CHARTVALUE(A, I, I * I) + CHARTVALUE(B, I, I * 10) : NEXT I
            40 PRINT CHARTSAVEPNG("chart.png"); CHARTTYPE("bar"); CHARTSAVEPNG("bar.png")
            50 PRINT SCREENMODE(8, 6); IMAGE_DRAW_BMP("in.bmp", 2, 3); IMAGE_SAVE_PNG("image.png"); IMAGE_DRAW_BMP("none.bmp", 0, 0)
            """, workingDirectory: folder);
        // Every chart and image call returns 1 except drawing the missing none.bmp, which returns
        // 0.
        Assert.Equal("11111\n111\n1110\n", output);

        var chart = ReadPng(Path.Combine(folder, "chart.png"));
        Assert.Equal((320, 200), (chart.Width, chart.Height));
        var colours = Enumerable.Range(0, 320 * 200).Select(i => Pixel(chart, i % 320, i / 320)).ToHashSet();
        Assert.Superset(new HashSet<int> { 0xFFFFFF, 0x000000, 0xFF0000, 0x0000FF }, colours);
        Assert.Equal(0x000000, Pixel(chart, 60, 100));
        // The point at 60 + 24 * 5 across and 160 - 14 * 5 down is where the test expects the blue
        // LINEAR series at X = 5, where its value is 50.
        Assert.Equal(0x0000FF, Pixel(chart, 60 + 24 * 5, 160 - 14 * 5));
        var bar = ReadPng(Path.Combine(folder, "bar.png"));
        // Two columns near the right edge of the bar chart must hold the red bar and the blue bar.
        Assert.Equal((0xFF0000, 0x0000FF), (Pixel(bar, 296, 150), Pixel(bar, 303, 150)));

        var image = ReadPng(Path.Combine(folder, "image.png"));
        Assert.Equal((8, 6), (image.Width, image.Height));
        // The BMP is drawn with its top-left corner at (2, 3). The red, blue, green row lands on y
        // = 3 and the white row below it on y = 4, while (1, 3), outside the image, stays black.
        Assert.Equal([0xFF0000, 0x0000FF, 0x00FF00, 0xFFFFFF, 0x000000],
            new[] { Pixel(image, 2, 3), Pixel(image, 3, 3), Pixel(image, 4, 3), Pixel(image, 2, 4), Pixel(image, 1, 3) });
    }

    [Fact]
    public async Task EventsReportKeysTextAndClicksUnderXvfb()
    {
        // A random display number lowers the chance of clashing with another X server, and the
        // loop waits for that display's socket file.
        var display = $":{Random.Shared.Next(100, 900)}";
        using var xvfb = Process.Start("Xvfb", [display, "-screen", "0", "800x600x24", "-nolisten", "tcp"]);
        try
        {
            for (var i = 0; i < 100 && !File.Exists($"/tmp/.X11-unix/X{display[1..]}"); i++) await Task.Delay(50);
            var folder = Directory.CreateTempSubdirectory("braralor-events-").FullName;
            var result = await new ClangAotCompilationService().CompileAsync(new Parser().Parse("""
                10 X = GRAPHICSINIT() + EVENTINIT() + KEYBOARDSTARTTEXTINPUT() + EVENTBIND(EVENT_KEY_PRESSED, 100) + EVENTBIND(EVENT_TEXT_INPUT, 200)
                20 X = EVENTBIND(EVENT_MOUSE_BUTTON_PRESSED, 300) : WHILE EVENTQUITREQUESTED() = 0 AND Q = 0 : GOSUB EVENTWAIT() : WEND : PRINT "BYE"; EVENTSHUTDOWN() : END
                100 IF EVENTCURRENTKEY() = KEYBOARD_KEY_ESCAPE THEN Q = 1
                110 PRINT "KEY"; EVENTCURRENTKEY() : RETURN
                200 PRINT "TEXT "; EVENTTEXT$ : RETURN
                300 PRINT "CLICK"; EVENTCURRENTMOUSEX(); EVENTCURRENTMOUSEY(); EVENTCURRENTMOUSEBUTTONS() = MOUSE_BUTTON_LEFT : RETURN
                """), Path.Combine(folder, "events"));
            Assert.True(result.Succeeded, result.StandardError);
            // SDL drops a click read within 10 ms of focus-in unless click-through is set; a slow start queues them together.
            var start = new ProcessStartInfo(result.ExecutablePath) { RedirectStandardOutput = true, Environment = { ["DISPLAY"] = display, ["SDL_MOUSE_FOCUS_CLICKTHROUGH"] = "1" } };
            using var program = Process.Start(start)!;
            // Reading output starts at once, so the program never blocks on a full pipe while
            // xdotool drives it.
            var output = program.StandardOutput.ReadToEndAsync();
            async Task XdotoolAsync(params string[] arguments)
            {
                using var xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { Environment = { ["DISPLAY"] = display }, RedirectStandardOutput = true })!;
                await xdotool.WaitForExitAsync();
            }
            // timeout caps the window search at 10 seconds, and the first id printed is taken as
            // the program's window.
            var search = new ProcessStartInfo("timeout", ["10", "xdotool", "search", "--sync", "--name", "BraraLor Program"]) { Environment = { ["DISPLAY"] = display }, RedirectStandardOutput = true };
            using var searching = Process.Start(search)!;
            var window = (await searching.StandardOutput.ReadToEndAsync()).Split('\n')[0];
            await XdotoolAsync("windowfocus", "--sync", window);
            await XdotoolAsync("type", "--window", window, "z");
            await XdotoolAsync("mousemove", "--window", window, "100", "120", "click", "1");
            await XdotoolAsync("key", "--window", window, "Escape");
            Assert.True(program.WaitForExit(20_000));
            // The expected order is the key press, then its text event, then the click at (100,
            // 120) with the left-button comparison printing -1. The Escape key follows, then BYE
            // with EVENTSHUTDOWN's result.
            Assert.Equal("KEY122\nTEXT z\nCLICK100120-1\nKEY27\nBYE1\n", await output);
        }
        finally { xvfb.Kill(); }
    }
}
