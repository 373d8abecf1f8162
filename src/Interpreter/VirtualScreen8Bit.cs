/*
 * Keeps a 640x480 indexed-colour screen in memory, with a 256-entry ARGB palette, and draws
 * BASIC-style graphics onto it. Drawing calls write palette indices into one byte array, and
 * Pixels and Palette expose both buffers read-only so a renderer can map each index through the
 * palette. A shared last point lets Draw continue from where the previous drawing ended. Pset
 * updates it, and so do Line, outline circles and text through Pset, while Box and Cls set it
 * directly. Text is drawn in 8x8 cells from a small built-in uppercase font.
 */
using System.Collections.Frozen;

namespace BraraLor.Core.Interpreter;

public sealed class VirtualScreen8Bit
{
    public const int Width = 640;
    public const int Height = 480;

    /// <summary>
    /// These are the intensity levels for each axis of the colour cube: level 0 is off and level 5
    /// is full.
    /// </summary>
    private static readonly byte[] LevelRgb = [0, 95, 135, 175, 215, 255];
    private static readonly IReadOnlyDictionary<char, byte[]> Glyphs = CreateGlyphs();

    /// <summary>
    /// Holds one palette index per pixel in row-major order: pixel (x, y) sits at y * 640 + x, so
    /// (3, 2) is element 1283.
    /// </summary>
    private readonly byte[] _pixels = new byte[Width * Height];
    private readonly uint[] _palette = new uint[256];
    /// <summary>
    /// The last point can lie off screen, because Pset records it before clipping.
    /// </summary>
    private int _lastX;
    private int _lastY;

    public VirtualScreen8Bit()
    {
        ResetPalette();
    }

    public ReadOnlyMemory<byte> Pixels => _pixels;

    public ReadOnlyMemory<uint> Palette => _palette;

    public int LastX => _lastX;

    public int LastY => _lastY;

    public static byte[] GetGlyphRows(char character)
    {
        var upper = char.ToUpperInvariant(character);
        // Lowercase letters share the uppercase shapes, and unknown characters fall back to '?';
        // the rows are copied so callers cannot change the shared font.
        return (Glyphs.TryGetValue(upper, out var rows) ? rows : Glyphs['?']).ToArray();
    }

    public void Cls(byte color = 0)
    {
        // Fills with a palette index, not an RGB value; the default 0 is black after ResetPalette.
        Array.Fill(_pixels, color);
        _lastX = 0;
        _lastY = 0;
    }

    public void ResetPalette()
    {
        // Colors 0..15 form a fixed 16-color base palette. Colors 16..231 form a
        // deterministic 6x6x6 color cube; 232..255 are its grayscale ramp.
        uint[] vgaBase = [
            0xFF000000u,
            0xFF0000AAu,
            0xFFAA0000u,
            0xFFAA00AAu,
            0xFF00AA00u,
            0xFF00AAAAu,
            0xFFAAAA00u,
            0xFFAAAAAAu,
            0xFF000000u,
            0xFF0000FFu,
            0xFFFF0000u,
            0xFFFF00FFu,
            0xFF00FF00u,
            0xFF00FFFFu,
            0xFFFFFF00u,
            0xFFFFFFFFu
        ];
        vgaBase.CopyTo(_palette.AsSpan());
        // The cube entry for levels (r, g, b) lands at 16 + 36r + 6g + b, so (5, 5, 5) is index
        // 231, pure white, and the loop leaves index at 232.
        var index = 16;
        for (var red = 0; red < 6; red++)
        {
            for (var green = 0; green < 6; green++)
            {
                for (var blue = 0; blue < 6; blue++)
                {
                    _palette[index++] = Argb(LevelRgb[red], LevelRgb[green], LevelRgb[blue]);
                }
            }
        }
        for (var gray = 0; gray < 24; gray++)
        {
            // The greys step by ten from 8, so index 232 is 8,8,8 and index 255 is 238,238,238.
            var value = (byte)(8 + gray * 10);
            _palette[232 + gray] = Argb(value, value, value);
        }
    }

    public void SetPalette(int index, int red, int green, int blue)
    {
        ValidateColorIndex(index);
        // Components are clamped rather than rejected, so (300, -4, 128) stores 255, 0, 128; only
        // a bad index throws.
        _palette[index] = Argb(ClampByte(red), ClampByte(green), ClampByte(blue));
    }

    public void Pset(int x, int y, byte color)
    {
        _lastX = x;
        _lastY = y;
        // The uint cast turns negative values into huge ones, so a single comparison clips both
        // edges.
        if ((uint)x >= Width || (uint)y >= Height)
        {
            return;
        }
        _pixels[(y * Width) + x] = color;
    }

    public byte Point(int x, int y)
    {
        return (uint)x < Width && (uint)y < Height
            ? _pixels[(y * Width) + x]
            : (byte)0;
    }

    public void Line(int x1, int y1, int x2, int y2, byte color)
    {
        var dx = Math.Abs(x2 - x1);
        var stepX = x1 < x2 ? 1 : -1;
        var dy = -Math.Abs(y2 - y1);
        var stepY = y1 < y2 ? 1 : -1;
        // This is Bresenham's error term with dy kept negative. From (0,0) to (3,1), dx is 3, dy
        // is -1 and error starts at 2; the steps plot (0,0), (1,0), (2,1) and (3,1), and y moves
        // only when the doubled error is at most dx.
        var error = dx + dy;
        while (true)
        {
            // Every point goes through Pset, so off-screen parts are clipped and the last point
            // ends on (x2, y2).
            Pset(x1, y1, color);
            if (x1 == x2 && y1 == y2) break;
            var doubled = error * 2;
            if (doubled >= dy) { error += dy; x1 += stepX; }
            if (doubled <= dx) { error += dx; y1 += stepY; }
        }
    }

    public void Draw(int dx, int dy, byte color)
    {
        // Moves relative to the last point; because Line ends with a Pset on its end point,
        // consecutive Draw calls chain into a polyline.
        Line(_lastX, _lastY, _lastX + dx, _lastY + dy, color);
    }

    public void Box(int x1, int y1, int x2, int y2, byte color, bool fill = false)
    {
        // The corners are normalized so either order works: Box(10, 5, 2, 8) covers x 2..10 and y
        // 5..8.
        var left = Math.Min(x1, x2);
        var right = Math.Max(x1, x2);
        var top = Math.Min(y1, y2);
        var bottom = Math.Max(y1, y2);
        if (fill)
        {
            var clippedLeft = Math.Max(0, left);
            var clippedRight = Math.Min(Width - 1, right);
            var clippedTop = Math.Max(0, top);
            var clippedBottom = Math.Min(Height - 1, bottom);
            // A box lying wholly off screen gives an empty clipped range and draws nothing.
            if (clippedRight >= clippedLeft && clippedBottom >= clippedTop)
            {
                for (var y = clippedTop; y <= clippedBottom; y++)
                {
                    Array.Fill(_pixels, color, (y * Width) + clippedLeft, clippedRight - clippedLeft + 1);
                }
            }
        }
        else
        {
            Line(left, top, right, top, color);
            Line(right, top, right, bottom, color);
            Line(right, bottom, left, bottom, color);
            Line(left, bottom, left, top, color);
        }
        // The last point becomes the second corner as passed, not the normalized one, and this
        // overrides whatever the outline Lines left.
        _lastX = x2;
        _lastY = y2;
    }

    public void Circle(int centerX, int centerY, int radius, byte color, bool fill = false)
    {
        if (radius < 0) throw new ArgumentOutOfRangeException(nameof(radius));
        if (fill)
        {
            var top = Math.Max(0, centerY - radius);
            var bottom = Math.Min(Height - 1, centerY + radius);
            for (var row = top; row <= bottom; row++)
            {
                var dy = row - centerY;
                // Gives the row's half-width from the circle equation, in double so that radius
                // squared cannot overflow int; radius 5 and dy 3 give sqrt(16) = 4, which fills
                // columns centerX-4 through centerX+4.
                var span = (int)Math.Floor(Math.Sqrt(((double)radius * radius) - ((double)dy * dy)));
                var left = Math.Max(0, centerX - span);
                var right = Math.Min(Width - 1, centerX + span);
                if (right >= left)
                {
                    Array.Fill(_pixels, color, (row * Width) + left, right - left + 1);
                }
            }
            // The filled form returns without touching the last point.
            return;
        }

        var x = radius;
        var y = 0;
        // Midpoint circle: one octant is walked from (radius, 0) until y passes x, and each step
        // is mirrored into all eight octants; radius 0 plots only the centre.
        var error = 1 - radius;
        while (x >= y)
        {
            Pset(centerX + x, centerY + y, color);
            Pset(centerX + y, centerY + x, color);
            Pset(centerX - y, centerY + x, color);
            Pset(centerX - x, centerY + y, color);
            Pset(centerX - x, centerY - y, color);
            Pset(centerX - y, centerY - x, color);
            Pset(centerX + y, centerY - x, color);
            Pset(centerX + x, centerY - y, color);
            y++;
            if (error < 0)
            {
                error += 2 * y + 1;
            }
            else
            {
                x--;
                error += 2 * (y - x) + 1;
            }
        }
    }

    public void DrawChar8x8(int column, int row, char character, byte foreground, byte background)
    {
        // The grid is 80 by 60 cells of 8x8 pixels, which exactly covers the 640x480 screen; cells
        // outside it are skipped.
        if ((uint)column >= 80 || (uint)row >= 60) return;
        var upper = char.ToUpperInvariant(character);
        var rows = Glyphs.TryGetValue(upper, out var glyph) ? glyph : Glyphs['?'];
        var x = column * 8;
        var y = row * 8;
        for (var dy = 0; dy < 8; dy++)
        {
            for (var dx = 0; dx < 8; dx++)
                Pset(x + dx, y + dy, (rows[dy] & (1 << (7 - dx))) != 0 ? foreground : background);
        }
    }

    private static uint Argb(byte red, byte green, byte blue)
    {
        // Alpha is always opaque; Argb(95, 135, 175) gives 0xFF5F87AF.
        return 0xFF000000u | ((uint)red << 16) | ((uint)green << 8) | blue;
    }

    private static byte ClampByte(int value)
    {
        return (byte)Math.Clamp(value, 0, 255);
    }

    private static void ValidateColorIndex(int index)
    {
        // The uint cast makes a negative index fail the same check as one above 255.
        if ((uint)index > 255) throw new ArgumentOutOfRangeException(nameof(index));
    }

    private static IReadOnlyDictionary<char, byte[]> CreateGlyphs()
    {
        // Each entry is a key, a colon, and then eight comma-separated binary rows with the top
        // row first.
        var rows = new[]
        {
            "A:01110,10001,10001,11111,10001,10001,10001,00000",
            "B:11110,10001,10001,11110,10001,10001,11110,00000",
            "C:01111,10000,10000,10000,10000,10000,01111,00000",
            "D:11110,10001,10001,10001,10001,10001,11110,00000",
            "E:11111,10000,10000,11110,10000,10000,11111,00000",
            "F:11111,10000,10000,11110,10000,10000,10000,00000",
            "G:01111,10000,10000,10111,10001,10001,01111,00000",
            "H:10001,10001,10001,11111,10001,10001,10001,00000",
            "I:11111,00100,00100,00100,00100,00100,11111,00000",
            "J:00111,00010,00010,00010,10010,10010,01100,00000",
            "K:10001,10010,10100,11000,10100,10010,10001,00000",
            "L:10000,10000,10000,10000,10000,10000,11111,00000",
            "M:10001,11011,10101,10101,10001,10001,10001,00000",
            "N:10001,11001,10101,10011,10001,10001,10001,00000",
            "O:01110,10001,10001,10001,10001,10001,01110,00000",
            "P:11110,10001,10001,11110,10000,10000,10000,00000",
            "Q:01110,10001,10001,10001,10101,10010,01101,00000",
            "R:11110,10001,10001,11110,10100,10010,10001,00000",
            "S:01111,10000,10000,01110,00001,00001,11110,00000",
            "T:11111,00100,00100,00100,00100,00100,00100,00000",
            "U:10001,10001,10001,10001,10001,10001,01110,00000",
            "V:10001,10001,10001,10001,10001,01010,00100,00000",
            "W:10001,10001,10001,10101,10101,10101,01010,00000",
            "X:10001,10001,01010,00100,01010,10001,10001,00000",
            "Y:10001,10001,01010,00100,00100,00100,00100,00000",
            "Z:11111,00001,00010,00100,01000,10000,11111,00000",
            "0:01110,10001,10011,10101,11001,10001,01110,00000",
            "1:00100,01100,00100,00100,00100,00100,01110,00000",
            "2:01110,10001,00001,00010,00100,01000,11111,00000",
            "3:11110,00001,00001,01110,00001,00001,11110,00000",
            "4:00010,00110,01010,10010,11111,00010,00010,00000",
            "5:11111,10000,10000,11110,00001,00001,11110,00000",
            "6:01110,10000,10000,11110,10001,10001,01110,00000",
            "7:11111,00001,00010,00100,01000,01000,01000,00000",
            "8:01110,10001,10001,01110,10001,10001,01110,00000",
            "9:01110,10001,10001,01111,00001,00001,01110,00000",
            "?:01110,10001,00001,00010,00100,00000,00100,00000",
            ".:00000,00000,00000,00000,00000,00110,00110,00000",
            ",:00000,00000,00000,00000,00110,00110,00100,01000",
            "!:00100,00100,00100,00100,00100,00000,00100,00000",
            "-:00000,00000,00000,11111,00000,00000,00000,00000",
            "+:00000,00100,00100,11111,00100,00100,00000,00000",
            "=:00000,00000,11111,00000,11111,00000,00000,00000",
            "COLON:00000,00110,00110,00000,00110,00110,00000,00000",
            "(:00010,00100,01000,01000,01000,00100,00010,00000",
            "):01000,00100,00010,00010,00010,00100,01000,00000",
            "/:00001,00010,00010,00100,01000,01000,10000,00000",
            " :00000,00000,00000,00000,00000,00000,00000,00000"
        };
        var result = new Dictionary<char, byte[]>();
        foreach (var definition in rows)
        {
            // Splits at the first colon only, so a ':' key would be read as the separator; that is
            // why it is spelled COLON.
            var parts = definition.Split(':', 2);
            // Base-2 parsing turns '10001' into 17.
            var bytes = parts[1].Split(',')
                .Select(row => Convert.ToByte(row, 2))
                .ToArray();
            // Add throws on a repeated key, so each character can be defined only once.
            result.Add(parts[0] == "COLON" ? ':' : parts[0][0], bytes);
        }
        return result;
    }
}
