/*
 * Carries one scale result to event handlers as standard EventArgs.
 */
using System;

namespace Elwig.Helpers.Weighing;

public class WeighingEventArgs(WeighingResult result) : EventArgs {
    public WeighingResult Result { get; } = result;
}
