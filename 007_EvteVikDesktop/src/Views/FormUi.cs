/*
 * Builds WPF form controls with one shared look. Labelled helpers add a wrapping label and then
 * the control to the given panel, and return the control so callers can read or wire it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace EvteVik.Desktop.Views;

internal static class FormUi
{
    /// <summary>
    /// Returns the label without adding it anywhere, and Field and Secret reuse it so their labels
    /// share colour and spacing.
    /// </summary>
    public static TextBlock Text(string text, int size = 13) => new()
    {
        Text = text,
        FontSize = size,
        TextWrapping = TextWrapping.Wrap,
        Foreground = new SolidColorBrush(Color.FromRgb(220, 232, 249)),
        Margin = new Thickness(0, 4, 0, 6)
    };

    public static TextBox Field(Panel panel, string label, string value = "")
    {
        panel.Children.Add(Text(label));
        // The fixed 40-pixel height, zero padding and centred content match the box in Secret, so
        // both inputs line up.
        var box = new TextBox { Text = value, Margin = new Thickness(0, 0, 0, 10), MinHeight = 40, Height = 40, Padding = new Thickness(0), FontSize = 14, VerticalContentAlignment = VerticalAlignment.Center };
        panel.Children.Add(box);
        return box;
    }

    public static PasswordBox Secret(Panel panel, string label)
    {
        panel.Children.Add(Text(label));
        var box = new PasswordBox { Margin = new Thickness(0, 0, 0, 10), MinHeight = 40, Height = 40, Padding = new Thickness(0), FontSize = 14, VerticalContentAlignment = VerticalAlignment.Center };
        panel.Children.Add(box);
        return box;
    }

    public static CheckBox Check(Panel panel, string text, bool value = false)
    {
        var check = new CheckBox { Content = text, IsChecked = value, Margin = new Thickness(0, 8, 0, 8) };
        panel.Children.Add(check);
        return check;
    }

    public static Button Button(Panel panel, string text, RoutedEventHandler action)
    {
        // The 8-pixel right margin spaces out buttons that sit in one row.
        var button = new Button { Content = text, Margin = new Thickness(0, 6, 8, 6), Padding = new Thickness(12, 8, 12, 8) };
        button.Click += action;
        panel.Children.Add(button);
        return button;
    }

    /// <summary>
    /// Like Text, this adds nothing to a panel, so the caller must place the returned border.
    /// </summary>
    public static Border Card(UIElement content) => new()
    {
        Child = content,
        Padding = new Thickness(20),
        CornerRadius = new CornerRadius(10),
        Background = new SolidColorBrush(Color.FromRgb(20, 31, 45)),
        BorderBrush = new SolidColorBrush(Color.FromRgb(45, 62, 81)),
        BorderThickness = new Thickness(1)
    };
}
