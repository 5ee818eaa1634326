using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;
using Json.Schema;

namespace Elwig.Helpers.Billing;

/// <summary>
/// The parsed, validated form of PaymentVar.Data. Only Data is saved, so every setter writes into
/// it. Layout (Resources/Schemas/PaymentVariantData.json):
/// "payment" is a price for all (number in €/kg or "curve:ID") or a map of such prices by
/// "SORTID[/ATTRID][-CULTID]"; "quality" holds the same per QualId and overrides "payment" for it;
/// "curves" are Oechsle→price curves: "data" (points "73oe": 0.50, linear in between) and an
/// optional "geb" for bound buckets (own points, or a number added to "data").
/// </summary>
public class BillingData {

    private static JsonSchema? Schema;

    /// <summary>
    /// Loads the schema the variant data is validated against, embedded in the program.
    /// </summary>
    public static Task Init() => Task.Run(LoadSchema);

    private static JsonSchema LoadSchema() {
        if (Schema != null) return Schema;
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("Elwig.Resources.Schemas.PaymentVariantData.json")!;
        using var reader = new StreamReader(stream);
        return Schema = JsonSchema.FromText(reader.ReadToEnd());
    }

    public JsonObject Data { get; }

    protected BillingData(JsonObject data) {
        Data = data;
    }

    /// <summary>
    /// Throws on text that is no JSON object or does not fit the schema; "{}" is valid.
    /// </summary>
    public static BillingData FromJson(string json) {
        var data = JsonNode.Parse(json) as JsonObject ?? throw new ArgumentException("Variantendaten sind kein JSON-Objekt");
        using var doc = JsonDocument.Parse(json);
        var res = LoadSchema().Evaluate(doc.RootElement, new() { OutputFormat = OutputFormat.List });
        if (!res.IsValid) {
            var errors = res.Details?.Where(d => d.Errors != null).SelectMany(d => d.Errors!.Select(e => $"{d.InstanceLocation}: {e.Value}")) ?? [];
            throw new ArgumentException("Ungültige Variantendaten:\n" + string.Join("\n", errors));
        }
        return new BillingData(data);
    }

    public bool ConsiderDelieryModifiers {
        get => GetBool("consider_delivery_modifiers");
        set => SetBool("consider_delivery_modifiers", value);
    }
    public bool ConsiderContractPenalties {
        get => GetBool("consider_contract_penalties");
        set => SetBool("consider_contract_penalties", value);
    }
    public bool ConsiderTotalPenalty {
        get => GetBool("consider_total_penalty");
        set => SetBool("consider_total_penalty", value);
    }
    public bool ConsiderAutoBusinessShares {
        get => GetBool("consider_auto_business_shares");
        set => SetBool("consider_auto_business_shares", value);
    }
    public bool ConsiderCustomModifiers {
        get => GetBool("consider_custom_modifiers");
        set => SetBool("consider_custom_modifiers", value);
    }
    public double NetWeightModifier {
        get => GetDouble("net_weight_modifier");
        set => SetDouble("net_weight_modifier", value);
    }
    public double GrossWeightModifier {
        get => GetDouble("gross_weight_modifier");
        set => SetDouble("gross_weight_modifier", value);
    }

    private bool GetBool(string name) => Data[name]?.GetValue<bool>() ?? false;
    private double GetDouble(string name) => Data[name]?.GetValue<double>() ?? 0;

    // Defaults (false, 0) are left out, so the data stays as short as the user wrote it.
    private void SetBool(string name, bool value) {
        if (value) Data[name] = true; else Data.Remove(name);
    }
    private void SetDouble(string name, double value) {
        if (value != 0) Data[name] = value; else Data.Remove(name);
    }

    /// <summary>
    /// Price in €/kg, or null where the variant sets none. The cultivation falls back to the key
    /// without it; bound buckets take the curve's "geb" part.
    /// </summary>
    public decimal? GetPrice(string sortid, string? attrid, string? cultid, string qualid, double oe, bool bound) {
        var key = sortid + (attrid != null ? "/" + attrid : "");
        var value = Lookup((Data["quality"] as JsonObject)?[qualid], key, cultid) ?? Lookup(Data["payment"], key, cultid);
        return value == null ? null : GetValue(value, oe, bound);
    }

    private static JsonNode? Lookup(JsonNode? payment, string key, string? cultid) {
        if (payment is not JsonObject map) return payment;
        return (cultid != null ? map[$"{key}-{cultid}"] : null) ?? map[key];
    }

    private decimal GetValue(JsonNode value, double oe, bool bound) {
        if (value.GetValueKind() == JsonValueKind.Number) return value.GetValue<decimal>();
        return CurvePrice(GetCurve(int.Parse(value.GetValue<string>()["curve:".Length..])), oe, bound);
    }

    private JsonNode GetCurve(int id) =>
        (Data["curves"] as JsonArray)?.FirstOrDefault(c => c?["id"]?.GetValue<int>() == id) ??
            throw new KeyNotFoundException($"Die Preiskurve {id} ist nicht vorhanden");

    private static decimal CurvePrice(JsonNode curve, double oe, bool bound) {
        var price = Interpolate(curve["data"]!, oe);
        if (bound && curve["geb"] is JsonNode geb)
            price = geb.GetValueKind() == JsonValueKind.Number ? price + geb.GetValue<decimal>() : Interpolate(geb, oe);
        return price;
    }

    /// <summary>
    /// The curve edit of the price chart: from fromOe to toOe the price rises by step €/kg per °Oe
    /// (LinearPriceIncreaseDialog.Price) from the price at fromOe. The points in between go, as
    /// the curve is linear between its points.
    /// </summary>
    public void LinearIncrease(int curveId, double fromOe, double toOe, decimal step, bool geb = false) {
        var curve = GetCurve(curveId);
        var part = geb ? "geb" : "data";
        decimal price = CurvePrice(curve, fromOe, geb);
        var points = curve[part] as JsonObject ?? [];
        foreach (var key in points.Select(e => e.Key).Where(k => double.Parse(k[..^2], CultureInfo.InvariantCulture) is var oe && oe >= fromOe && oe <= toOe).ToList())
            points.Remove(key);
        points[$"{fromOe.ToString(CultureInfo.InvariantCulture)}oe"] = price;
        points[$"{toOe.ToString(CultureInfo.InvariantCulture)}oe"] = price + step * (decimal)(toOe - fromOe);
        if (points.Parent == null) curve[part] = points;
    }

    /// <summary>
    /// Linear between the points, flat before the first and after the last.
    /// </summary>
    private static decimal Interpolate(JsonNode curve, double oe) {
        if (curve is not JsonObject obj) return curve.GetValue<decimal>();
        var p = obj.Select(e => (Oe: double.Parse(e.Key[..^2], CultureInfo.InvariantCulture), Price: e.Value!.GetValue<decimal>()))
            .OrderBy(e => e.Oe).ToList();
        if (oe <= p[0].Oe) return p[0].Price;
        if (oe >= p[^1].Oe) return p[^1].Price;
        int i = p.FindIndex(e => e.Oe > oe);
        var (a, b) = (p[i - 1], p[i]);
        return a.Price + (b.Price - a.Price) * (decimal)((oe - a.Oe) / (b.Oe - a.Oe));
    }
}
