using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Data;

namespace Copyra.Converters;

/// <summary>
/// 非空字符串为 Visible；参数 "Inverse" 取反
/// </summary>
public class StringToVisibilityConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        var visible = value is string s && !string.IsNullOrEmpty(s);
        if (parameter is string p && p.Equals("Inverse", StringComparison.OrdinalIgnoreCase))
        {
            visible = !visible;
        }
        return visible ? Visibility.Visible : Visibility.Collapsed;
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotImplementedException();
    }
}
