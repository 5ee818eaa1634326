using System;
using System.Text.Json.Nodes;

namespace Elwig.Helpers.Weighing;

/// <summary>
/// What a scale reports for one weighing. A registered weighing carries the id the scale gave it;
/// a current weight (not registered) has none.
/// </summary>
public class WeighingResult {

    public int? Weight { get; set; }
    public string? WeighingId { get; set; }
    public string? FullWeighingId { get; set; }
    public DateOnly? Date { get; set; }
    public TimeOnly? Time { get; set; }

    /// <summary>
    /// Stored as DeliveryPart.WeighingData.
    /// </summary>
    public string ToJson() {
        var obj = new JsonObject();
        if (WeighingId != null) obj["id"] = FullWeighingId ?? WeighingId;
        if (Date != null) obj["date"] = $"{Date:yyyy-MM-dd}";
        if (Time != null) obj["time"] = $"{Time:HH:mm:ss}";
        return obj.ToJsonString();
    }
}
