/*
 * Builds menu items and frozen images whose icon is a glyph drawn in the Segoe MDL2 Assets font.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace home_file_manager;

public static class IconFontUtil
{
    private static readonly FontFamily _fontFamily = new FontFamily("Segoe MDL2 Assets");

    /// <summary>
    /// The click handler runs the command with a null parameter only when CanExecute(null) returns
    /// true. The item's Command property is not set, so its enabled state does not follow
    /// CanExecute.
    /// </summary>
    public static MenuItem MakeMenuItem(string iconText, string header, ICommand command)
    {
        var menuItem = new MenuItem
        {
            Icon = new TextBlock
            {
                Text = iconText,
                FontFamily = _fontFamily,
                FontSize = 16,
                VerticalAlignment = VerticalAlignment.Center,
            },
            Header = header,
        };
        menuItem.Click += (sender, args) =>
        {
            if (command.CanExecute(null))
            {
                command.Execute(null);
            }
        };
        return menuItem;
    }

    /// <summary>
    /// Draws the glyph in black at the origin into a drawing group; freezing the image makes it
    /// read-only and usable from other threads.
    /// </summary>
    public static DrawingImage MakeDrawingImage(string iconText, double fontSize)
    {
        var formattedText = new FormattedText(iconText, CultureInfo.CurrentUICulture, FlowDirection.LeftToRight, new Typeface("Segoe MDL2 Assets"), fontSize, Brushes.Black, 1.0);
        var drawingGroup = new DrawingGroup();
        using (var dc = drawingGroup.Open())
        {
            dc.DrawText(formattedText, new Point(0, 0));
        }
        var image = new DrawingImage(drawingGroup);
        image.Freeze();
        return image;
    }
}
