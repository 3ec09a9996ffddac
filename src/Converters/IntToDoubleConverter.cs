using Microsoft.UI.Xaml.Data;

namespace Copyra.Converters;

/// <summary>
/// int 属性与 NumberBox.Value（double）之间的双向转换
/// </summary>
public class IntToDoubleConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language) => (double)(int)value;

    // An emptied NumberBox gives NaN, which converts to 0 and is then clamped by the view model.
    public object ConvertBack(object value, Type targetType, object parameter, string language) => (int)(double)value;
}
