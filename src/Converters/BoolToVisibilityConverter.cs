/*
 * Converts between bool and Visibility for XAML bindings, and maps SnippetType values to icon
 * glyph strings. BoolToVisibilityConverter swaps its mapping when the binding parameter is the
 * string "Inverse" in any case. BoolToVisibilityInverseConverter always maps true to Collapsed and
 * ignores the parameter. The converters keep no state, so one instance can serve many bindings.
 */
using Copyra.Models;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace Copyra.Converters;

/// <summary>
/// 布尔值到可见性的转换器
/// </summary>
public class BoolToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // A null or non-bool value counts as false, so it yields Collapsed unless inverted.
        var boolValue = value is bool b && b;
        if (parameter is string s && s.Equals("Inverse", StringComparison.OrdinalIgnoreCase))
        {
            boolValue = !boolValue;
        }
        return boolValue ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        if (value is Visibility v)
        {
            var result = v == Visibility.Visible;
            // The inversion is applied after mapping, so with "Inverse" Visible converts back to
            // false and Collapsed or Hidden to true.
            if (parameter is string s && s.Equals("Inverse", StringComparison.OrdinalIgnoreCase))
            {
                return !result;
            }
            return result;
        }
        // Any input that is not a Visibility converts back to false, whatever the parameter says.
        return false;
    }
}

/// <summary>
/// 布尔值到反向可见性的转换器（true = Collapsed, false = Visible）
/// </summary>
public class BoolToVisibilityInverseConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        // Null or non-bool input yields Visible, the opposite of BoolToVisibilityConverter's
        // default.
        return value is bool b && b ? Visibility.Collapsed : Visibility.Visible;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        if (value is Visibility v)
        {
            return v == Visibility.Collapsed;
        }
        // Input that is not a Visibility maps back to true, matching the Visible default in
        // Convert.
        return true;
    }
}

/// <summary>
/// SnippetType 到 Segoe Fluent Icons 字形的转换器
/// </summary>
public class SnippetTypeToIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is SnippetType snippetType)
        {
            return snippetType switch
            {
                SnippetType.Text => "\uE8C1",    // 文本 - Edit（编辑图标）
                SnippetType.Image => "\uE8B9",   // 图片 - Picture
                SnippetType.File => "\uE8A5",    // 文件 - Document
                SnippetType.Folder => "\uE8B7",  // 文件夹 - Folder
                _ => "\uE8C1"
            };
        }
        // Null or non-SnippetType input gets the same glyph as Text.
        return "\uE8C1";
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        // Converting back is not supported, so bindings using this converter must be one-way.
        throw new NotImplementedException();
    }
}
