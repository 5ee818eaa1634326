/*
 * Checks BillingData built from hand-written JSON: malformed input must throw, and GetPrice must
 * take a price from a curve, a combined key such as GV/K or GV-BIO, or a quality entry, or give
 * null. A second test raises part of a curve with LinearIncrease, stores the data as JSON and
 * reads it back before checking prices.
 */
using System.Text.Json;
using Elwig.Helpers.Billing;

namespace Elwig.Tests;

public class BillingDataTests {

    /// <summary>
    /// The inputs are a JSON array, an object with only a payment section, and cut-off JSON; any
    /// exception type passes.
    /// </summary>
    [Theory]
    [InlineData("[]")]
    [InlineData("{\"payment\": {\"GV\": \"0.50\"}}")]
    [InlineData("{\"payment\": ")]
    public void FromJson_RefusesInvalidData(string json) {
        Assert.ThrowsAny<Exception>(() => BillingData.FromJson(json));
    }

    [Fact]
    public void GetPrice_MapsCurvesAndFallbacks() {
        var data = BillingData.FromJson("""
            {"mode": "elwig", "version": 1, "consider_delivery_modifiers": true, "net_weight_modifier": 0.03,
             "payment": {"GV": "curve:1", "GV/K": 0.80, "GV-BIO": 0.90},
             "quality": {"WEI": 0.10},
             "curves": [{"id": 1, "mode": "oe", "data": {"70oe": 0.40, "80oe": 0.60}, "geb": 0.05}]}
            """);
        // Curve 1 has the points 70 °Oe = 0.40 and 80 °Oe = 0.60. At 65 the price stays at 0.40,
        // and at 75, halfway between the points, it is 0.50. With the last argument true, the
        // curve's geb of 0.05 is added, giving 0.55.
        Assert.Equal(0.40m, data.GetPrice("GV", null, null, "QUW", 65, false));
        Assert.Equal(0.50m, data.GetPrice("GV", null, null, "QUW", 75, false));
        Assert.Equal(0.55m, data.GetPrice("GV", null, null, "QUW", 75, true));
        Assert.Equal(0.60m, data.GetPrice("GV", null, "KIP", "QUW", 90, false));
        Assert.Equal(0.90m, data.GetPrice("GV", null, "BIO", "QUW", 75, false));
        Assert.Equal(0.80m, data.GetPrice("GV", "K", null, "KAB", 75, true));
        Assert.Equal(0.10m, data.GetPrice("GV", "K", null, "WEI", 75, true));
        Assert.Null(data.GetPrice("ZW", null, null, "QUW", 75, false));

        // From 72 °Oe (0.44) up 0.01 €/kg per °Oe to 76 °Oe; the bound curve becomes points of its own
        data.LinearIncrease(1, 72, 76, 0.01m);
        data.LinearIncrease(1, 72, 76, 0.02m, geb: true);
        // As UpdatePaymentVariant stores the form's values: defaults are left out of the stored data
        data.ConsiderDelieryModifiers = false;
        data.NetWeightModifier = 0;
        Assert.DoesNotContain("consider_delivery_modifiers", JsonSerializer.Serialize(data.Data));
        Assert.DoesNotContain("net_weight_modifier", JsonSerializer.Serialize(data.Data));
        var saved = BillingData.FromJson(JsonSerializer.Serialize(data.Data));
        // At 72 °Oe the price was 0.44. At 74 it is 0.44 + 2 × 0.01 = 0.46. At 78, between 76
        // (0.48) and 80 (0.60), it is 0.54. The bound price at 74 is 0.49 + 2 × 0.02 = 0.53.
        Assert.Equal(0.46m, saved.GetPrice("GV", null, null, "QUW", 74, false));
        Assert.Equal(0.54m, saved.GetPrice("GV", null, null, "QUW", 78, false));
        Assert.Equal(0.53m, saved.GetPrice("GV", null, null, "QUW", 74, true));
    }
}
