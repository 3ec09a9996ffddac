/*
 * Turns a ClipDataType into a display label by passing a per-type key such as "Type_Text" to
 * Lang.Get. The label therefore follows whatever Lang returns for that key. Unlisted enum values
 * and non-enum input both use the "Type_Unknown" key, and converting back is not supported.
 */
using Copyra.Models;
using Copyra.Services;
using Microsoft.UI.Xaml.Data;

namespace Copyra.Converters;

public class ClipTypeToStringConverter : IValueConverter
{
    public object Convert(object value, Type targetType, object parameter, string language)
    {
        if (value is ClipDataType type)
        {
            return type switch
            {
                ClipDataType.Text => Lang.Get("Type_Text"),
                ClipDataType.RichText => Lang.Get("Type_RichText"),
                ClipDataType.Html => Lang.Get("Type_Html"),
                ClipDataType.Image => Lang.Get("Type_Image"),
                ClipDataType.Files => Lang.Get("Type_Files"),
                ClipDataType.Folder => Lang.Get("Type_Folder"),
                ClipDataType.Url => Lang.Get("Type_Url"),
                _ => Lang.Get("Type_Unknown")
            };
        }
        return Lang.Get("Type_Unknown");
    }

    public object ConvertBack(object value, Type targetType, object parameter, string language)
    {
        throw new NotImplementedException();
    }
}
