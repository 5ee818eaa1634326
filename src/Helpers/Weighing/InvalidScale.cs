namespace Elwig.Helpers.Weighing;

/// <summary>
/// Stands in the place of a configured scale that could not be connected, so that App.Scales[i]
/// stays aligned with Config.Scales[i].
/// </summary>
public class InvalidScale(string id) : IScale {

    public string Manufacturer => "Unbekannt";
    public string Model => "Unbekannt";
    public string ScaleTerminalId { get; } = id;
    public bool IsReady => false;
    public bool HasFillingClearance => false;
    public int? WeightLimit => null;
    public string LogPath => "";

    public void Dispose() { }
}
