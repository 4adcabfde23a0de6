using System.Windows;
using System.Windows.Documents;
using System.Windows.Media;

namespace home_file_manager;

/// <summary>
/// Draws the rubber-band selection rectangle over the adorned element. Rect is in the adorned
/// element's coordinates; the owner calls InvalidateVisual after changing it.
/// </summary>
public class RubberBandAdorner : Adorner
{
    private static readonly Brush _fill = Freeze(new SolidColorBrush(Color.FromArgb(0x40, 0x33, 0x99, 0xFF)));
    private static readonly Pen _border = Freeze(new Pen(new SolidColorBrush(Color.FromRgb(0x33, 0x99, 0xFF)), 1));

    public RubberBandAdorner(UIElement adornedElement) : base(adornedElement)
    {
        // The band must not take the mouse from the list underneath it.
        IsHitTestVisible = false;
    }

    public Rect Rect { get; set; }

    protected override void OnRender(DrawingContext drawingContext)
    {
        drawingContext.DrawRectangle(_fill, _border, Rect);
    }

    private static T Freeze<T>(T freezable) where T : Freezable
    {
        freezable.Freeze();
        return freezable;
    }
}
