/*
 * Maps a ClipDataType to a glyph string from the Segoe Fluent Icons font for display in XAML.
 * Text, unlisted enum values and non-enum input all share one glyph. The conversion works in one
 * direction only.
 */
using Copyra.Models;
using Microsoft.UI.Xaml.Data;

namespace Copyra.Converters;

/// <summary>
/// 剪贴板类型到图标的转换器
/// 使用 Segoe Fluent Icons 字体的 Unicode 码点
/// </summary>
public class ClipTypeToIconConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is ClipDataType type)
        {
            return type switch
            {
                ClipDataType.Text => "\uE8C1",      // Edit (文本)
                ClipDataType.RichText => "\uE8D2",  // EditStyle (富文本)
                ClipDataType.Html => "\uE774",      // 网页
                ClipDataType.Image => "\uE8B9",     // Picture
                ClipDataType.Files => "\uE8A5",     // Document
                ClipDataType.Folder => "\uE8B7",    // Folder
                ClipDataType.Url => "\uE71B",       // Link
                _ => "\uE8C1"
            };
        }
        // Null or non-ClipDataType input falls back to the Text glyph.
        return "\uE8C1";
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotImplementedException();
    }
}
