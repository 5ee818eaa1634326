/*
 * Edits the payment entries and Oechsle price curves of one payment variant and draws the selected
 * curve as a chart. Load parses the stored JSON with BillingData.FromJson and copies the "payment"
 * and "curves" nodes into text rows that the grids edit directly. BuildData turns those rows back
 * into JSON on top of a deep clone of the loaded data, so every other key is kept. Save parses the
 * built JSON again as a check and then updates only the Data column. The Filling flag marks fills
 * done in code, so that the change handlers neither rewrite a curve nor enable Save.
 */
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using Elwig.Dialogs;
using Elwig.Helpers;
using Elwig.Helpers.Billing;
using Elwig.Models.Entities;
using Elwig.Services;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Windows;

/// <summary>
/// Edits the prices of a payment variant (BillingData): the "payment" entries (price or curve per
/// variety key) and the Oechsle→price curves, each shown as a chart. "quality" and the options stay
/// as they are. Committed variants are only shown.
/// </summary>
public partial class ChartWindow : Window
{
    /// <summary>
    /// Value holds either a number in the current culture or text such as "curve:2"; BuildData
    /// decides which by trying to parse it as a number.
    /// </summary>
    public class PaymentRow
    {
        public string Key { get; set; } = "";
        public string Value { get; set; } = "";
    }

    /// <summary>
    /// Both values stay text in the current culture; GetPoints skips a row that does not parse, so
    /// that row is neither drawn nor saved.
    /// </summary>
    public class PointRow
    {
        public string Oe { get; set; } = "";
        public string Price { get; set; } = "";
    }

    private class Curve
    {
        public int Id;
        public List<PointRow> Points = [];
        /// <summary>
        /// The "geb" node as loaded; only a plain number can be edited here, and any other kind is
        /// written back unchanged.
        /// </summary>
        public JsonNode? Geb;
        public override string ToString() => $"Kurve {Id}";
    }

    public readonly int Year;
    public readonly int AvNr;

    /// <summary>
    /// Null until Load succeeds; BuildData starts from its clone, and each successful save replaces
    /// it.
    /// </summary>
    private BillingData? Data;
    private List<PaymentRow> Payments = [];
    private List<Curve> Curves = [];
    /// <summary>
    /// Starts true so nothing is editable before Load has read the variant.
    /// </summary>
    private bool IsReadOnly = true;
    private bool Filling = false;

    public ChartWindow(int year, int avnr)
    {
        Year = year;
        AvNr = avnr;
        InitializeComponent();
        // Loading waits for Loaded so that the grids and chart exist before they are filled.
        Loaded += async (_, _) => await Load();
    }

    private static string Format(decimal d) => d.ToString(CultureInfo.CurrentCulture);

    /// <summary>
    /// Keys look like "73.5oe": key[..^2] drops the suffix, the number is read invariantly and
    /// shown in the current culture, so "73.5oe" becomes "73,5" in a German culture.
    /// </summary>
    private static string OeText(string key) => double.Parse(key[..^2], CultureInfo.InvariantCulture).ToString(CultureInfo.CurrentCulture);

    /// <summary>
    /// The group separator is removed first so that a number typed with grouping still parses.
    /// </summary>
    private static bool TryParse(string text, out decimal d) =>
        decimal.TryParse(text.Replace(Utils.GroupSeparator, ""), NumberStyles.Number, CultureInfo.CurrentCulture, out d);

    private async Task Load()
    {
        using var ctx = new AppDbContext();
        var v = await ctx.PaymentVariants.FindAsync(Year, AvNr);
        if (v == null)
        {
            Close();
            return;
        }
        Title = $"{v.Name} ({Year}) - Elwig";
        IsReadOnly = !v.TestVariant;
        try
        {
            Data = BillingData.FromJson(v.Data);
        }
        catch (Exception ex)
        {
            InteractionService.ShowException("Auszahlungsvariante", "Die Variantendaten sind ungültig", ex);
            Close();
            return;
        }

        // A price for all varieties is shown under the key "*".
        Payments = Data.Data["payment"] switch
        {
            JsonObject map => map.Select(e => new PaymentRow { Key = e.Key, Value = ValueText(e.Value) }).ToList(),
            JsonNode n => [new PaymentRow { Key = "*", Value = ValueText(n) }],
            null => [],
        };
        // Array entries that are not objects are skipped. A flat curve comes back from BuildData
        // as a one-point object with the key "73oe".
        Curves = (Data.Data["curves"] as JsonArray ?? []).OfType<JsonObject>().Select(c => new Curve
        {
            Id = c["id"]!.GetValue<int>(),
            // A flat curve (a single number) is one point, which is flat as well.
            Points = c["data"] is JsonObject pts
                ? pts.Select(p => new PointRow { Oe = OeText(p.Key), Price = Format(p.Value!.GetValue<decimal>()) }).ToList()
                : [new PointRow { Oe = "73", Price = Format(c["data"]!.GetValue<decimal>()) }],
            Geb = c["geb"]?.DeepClone(),
        }).ToList();

        PaymentList.ItemsSource = Payments;
        CurveList.ItemsSource = Curves;
        PaymentList.IsReadOnly = IsReadOnly;
        PointList.IsReadOnly = IsReadOnly;
        AddCurveButton.IsEnabled = !IsReadOnly;
        DeleteCurveButton.IsEnabled = !IsReadOnly;
        LinearIncreaseButton.IsEnabled = !IsReadOnly;
        BoundInput.IsReadOnly = IsReadOnly;
        // Selecting index 0 raises the selection handler, which fills the points and draws the
        // chart; with no curves the handler is called directly to clear and disable the curve
        // inputs.
        if (Curves.Count > 0)
            CurveList.SelectedIndex = 0;
        else
            CurveList_SelectionChanged(null, null);
    }

    /// <summary>
    /// A number is formatted for display, any other node is read as a string, and null gives an
    /// empty text.
    /// </summary>
    private static string ValueText(JsonNode? n) =>
        n?.GetValueKind() == JsonValueKind.Number ? Format(n.GetValue<decimal>()) : n?.GetValue<string>() ?? "";

    private Curve? SelectedCurve => CurveList.SelectedItem as Curve;

    private void CurveList_SelectionChanged(object? sender, SelectionChangedEventArgs? evt)
    {
        // Setting BoundInput.Text below raises TextChanged; the flag keeps that handler from
        // overwriting Geb or enabling Save.
        Filling = true;
        var c = SelectedCurve;
        PointList.ItemsSource = c?.Points;
        PointList.IsEnabled = c != null;
        // Only a number (added to the curve) is edited here; a bound curve with its own points is
        // kept as it is.
        BoundInput.Text = c?.Geb?.GetValueKind() == JsonValueKind.Number ? Format(c.Geb.GetValue<decimal>()) : "";
        // Only a missing or numeric geb can be edited; any other form is shown disabled and kept.
        BoundInput.IsEnabled = c != null && (c.Geb == null || c.Geb.GetValueKind() == JsonValueKind.Number);
        Filling = false;
        UpdateChart();
    }

    private void SetChanged()
    {
        // In a read-only variant Save stays off however much is changed.
        if (Filling) return;
        SaveButton.IsEnabled = !IsReadOnly;
    }

    private void PaymentList_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs evt)
    {
        SetChanged();
    }

    private void PointList_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs evt)
    {
        SetChanged();
        // The edited value reaches the row only after this event.
        Dispatcher.BeginInvoke(UpdateChart);
    }

    private void BoundInput_TextChanged(object sender, TextChangedEventArgs evt)
    {
        if (Filling || SelectedCurve is not Curve c) return;
        // Empty, unparsable or zero text removes geb, so BuildData leaves the key out entirely.
        c.Geb = TryParse(BoundInput.Text, out var d) && d != 0 ? JsonValue.Create(d) : null;
        SetChanged();
        UpdateChart();
    }

    private void AddCurveButton_Click(object sender, RoutedEventArgs evt)
    {
        // The new id is one above the highest, so ids stay unique after deletions: with ids 0 and
        // 2 the new curve gets 3.
        var c = new Curve { Id = Curves.Count == 0 ? 0 : Curves.Max(c => c.Id) + 1 };
        Curves.Add(c);
        CurveList.Items.Refresh();
        CurveList.SelectedItem = c;
        SetChanged();
    }

    private void DeleteCurveButton_Click(object sender, RoutedEventArgs evt)
    {
        if (SelectedCurve is not Curve c) return;
        // Only a price value exactly equal to "curve:{Id}" counts as a use of this curve.
        if (Payments.Any(p => p.Value == $"curve:{c.Id}"))
        {
            InteractionService.ShowWarning("Kurve löschen", $"Die Kurve {c.Id} wird noch verwendet!");
            return;
        }
        Curves.Remove(c);
        CurveList.Items.Refresh();
        // With no curves left the index becomes -1, so nothing is selected and the handler clears
        // the inputs.
        CurveList.SelectedIndex = Curves.Count - 1;
        SetChanged();
    }

    /// <summary>
    /// Raises the selected curve linearly between the first and the last selected point, by the
    /// dialog's price per °Oe (BillingData.LinearIncrease).
    /// </summary>
    private void LinearIncreaseButton_Click(object sender, RoutedEventArgs evt)
    {
        if (SelectedCurve is not Curve c) return;
        // Commits a pending cell edit so that its value is in the rows before the selection is
        // read.
        PointList.CommitEdit(DataGridEditingUnit.Row, true);
        var selected = PointList.SelectedItems.OfType<PointRow>().ToList();
        // Selected rows go through GetPoints, so rows that do not parse drop out; the lowest and
        // highest Oe bound the increase.
        var range = GetPoints(new Curve { Points = selected }).Select(p => p.Oe).ToList();
        if (range.Count < 2)
        {
            InteractionService.ShowWarning("Lineare Preiserhöhung", "Bitte zuerst den Bereich (mindestens zwei Punkte) in der Liste auswählen!");
            return;
        }
        var dialog = new LinearPriceIncreaseDialog { Owner = this };
        if (dialog.ShowDialog() != true) return;
        JsonNode curve;
        try
        {
            // Works on a copy built from the current edits, so a failure leaves the rows
            // untouched; only the chosen curve's points are taken back.
            var data = BillingData.FromJson(BuildData().ToJsonString());
            data.LinearIncrease(c.Id, range.Min(), range.Max(), (decimal)dialog.Price);
            curve = (data.Data["curves"] as JsonArray)!.First(n => n?["id"]?.GetValue<int>() == c.Id)!;
        }
        catch (Exception ex)
        {
            InteractionService.ShowWarning("Lineare Preiserhöhung", ex.Message);
            return;
        }
        c.Points = ((JsonObject)curve["data"]!).Select(p => new PointRow { Oe = OeText(p.Key), Price = Format(p.Value!.GetValue<decimal>()) }).ToList();
        PointList.ItemsSource = c.Points;
        SetChanged();
        UpdateChart();
    }

    private void ChartImage_SizeChanged(object sender, SizeChangedEventArgs evt)
    {
        UpdateChart();
    }

    private IEnumerable<(double Oe, decimal Price)> GetPoints(Curve c) => c.Points
        .Select(p => (Ok: double.TryParse(p.Oe, NumberStyles.Float, CultureInfo.CurrentCulture, out var oe) & TryParse(p.Price, out var price), oe, price))
        .Where(p => p.Ok)
        .Select(p => (p.oe, p.price))
        .OrderBy(p => p.oe);

    /// <summary>
    /// Draws the selected curve (and its bound prices) with ScottPlot into the image.
    /// </summary>
    private void UpdateChart()
    {
        var c = SelectedCurve;
        var width = (int)ChartImage.ActualWidth;
        // A chart under 50 pixels in either direction is not drawn, for example before layout has
        // run.
        var height = (int)((FrameworkElement)ChartImage.Parent).ActualHeight;
        if (c == null || width < 50 || height < 50)
        {
            ChartImage.Source = null;
            return;
        }
        // Points are sorted by Oe, so the line runs from left to right.
        var points = GetPoints(c).ToList();
        var plot = new ScottPlot.Plot();
        plot.XLabel("°Oe");
        plot.YLabel("€/kg");
        if (points.Count > 0)
        {
            var s = plot.Add.Scatter(points.Select(p => p.Oe).ToArray(), points.Select(p => (double)p.Price).ToArray());
            s.LegendText = "Preis";
            if (c.Geb?.GetValueKind() == JsonValueKind.Number)
            {
                var geb = (double)c.Geb.GetValue<decimal>();
                // The bound line is the price plus geb at each point: 0.50 with geb 0.10 gives
                // 0.60.
                var b = plot.Add.Scatter(points.Select(p => p.Oe).ToArray(), points.Select(p => (double)p.Price + geb).ToArray());
                b.LegendText = "Preis gebunden";
                plot.ShowLegend();
            }
        }
        using var stream = new MemoryStream(plot.GetImageBytes(width, height, ScottPlot.ImageFormat.Png));
        var image = new BitmapImage();
        image.BeginInit();
        // OnLoad reads the whole PNG during EndInit, so the stream can be disposed when the method
        // ends.
        image.CacheOption = BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        ChartImage.Source = image;
    }

    /// <summary>
    /// The variant data with the prices and curves as edited.
    /// </summary>
    private JsonObject BuildData()
    {
        var data = (JsonObject)Data!.Data.DeepClone();
        // Rows with a blank key are dropped, both here and in the save check.
        var rows = Payments.Where(p => p.Key.Trim().Length > 0).ToList();
        // A value that parses becomes a number; anything else is kept as trimmed text, such as
        // "curve:2".
        JsonNode? PaymentValue(string text) => TryParse(text, out var d) ? JsonValue.Create(d) : JsonValue.Create(text.Trim());
        // A single "*" row is written as a bare value, the form Load maps back to "*"; "*"
        // together with other keys goes into the map.
        if (rows.Count == 1 && rows[0].Key.Trim() == "*")
        {
            data["payment"] = PaymentValue(rows[0].Value);
        }
        else
        {
            var map = new JsonObject();
            foreach (var p in rows)
                map[p.Key.Trim()] = PaymentValue(p.Value);
            data["payment"] = map;
        }
        var curves = new JsonArray();
        foreach (var c in Curves)
        {
            var points = new JsonObject();
            foreach (var (oe, price) in GetPoints(c))
                points[$"{oe.ToString(CultureInfo.InvariantCulture)}oe"] = price;
            curves.Add(new JsonObject { ["id"] = c.Id, ["mode"] = "oe", ["data"] = points, ["geb"] = c.Geb?.DeepClone() });
            // A missing geb is removed from the object instead of being stored as null.
            if (c.Geb == null)
                ((JsonObject)curves[^1]!).Remove("geb");
        }
        data["curves"] = curves;
        return data;
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs evt)
    {
        if (Data == null) return;
        // Pending cell edits in both grids are committed so that BuildData sees them.
        PaymentList.CommitEdit(DataGridEditingUnit.Row, true);
        PointList.CommitEdit(DataGridEditingUnit.Row, true);

        var data = BuildData();
        var rows = Payments.Where(p => p.Key.Trim().Length > 0).ToList();

        // Every curve a price names must exist; the schema checks the rest.
        var ids = Curves.Select(c => $"curve:{c.Id}").ToHashSet();
        // Values are trimmed and compared with the ids that exist, so "curve:7" with no curve 7 is
        // reported.
        var missing = rows.Select(p => p.Value.Trim()).Where(v => v.StartsWith("curve:") && !ids.Contains(v)).ToList();
        string json;
        try
        {
            // Thrown inside the try so that it is shown the same way as a failed FromJson.
            if (missing.Count > 0)
                throw new ArgumentException($"Nicht vorhandene Kurven: {string.Join(", ", missing)}");
            json = data.ToJsonString();
            // Parsing the built JSON is the validation; Data changes only when it succeeds.
            Data = BillingData.FromJson(json);
        }
        catch (Exception ex)
        {
            InteractionService.ShowWarning("Auszahlungsvariante speichern", ex.Message);
            return;
        }
        try
        {
            using var ctx = new AppDbContext();
            // Updates the Data column in the database directly, without loading the variant first.
            await ctx.PaymentVariants.Where(v => v.Year == Year && v.AvNr == AvNr)
                .ExecuteUpdateAsync(s => s.SetProperty(v => v.Data, json));
            App.HintContextChange();
            // Save stays off until the next change.
            SaveButton.IsEnabled = false;
        }
        catch (Exception ex)
        {
            InteractionService.ShowDbException("Auszahlungsvariante speichern", ex);
        }
    }

    private void CloseButton_Click(object sender, RoutedEventArgs evt)
    {
        Close();
    }
}
