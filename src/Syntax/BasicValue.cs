using System.Globalization;

namespace BraraLor.Core.Syntax;

/// <summary>A BASIC value: a number or a string. The default value is the number 0.</summary>
public readonly struct BasicValue
{
    private readonly double _number;
    private readonly string? _text;

    private BasicValue(double number, string? text)
    {
        _number = number;
        _text = text;
    }

    /// <summary>
    /// A non-null _text is what marks a string, so the default struct is the number 0.
    /// </summary>
    public bool IsString => _text is not null;

    /// <summary>
    /// Strings are true when non-empty and numbers when non-zero.
    /// </summary>
    public bool IsTrue => IsString ? _text!.Length > 0 : _number != 0;

    public static BasicValue FromNumber(double value) => new(value, null);

    /// <summary>
    /// Null becomes an empty string, so the value still counts as a string.
    /// </summary>
    public static BasicValue FromString(string value) => new(0, value ?? string.Empty);

    /// <summary>
    /// Invariant culture makes "2.5" parse the same in every locale; unparsable text reads as 0.
    /// </summary>
    public double AsNumber() => _text is null ? _number
        : double.TryParse(_text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0;

    /// <summary>Numbers read as C's %.15g prints them, so the interpreter and compiled programs agree.</summary>
    public string AsString() => _text ?? _number switch
    {
        double.NaN => "nan",
        double.PositiveInfinity => "inf",
        double.NegativeInfinity => "-inf",
        _ => _number.ToString("G15", CultureInfo.InvariantCulture).Replace('E', 'e')
    };

    public override string ToString() => AsString();
}
