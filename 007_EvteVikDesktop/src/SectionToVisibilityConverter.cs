/*
 * One-way WPF converter that makes an element visible only when the bound string equals When,
 * ignoring case, and collapses it otherwise.
 */
using System.Windows;
using System.Windows.Data;

namespace EvteVik.Desktop;

public sealed class SectionToVisibilityConverter : IValueConverter
{
    public string When { get; set; } = "";
    /// <summary>
    /// A non-string value casts to null, which never equals the default empty When, so it
    /// collapses.
    /// </summary>
    public object Convert(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) =>
        string.Equals(value as string, When, System.StringComparison.OrdinalIgnoreCase) ? Visibility.Visible : Visibility.Collapsed;
    public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture) => throw new System.NotSupportedException();
}
