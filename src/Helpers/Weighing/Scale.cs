using System;

namespace Elwig.Helpers.Weighing;

public static class Scale {

    /// <summary>
    /// Builds and connects the driver for a configured scale; throws when that fails.
    /// </summary>
    public static IScale FromConfig(ScaleConfig config) {
        if (config.Connection?.StartsWith("serial://") != true)
            throw new ArgumentException($"Ungültige Verbindung für Waage {config.Id}: {config.Connection}");
        return config.Events ? new SerialEventScale(config) : new SerialScale(config);
    }
}
