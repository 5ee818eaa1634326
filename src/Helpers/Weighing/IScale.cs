/*
 * Properties every scale exposes: identity, readiness, filling clearance, an optional weight limit
 * and a log path.
 */
using System;

namespace Elwig.Helpers.Weighing;

public interface IScale : IDisposable {

    string Manufacturer { get; }
    string Model { get; }
    string ScaleTerminalId { get; }
    bool IsReady { get; }

    bool HasFillingClearance { get; }

    int? WeightLimit { get; }

    string LogPath { get; }

}
