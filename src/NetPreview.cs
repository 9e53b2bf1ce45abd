using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace Fifa08Launcher;

/// <summary>
/// The goal net editor's drawing: the goal from the side and from the front, to scale,
/// redrawn whenever one of the net's sizes changes.
/// </summary>
public sealed class NetPreview : FrameworkElement
{
    private GoalNetWindow.NetSize? net;

    public void Show(GoalNetWindow.NetSize size)
    {
        if (net is not null) net.PropertyChanged -= Redraw;
        net = size;
        net.PropertyChanged += Redraw;
        InvalidateVisual();
    }

    private void Redraw(object? sender, PropertyChangedEventArgs e) => InvalidateVisual();

    private Brush Colour(string key, Brush fallback) => TryFindResource(key) as Brush ?? fallback;

    protected override void OnRender(DrawingContext dc)
    {
        dc.DrawRectangle(Colour("Panel", Brushes.Black), null, new Rect(RenderSize));
        if (net is null || ActualWidth < 40 || ActualHeight < 40)
            return;

        // Side view on the left (the goal line at x = 0, the back to the right), front view
        // on the right; one scale in centimetres for both.
        const double margin = 30;
        double depth = Math.Max(Math.Max(net.Depth, net.Roof), net.PoleBack);
        double tall = Math.Max(net.Height, Math.Max(net.PoleHeight, net.Lift));
        double scale = Math.Min((ActualWidth - 3 * margin) / (depth + net.Width),
                                (ActualHeight - 3 * margin) / tall);
        double ground = margin + tall * scale;
        Point P(double left, double x, double y) => new(left + x * scale, ground - y * scale);

        var netPen = new Pen(Colour("Accent", Brushes.Gold), 2);
        var postPen = new Pen(Brushes.White, 4);
        var groundPen = new Pen(Colour("Line", Brushes.Gray), 1);

        // From the side: the post, the roof, the back down to its lifted bottom edge, the
        // bottom back to the goal line, and the back pole.
        double side = margin;
        dc.DrawLine(groundPen, P(side, -10, 0), P(side, depth + 10, 0));
        var outline = new StreamGeometry();
        using (StreamGeometryContext g = outline.Open())
        {
            g.BeginFigure(P(side, 0, net.Height), false, false);
            g.PolyLineTo(new[] { P(side, net.Roof, net.Height), P(side, net.Depth, net.Lift), P(side, 0, 0) }, true, false);
        }
        dc.DrawGeometry(null, netPen, outline);
        dc.DrawLine(postPen, P(side, 0, 0), P(side, 0, net.Height));
        dc.DrawLine(postPen, P(side, net.PoleBack, 0), P(side, net.PoleBack, net.PoleHeight));

        // From the front: the posts and the crossbar.
        double front = 2 * margin + depth * scale;
        dc.DrawLine(groundPen, P(front, -10, 0), P(front, net.Width + 10, 0));
        dc.DrawRectangle(null, netPen, new Rect(P(front, 0, net.Height), P(front, net.Width, 0)));
        dc.DrawLine(postPen, P(front, 0, 0), P(front, 0, net.Height));
        dc.DrawLine(postPen, P(front, 0, net.Height), P(front, net.Width, net.Height));
        dc.DrawLine(postPen, P(front, net.Width, net.Height), P(front, net.Width, 0));

        var sizes = new FormattedText(
            $"Width {net.Width}   Height {net.Height}   Depth {net.Depth}   Roof {net.Roof}   " +
            $"Pole {net.PoleHeight} high, {net.PoleBack} back   Lift {net.Lift} (cm)",
            CultureInfo.CurrentCulture, FlowDirection.LeftToRight, new Typeface("Segoe UI"), 12,
            Colour("Muted", Brushes.Gray), VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(sizes, new Point(margin, ground + 10));
    }
}
