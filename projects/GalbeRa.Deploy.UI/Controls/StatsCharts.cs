/*
 * Formats statistics and draws them as WPF elements, for the screen or PDF export. StatFormat
 * ranks labelled counts into bar data scaled to the largest count, and builds short day labels.
 * LineChart draws its Values itself in OnRender: three grid lines with axis numbers, a tinted area
 * under a 2-pixel line, and up to three day labels taken from Labels by matching index.
 * ProportionBar draws a rounded track with a filled share. Every dependency property is registered
 * with AffectsRender, so setting one redraws the control.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace GalbeRa.Deploy.UI.Controls;

/// <summary>Mise en forme commune des statistiques affichees a l'ecran ou exportees en PDF.</summary>
public static class StatFormat
{
    /// <summary>Nombre formate pour la langue de l'utilisateur, pas en dur.</summary>
    public static string Count(long value) => value.ToString("N0", CultureInfo.CurrentCulture);

    // Les valeurs nulles sont ecartees, le reste est classe par ordre decroissant puis par libelle ;
    // chaque barre est proportionnelle a la plus grande valeur.
    public static IReadOnlyList<StatBar> Bars(IEnumerable<(string Label, long Count)> items,
        int maximum = 6, bool percent = false)
    {
        // Only counts above zero are kept; equal counts are ordered by label using the current
        // culture.
        List<(string Label, long Count)> ranked = items.Where(i => i.Count > 0)
            .OrderByDescending(i => i.Count).ThenBy(i => i.Label, StringComparer.CurrentCulture).ToList();
        // The total covers every positive item, not only the first maximum, so percentages are
        // shares of the whole: counts 6, 3 and 1 with maximum 2 give "60 %" and "30 %".
        long total = ranked.Sum(i => i.Count);
        // The fallback of 1 guards the division; when ranked is empty no bar is produced anyway.
        long top = ranked.Count == 0 ? 1 : ranked[0].Count;
        return ranked.Take(maximum).Select(i =>
        {
            // Percentages are rounded to whole numbers, so 1 out of 3 reads "33 %"; total is
            // positive here because every kept count is.
            string label = percent ? (i.Count * 100.0 / total).ToString("0", CultureInfo.CurrentCulture) + " %" : Count(i.Count);
            // The fraction is relative to the largest count, so counts 6 and 3 give 1.0 and 0.5;
            // the last text always carries the exact count, even in percent mode.
            return new StatBar(i.Label, label, (double)i.Count / top, $"{i.Label} : {Count(i.Count)}");
        }).ToList();
    }

    // Libelles courts des jours, pour l'axe horizontal de la courbe.
    public static IReadOnlyList<string> DayLabels(IEnumerable<DateOnly> days)
        => days.Select(day => day.ToString("d MMM", CultureInfo.CurrentCulture)).ToList();
}

/// <summary>Une serie temporelle tracee a la main.</summary>
public sealed class LineChart : FrameworkElement
{
    public static readonly DependencyProperty ValuesProperty = DependencyProperty.Register(nameof(Values),
        typeof(IReadOnlyList<double>), typeof(LineChart), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty LabelsProperty = DependencyProperty.Register(nameof(Labels),
        typeof(IReadOnlyList<string>), typeof(LineChart), new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty StrokeProperty = DependencyProperty.Register(nameof(Stroke),
        typeof(Brush), typeof(LineChart), new FrameworkPropertyMetadata(Brushes.SteelBlue, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty GridBrushProperty = DependencyProperty.Register(nameof(GridBrush),
        typeof(Brush), typeof(LineChart), new FrameworkPropertyMetadata(Brushes.LightGray, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty TextBrushProperty = DependencyProperty.Register(nameof(TextBrush),
        typeof(Brush), typeof(LineChart), new FrameworkPropertyMetadata(Brushes.Gray, FrameworkPropertyMetadataOptions.AffectsRender));

    public LineChart()
    {
        // MeasureOverride uses this minimum whenever the offered height is unbounded or too small.
        MinHeight = 120;
        SnapsToDevicePixels = true; // Traits nets sur les ecrans a mise a l'echelle fractionnaire.
    }

    public IReadOnlyList<double> Values { get => (IReadOnlyList<double>)GetValue(ValuesProperty); set => SetValue(ValuesProperty, value); }
    public IReadOnlyList<string> Labels { get => (IReadOnlyList<string>)GetValue(LabelsProperty); set => SetValue(LabelsProperty, value); }
    public Brush Stroke { get => (Brush)GetValue(StrokeProperty); set => SetValue(StrokeProperty, value); }
    public Brush GridBrush { get => (Brush)GetValue(GridBrushProperty); set => SetValue(GridBrushProperty, value); }
    public Brush TextBrush { get => (Brush)GetValue(TextBrushProperty); set => SetValue(TextBrushProperty, value); }

    /// <summary>
    /// An unbounded width becomes 400; the height is held between MinHeight and 180, so 300 offered
    /// gives 180 and 100 offered gives 120.
    /// </summary>
    protected override Size MeasureOverride(Size availableSize)
        => new(double.IsInfinity(availableSize.Width) ? 400.0 : availableSize.Width,
               double.IsInfinity(availableSize.Height) ? MinHeight : Math.Max(MinHeight, Math.Min(availableSize.Height, 180)));

    protected override void OnRender(DrawingContext drawingContext)
    {
        ArgumentNullException.ThrowIfNull(drawingContext);
        IReadOnlyList<double> values = Values ?? Array.Empty<double>();
        // L'axe vertical va du zero au plafond arrondi au palier superieur : une progression faible
        // ne doit pas paraitre vertigineuse sur des valeurs minuscules.
        double width = ActualWidth, height = ActualHeight;
        // The left margin holds the right-aligned axis numbers and the bottom margin holds the day
        // labels.
        const double left = 40, right = 6, top = 8, bottom = 20;
        // The floor of 1 keeps the plot size positive when the control is smaller than its
        // margins.
        double plotWidth = Math.Max(1, width - left - right), plotHeight = Math.Max(1, height - top - bottom);
        // A floor of 1 gives an empty or all-zero series a usable axis and keeps the logarithm in
        // NiceCeiling defined.
        double max = Math.Max(1, values.DefaultIfEmpty(0).Max());
        double ceiling = NiceCeiling(max);
        var axis = new Pen(GridBrush, 1);
        double dpi = VisualTreeHelper.GetDpi(this).PixelsPerDip;
        // Three lines are drawn at the top, middle and bottom, labelled ceiling, half the ceiling
        // and 0; a ceiling of 40 gives 40, 20 and 0.
        for (int step = 0; step <= 2; step++)
        {
            double y = top + plotHeight * step / 2;
            drawingContext.DrawLine(axis, new Point(left, y), new Point(width - right, y));
            Text(drawingContext, Number(ceiling * (2 - step) / 2), new Point(left - 6, y - 7), TextAlignment.Right, dpi);
        }
        // Without values only the grid and its numbers are drawn.
        if (values.Count == 0) return;
        // A single point sits in the middle; otherwise points spread evenly from the left edge to
        // the right edge, and y is inverted so 0 lies on the bottom line and the ceiling on the
        // top line.
        Point Position(int index) => new(left + (values.Count == 1 ? plotWidth / 2 : plotWidth * index / (values.Count - 1)),
            top + plotHeight - plotHeight * values[index] / ceiling);
        var geometry = new StreamGeometry();
        // The line figure is neither filled nor closed; with one value the point list is empty and
        // nothing visible is stroked.
        using (StreamGeometryContext c = geometry.Open()) { c.BeginFigure(Position(0), false, false); c.PolyLineTo(Enumerable.Range(1, values.Count - 1).Select(Position).ToList(), true, true); }
        var area = new StreamGeometry();
        using (StreamGeometryContext c = area.Open())
        {
            // The area starts on the baseline under the first point, follows every point, drops to
            // the baseline under the last, and is closed back to its start.
            c.BeginFigure(new(Position(0).X, top + plotHeight), true, true);
            c.PolyLineTo(Enumerable.Range(0, values.Count).Select(Position).Append(new(Position(values.Count - 1).X, top + plotHeight)).ToList(), false, true);
        }
        // The brush is cloned before its opacity changes, so the shared Stroke brush is left
        // untouched, including the frozen default.
        var fillBrush = Stroke.CloneCurrentValue();
        fillBrush.Opacity = 0.12;
        drawingContext.DrawGeometry(fillBrush, null, area);
        drawingContext.DrawGeometry(null, new Pen(Stroke, 2) { LineJoin = PenLineJoin.Round, StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round }, geometry);
        // Seuls le premier, le jour du milieu et le dernier jour sont decrits.
        IReadOnlyList<string> labels = Labels ?? Array.Empty<string>();
        // Duplicate indices are removed when there are few values (two values give 0, 1, 1), and
        // an index without a matching label is skipped.
        foreach (int at in new[] { 0, values.Count / 2, values.Count - 1 }.Distinct().Where(i => i < labels.Count))
        {
            // The first label is left-aligned and the last right-aligned so both stay inside the
            // control; a single value takes the left alignment.
            TextAlignment alignment = at == 0 ? TextAlignment.Left : at == values.Count - 1 ? TextAlignment.Right : TextAlignment.Center;
            Text(drawingContext, labels[at], new Point(Position(at).X, height - bottom + 4), alignment, dpi);
        }
    }

    /// <summary>
    /// Example: 37 gives magnitude 10 and fraction 3.7, rounded to 4, so the ceiling is 40; a
    /// maximum of 1 gives 1, raised to 2.
    /// </summary>
    private static double NiceCeiling(double max)
    {
        // Plafond arrondi a 1, 2, 4, 5 ou 10 fois une puissance de dix, jamais sous 2.
        double magnitude = Math.Pow(10, Math.Floor(Math.Log10(max)));
        double fraction = max / magnitude;
        double nice = fraction <= 1 ? 1 : fraction <= 2 ? 2 : fraction <= 4 ? 4 : fraction <= 5 ? 5 : 10;
        return Math.Max(2, nice * magnitude);
    }

    /// <summary>
    /// 2500 becomes "2.5 k" with the culture's decimal separator, 1000 becomes "1 k", and smaller
    /// values are rounded to whole numbers.
    /// </summary>
    private static string Number(double value) => value >= 1000
        ? (value / 1000).ToString("0.#", CultureInfo.CurrentCulture) + " k" : value.ToString("0", CultureInfo.CurrentCulture);

    /// <summary>
    /// The anchor is the text's left edge, right edge or centre depending on alignment, measured
    /// from the formatted width; the dpi scale keeps the glyphs sharp.
    /// </summary>
    private void Text(DrawingContext context, string text, Point anchor, TextAlignment alignment, double dpi)
    {
        var formatted = new FormattedText(text, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
            new Typeface("Segoe UI"), 11, TextBrush, dpi);
        double x = alignment switch { TextAlignment.Right => anchor.X - formatted.Width, TextAlignment.Center => anchor.X - formatted.Width / 2, _ => anchor.X };
        context.DrawText(formatted, new Point(x, anchor.Y));
    }
}

/// <summary>Un trait de proportion.</summary>
public sealed class ProportionBar : FrameworkElement
{
    public ProportionBar() => Height = 10;

    public static readonly DependencyProperty FractionProperty = DependencyProperty.Register(nameof(Fraction),
        typeof(double), typeof(ProportionBar), new FrameworkPropertyMetadata(0.0, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty FillProperty = DependencyProperty.Register(nameof(Fill), typeof(Brush),
        typeof(ProportionBar), new FrameworkPropertyMetadata(Brushes.SteelBlue, FrameworkPropertyMetadataOptions.AffectsRender));
    public static readonly DependencyProperty TrackProperty = DependencyProperty.Register(nameof(Track), typeof(Brush),
        typeof(ProportionBar), new FrameworkPropertyMetadata(Brushes.WhiteSmoke, FrameworkPropertyMetadataOptions.AffectsRender));

    public double Fraction { get => (double)GetValue(FractionProperty); set => SetValue(FractionProperty, value); }
    public Brush Fill { get => (Brush)GetValue(FillProperty); set => SetValue(FillProperty, value); }
    public Brush Track { get => (Brush)GetValue(TrackProperty); set => SetValue(TrackProperty, value); }

    protected override void OnRender(DrawingContext drawingContext)
    {
        ArgumentNullException.ThrowIfNull(drawingContext);
        drawingContext.DrawRoundedRectangle(Track, null, new Rect(0, 0, ActualWidth, ActualHeight), 3, 3);
        // Fraction is clamped to 0–1; any positive share is widened to at least 3 pixels so it
        // stays visible and fits its rounded corners, while zero draws only the track.
        double width = ActualWidth * Math.Clamp(Fraction, 0, 1);
        if (width > 0) drawingContext.DrawRoundedRectangle(Fill, null, new Rect(0, 0, Math.Max(width, 3), ActualHeight), 3, 3);
    }
}
