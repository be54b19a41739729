/*
 * Renders paragraphs as centred rows that drift upward at a fixed speed and repeat without end;
 * sentences are split out and wrapped at clause marks. The position is computed from the time
 * elapsed since started, not stored, and CompositionTarget.Rendering triggers a repaint each frame
 * while the control is loaded and visible. A press freezes the clock at pausedAt and adds vertical
 * pointer movement as drag. A release, or a capture lost mid-drag, folds the result back into
 * started, so scrolling resumes where the user left it. Layout runs lazily in OnRender whenever
 * the width changes.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace PingQi.Views;

/// <summary>Lines of text that scroll slowly upward through a band that fades out at the bottom; dragging pauses
/// and moves them.</summary>
public sealed class RisingLines : FrameworkElement
{
    /// <summary>
    /// Speed is in units per second, Viewport is the fixed control height, and Spacing is added
    /// above every row.
    /// </summary>
    private const double Spacing = 16, Speed = 10, Viewport = 156, FontSize = 13;
    /// <summary>
    /// A blank gap before the first row. It is also counted in blockHeight, so repeats of the text
    /// are separated by it.
    /// </summary>
    private const double StartOffset = 62;
    private string[] paragraphs = [];
    private List<FormattedText> rows = [];
    /// <summary>
    /// A laidOutWidth of -1 means nothing is laid out yet, which forces Layout on the next render.
    /// </summary>
    private double laidOutWidth = -1, blockHeight;
    private DateTime started = DateTime.UtcNow;
    private DateTime? pausedAt;
    private double drag, dragOrigin;
    private System.Windows.Media.Brush foreground = System.Windows.Media.Brushes.Gray;

    public RisingLines()
    {
        Height = Viewport;
        Cursor = Cursors.Hand;
        ClipToBounds = true;
        // The mask keeps rows opaque over the top 84% and fades them out toward the bottom edge.
        var stops = new GradientStopCollection { new(Colors.Black, 0), new(Colors.Black, 0.84), new(Colors.Transparent, 1) };
        OpacityMask = new LinearGradientBrush(stops, new System.Windows.Point(0, 0), new System.Windows.Point(0, 1));
        // Rendering is a static event, so the control subscribes only while loaded, and an
        // unloaded control is not repainted every frame.
        Loaded += (_, _) => CompositionTarget.Rendering += OnFrame;
        Unloaded += (_, _) => CompositionTarget.Rendering -= OnFrame;
    }

    /// <summary>Assigning resets the position, so a language or wallpaper switch does not land in the middle of a line.</summary>
    public void SetText(string[] next, System.Windows.Media.Brush brush)
    {
        paragraphs = next;
        foreground = brush;
        laidOutWidth = -1;
        Restart();
    }

    /// <summary>Starts again from the beginning.</summary>
    public void Restart()
    {
        started = DateTime.UtcNow;
        pausedAt = null;
        drag = 0;
        InvalidateVisual();
    }

    protected override void OnRender(DrawingContext context)
    {
        var width = ActualWidth;
        if (width <= 0) return;
        // The transparent fill makes the whole band hit-testable, so a drag can start between
        // rows.
        context.DrawRectangle(System.Windows.Media.Brushes.Transparent, null, new Rect(0, 0, width, ActualHeight));
        if (Math.Abs(width - laidOutWidth) > 0.5) Layout(width);
        var period = blockHeight + Spacing;
        if (period <= 1) return;
        // The result lies between minus one period and zero. With period 200, 25 s elapsed at
        // speed 10 gives -(250 % 200) = -50. A drag of +80 makes that 30, and Wrap turns 30 into
        // -170.
        var offset = Wrap(Offset(pausedAt ?? DateTime.UtcNow, period) + drag, period);
        for (var pass = 0; pass < 2; pass++)  // two copies keep the wrap seamless
        {
            // The second copy starts one period lower and fills the space the first copy has
            // scrolled out of.
            var y = offset + pass * period + StartOffset;
            foreach (var row in rows)
            {
                y += Spacing;
                if (y + row.Height >= 0 && y <= ActualHeight) context.DrawText(row, new System.Windows.Point(0, y));
                y += row.Height;
            }
        }
    }

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        // ??= keeps the original pause time if a second press arrives before release.
        pausedAt ??= DateTime.UtcNow;
        // Subtracting the existing drag makes a new press continue from it instead of jumping
        // back.
        dragOrigin = e.GetPosition(this).Y - drag;
        CaptureMouse();
        e.Handled = true;
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    {
        if (!IsMouseCaptured) return;
        drag = e.GetPosition(this).Y - dragOrigin;
        InvalidateVisual();
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    {
        if (!IsMouseCaptured) return;
        ReleaseMouseCapture();
    }

    /// <summary>
    /// Ends the drag on release and also when another window takes the capture mid-drag, so the
    /// text never stays frozen.
    /// </summary>
    protected override void OnLostMouseCapture(System.Windows.Input.MouseEventArgs e)
    {
        var period = blockHeight + Spacing;
        if (period > 1)
        {
            // Turns the on-screen position back into elapsed time. A wrapped -170 gives position
            // 170, so started moves 17 s into the past and Offset resumes at -170.
            var position = -(Wrap(Offset(pausedAt ?? DateTime.UtcNow, period) + drag, period) % period);
            if (position < 0) position += period;
            started = DateTime.UtcNow.AddSeconds(-position / Speed);
        }
        pausedAt = null;
        drag = 0;
    }

    private void OnFrame(object? sender, EventArgs e)
    {
        // Repaints only while running and visible. A paused or hidden control keeps its last
        // frame.
        if (pausedAt is null && IsVisible) InvalidateVisual();
    }

    private double Offset(DateTime at, double period) => -((Math.Max(0, (at - started).TotalSeconds) * Speed) % period);

    /// <summary>Brings the position into the range from minus one period up to zero.</summary>
    private static double Wrap(double value, double period)
    {
        // The C# remainder takes the sign of value, so positive results are shifted down by one
        // period. An exact 0 stays 0.
        var result = value % period;
        if (result > 0) result -= period;
        return result;
    }

    private void Layout(double width)
    {
        laidOutWidth = width;
        // Rows wrap at 70% of the width but never below 120. Width 300 gives a 210 limit, and
        // width 150 gives 120.
        var limit = Math.Max(120, width * 0.7);
        var dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        rows = paragraphs.SelectMany(Sentences)
            .SelectMany(sentence => WrapSentence(sentence, limit, dpi))
            .Select(line => Text(line, dpi, width))
            .ToList();
        // Each row adds its height plus the Spacing drawn above it.
        blockHeight = StartOffset + rows.Sum(row => row.Height + Spacing);
    }

    /// <summary>
    /// MaxTextWidth lets a row that is still too wide after clause wrapping break again.
    /// </summary>
    private FormattedText Text(string line, double dpi, double width)
        => new(line, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            Typeface(), FontSize, foreground, dpi)
        {
            MaxTextWidth = width,
            TextAlignment = System.Windows.TextAlignment.Center,
            LineHeight = 21,
        };

    private static Typeface Typeface() => new(new FontFamily("Microsoft YaHei UI, Segoe UI"),
        FontStyles.Normal, FontWeights.Normal, FontStretches.Normal);

    /// <summary>Splits after each 。！？.</summary>
    private static IEnumerable<string> Sentences(string paragraph)
    {
        // Each terminating mark stays with its sentence, and whitespace-only pieces are dropped.
        // Text after the last mark becomes its own sentence.
        var text = "";
        foreach (var ch in paragraph)
        {
            text += ch;
            if ("。！？".Contains(ch))
            {
                if (text.Trim().Length > 0) yield return text.Trim();
                text = "";
            }
        }
        if (text.Trim().Length > 0) yield return text.Trim();
    }

    /// <summary>A sentence that does not fit wraps at its own commas, so a long one becomes a column of short rows.</summary>
    private IEnumerable<string> WrapSentence(string sentence, double limit, double dpi)
    {
        if (Fits(sentence, limit, dpi)) return [sentence];
        var clauses = Clauses(sentence);
        // With nothing to split, an over-wide sentence stays a single row.
        if (clauses.Count <= 1) return [sentence];
        var lines = new List<string>();
        var current = "";
        foreach (var clause in clauses)
        {
            // The first clause of each row is always taken, even if it alone is too wide. With
            // clauses A, B and C, where A+B fits but A+B+C does not, the rows are A+B and C.
            if (current.Length == 0 || Fits(current + clause, limit, dpi)) current += clause;
            else
            {
                lines.Add(current);
                current = clause;
            }
        }
        if (current.Length > 0) lines.Add(current);
        return lines;
    }

    /// <summary>Splits after each ， or ： that is not inside brackets or quotation marks.</summary>
    private static List<string> Clauses(string sentence)
    {
        var result = new List<string>();
        var current = "";
        var depth = 0;
        foreach (var ch in sentence)
        {
            // depth counts open brackets so commas inside quotes do not split. Max keeps an
            // unmatched closer from making depth negative.
            if ("「『（《".Contains(ch)) depth++;
            current += ch;
            if ("」』）》".Contains(ch)) depth = Math.Max(0, depth - 1);
            if (depth == 0 && "，：".Contains(ch))
            {
                result.Add(current);
                current = "";
            }
        }
        if (current.Length > 0) result.Add(current);
        return result;
    }

    /// <summary>
    /// Measures the unwrapped width with the same font, size and DPI used for drawing.
    /// </summary>
    private bool Fits(string text, double limit, double dpi)
        => new FormattedText(text, System.Globalization.CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
            Typeface(), FontSize, foreground, dpi).Width <= limit;
}
