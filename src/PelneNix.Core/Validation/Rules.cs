using System.Globalization;
using System.Text.RegularExpressions;

namespace PelneNix.Core.Validation;

/// <summary>
/// Format checks, kept free of any UI so they are easy to test and reuse.
///
/// Phone numbers are deliberately lenient. Australian numbers appear in lots of
/// shapes (+614..., 04xx xxx xxx, (07) 3xxx xxxx, 1300 numbers), and a strict
/// pattern would reject real ones. The goal is to catch typos, not be pedantic.
/// </summary>
public static partial class Rules
{
    /// <summary>
    /// Null becomes empty, so callers always get a string back.
    /// </summary>
    public static string Clean(this string? value) => (value ?? "").Trim();
    public static bool IsBlank(this string? value) => string.IsNullOrWhiteSpace(value);

    [GeneratedRegex(@"^[^@\s]+@[^@\s]+\.[^@\s.]{2,}$", RegexOptions.CultureInvariant)]
    private static partial Regex EmailPattern();

    public static bool IsValidEmail(string? value)
    {
        var text = Clean(value);
        // Anything over 254 characters is refused.
        if (text.Length == 0 || text.Length > 254) return false;
        if (!EmailPattern().IsMatch(text)) return false;
        // No consecutive dots ("a..b@c.com" passes the shape check above).
        return !text.Contains("..");
    }

    /// <summary>
    /// True for a plausible phone number. Letters are rejected.
    /// </summary>
    public static bool IsValidPhone(string? value)
    {
        var text = Clean(value);
        if (text.Length == 0) return false;

        // Digits and the usual separators only.
        if (text.Any(c => !(char.IsDigit(c) || c is ' ' or '(' or ')' or '+' or '-' or '.'))) return false;

        // A leading + (international form) and nothing else may contain one.
        if (text.IndexOf('+') > 0 || text.Count(c => c == '+') > 1) return false;

        // Separators are dropped here. Example: "+61 412 345 678" gives 61412345678, which is 11
        // digits and passes.
        var digits = new string(text.Where(char.IsDigit).ToArray());

        // Australian numbers, with or without the +61 / 0 prefix.
        if (text.StartsWith('+'))
        {
            // International: 61 followed by the national digits, which run 9 to 15 overall.
            return digits.StartsWith("61") ? digits.Length == 11 : digits.Length is >= 8 and <= 15;
        }

        // Without a '+': 10 digits must start with 0, 1300 or 1800. Example: "(07) 3123 4567" has
        // 10 digits starting with 0 and passes.
        return digits.Length switch
        {
            10 => digits[0] == '0' || digits.StartsWith("1300") || digits.StartsWith("1800"),
            8 => true,          // local landline
            6 => digits.StartsWith("13"), // 13/1300-style short numbers
            _ => false
        };
    }

    public static bool IsValidPostcode(string? value)
    {
        var text = Clean(value);
        // IsAsciiDigit rather than IsDigit, so digits from other scripts are refused.
        return text.Length == 4 && text.All(char.IsAsciiDigit);
    }

    /// <summary>
    /// Normalises an ABN to 11 digits, dropping the spaces people like to leave in.
    /// </summary>
    public static string NormaliseAbn(string? value) =>
        new(Clean(value).Where(c => !char.IsWhiteSpace(c)).ToArray());

    /// <summary>
    /// True for a structurally valid ABN: 11 digits whose check sum passes.
    /// One is subtracted from the leading digit, each digit is weighted, and the
    /// weighted sum must be divisible by 89.
    /// </summary>
    public static bool IsValidAbn(string? value)
    {
        // Spaces are removed before the length check, so "12 345 678 901" counts as 11 digits.
        var text = NormaliseAbn(value);
        if (text.Length != 11 || !text.All(char.IsAsciiDigit))
            return false;

        // One weight per digit position. The first weight applies after the leading digit has been
        // reduced by one.
        int[] weights = [10, 1, 3, 5, 7, 9, 11, 13, 15, 17, 19];

        int sum = 0;
        for (int i = 0; i < 11; i++)
        {
            int digit = text[i] - '0';
            // A leading 0 becomes -1. C# % keeps the sign, but a multiple of 89 still gives 0.
            if (i == 0) digit -= 1;
            sum += digit * weights[i];
        }

        return sum % 89 == 0;
    }

    /// <summary>Formats an ABN as 12 345 678 901.</summary>
    public static string FormatAbn(string? value)
    {
        var text = NormaliseAbn(value);
        // Anything that is not 11 characters comes back with its spaces removed and nothing else
        // changed.
        if (text.Length != 11) return text;
        return $"{text[..2]} {text[2..5]} {text[5..8]} {text[8..]}";
    }

    /// <summary>
    /// Parses a money amount entered in dollars. Empty means zero.
    /// Returns false when the text is not a number or has more than two decimals.
    /// </summary>
    public static bool TryParseMoney(string? text, out decimal value)
    {
        // $, commas and spaces are stripped, so "$1,234.50" parses as 1234.50.
        var clean = Clean(text).Replace("$", "").Replace(",", "").Replace(" ", "");
        if (clean.Length == 0) { value = 0m; return true; }

        // NumberStyles.Number allows a sign, so negative amounts parse.
        if (!decimal.TryParse(clean, NumberStyles.Number, CultureInfo.InvariantCulture, out value))
            return false;

        // 2.50 passes; 2.505 fails because rounding to cents changes it.
        return decimal.Round(value, 2) == value;
    }

    /// <summary>
    /// Parses a decimal the way the leave screens need one: an accrual rate, a count,
    /// a limit. Empty parses as <c>null</c> rather than zero, because for those an empty
    /// field usually means "not set", not "none". Thousands separators and spaces are
    /// stripped; anything else that is not a number is a failure.
    /// </summary>
    public static bool TryParseDecimal(string? text, out decimal? value)
    {
        // '$' is not stripped here, so "$5" fails.
        var clean = Clean(text).Replace(",", "").Replace(" ", "");
        if (clean.Length == 0) { value = null; return true; }

        if (!decimal.TryParse(clean, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed))
        {
            value = null;
            return false;
        }

        value = parsed;
        return true;
    }

    /// <summary>
    /// A name safe to use as a path segment: no directory separators, no characters
    /// the filesystem rejects, never blank. The extension is kept so the file still opens.
    /// </summary>
    public static string SafeFileName(string? name, string fallback = "file")
    {
        // GetFileName only splits on this platform's separators.
        var text = Path.GetFileName(Clean(name)); // strips any directory part too
        var invalid = Path.GetInvalidFileNameChars();
        // Both slashes are replaced explicitly, because a backslash is not a separator on every
        // platform.
        text = new string(text.Select(c => invalid.Contains(c) || c is '/' or '\\' ? '_' : c).ToArray());
        // After trimming, names like ".", ".." or all spaces become empty and fall back.
        text = text.Trim('.', ' ');

        if (text.Length == 0) text = fallback;

        // Keep it a reasonable length, preserving the extension where there is one.
        const int max = 120;
        // Keeps the last 120 characters, so the extension survives and the start of the name is
        // cut.
        return text.Length <= max ? text : text[^max..];
    }
}
