/*
 * Builds a SolidColorBrush from a color string so a color swatch can be drawn. Convert trims the
 * input and hands it to ParseColor. ParseColor tries hex notation first, then the rgb/rgba form,
 * and returns null when neither fits. A null, empty or unparseable string becomes a transparent
 * brush rather than an exception.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml.Data;
using Microsoft.UI.Xaml.Media;
using Windows.UI;
using System.Globalization;
using System.Text.RegularExpressions;

namespace Copyra.Converters;

/// <summary>
/// 将字符串转换为 SolidColorBrush（用于颜色块显示）
/// 支持 #RGB, #RRGGBB, #RRGGBBAA, rgb(r,g,b), rgba(r,g,b,a) 格式
/// </summary>
public class StringToColorBrushConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is string s && !string.IsNullOrEmpty(s))
        {
            var color = ParseColor(s.Trim());
            if (color != null)
            {
                return new SolidColorBrush(color.Value);
            }
        }
        // Fallback: transparent
        return new SolidColorBrush(Microsoft.UI.Colors.Transparent);
    }

    private static Windows.UI.Color? ParseColor(string s)
    {
        // #RGB or #RRGGBB or #RRGGBBAA
        if (s.StartsWith('#'))
        {
            var hex = s[1..];
            // Non-hex digits make ToByte throw, and the empty catch swallows this. Lengths other
            // than 3, 6 or 8 also fall through. Input starting with '#' then fails the rgb check,
            // so the result is null.
            try
            {
                if (hex.Length == 3)
                {
                    // The short form doubles each digit, so "f0a" becomes "ff00aa" and is read as
                    // six digits below.
                    hex = $"{hex[0]}{hex[0]}{hex[1]}{hex[1]}{hex[2]}{hex[2]}";
                }
                if (hex.Length == 6)
                {
                    var r = System.Convert.ToByte(hex[..2], 16);
                    var g = System.Convert.ToByte(hex[2..4], 16);
                    var b = System.Convert.ToByte(hex[4..6], 16);
                    return Windows.UI.Color.FromArgb(255, r, g, b);
                }
                // Eight digits are read as RRGGBBAA with alpha last, then passed to FromArgb in a,
                // r, g, b order. "ff000080" gives red with alpha 0x80 = 128.
                if (hex.Length == 8)
                {
                    var r = System.Convert.ToByte(hex[..2], 16);
                    var g = System.Convert.ToByte(hex[2..4], 16);
                    var b = System.Convert.ToByte(hex[4..6], 16);
                    var a = System.Convert.ToByte(hex[6..8], 16);
                    return Windows.UI.Color.FromArgb(a, r, g, b);
                }
            }
            catch { }
        }

        // rgb(r,g,b) or rgba(r,g,b,a)
        if (s.StartsWith("rgb", StringComparison.OrdinalIgnoreCase))
        {
            // The pattern is not anchored, so text after the closing parenthesis is ignored. Each
            // component is limited to 1–3 digits, and "rgb" or "rgba" may carry either three or
            // four values.
            var match = Regex.Match(s, @"rgba?\(\s*(\d{1,3})\s*,\s*(\d{1,3})\s*,\s*(\d{1,3})\s*(?:,\s*([\d.]+)\s*)?\)");
            // byte.TryParse rejects components above 255, so "rgb(300,0,0)" yields null.
            if (match.Success &&
                byte.TryParse(match.Groups[1].Value, out var r) &&
                byte.TryParse(match.Groups[2].Value, out var g) &&
                byte.TryParse(match.Groups[3].Value, out var b))
            {
                byte a = 255;
                if (match.Groups[4].Success && double.TryParse(match.Groups[4].Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var alpha))
                {
                    // Alpha is a 0–1 fraction that is clamped, scaled and truncated by the cast.
                    // 0.5 gives 127 and 2 gives 255.
                    a = (byte)(Math.Clamp(alpha, 0, 1) * 255);
                }
                return Windows.UI.Color.FromArgb(a, r, g, b);
            }
        }

        return null;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotImplementedException();
    }
}
