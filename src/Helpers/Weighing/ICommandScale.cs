/*
 * Declares a scale driven by explicit asynchronous commands: reading or recording a weight,
 * emptying, granting or revoking filling clearance, and setting its clock.
 */
using System;
using System.Threading.Tasks;

namespace Elwig.Helpers.Weighing;

public interface ICommandScale : IScale, IDisposable {

    Task<WeighingResult> GetCurrentWeight(int? scaleNr = null);
    Task<WeighingResult> Weigh(int? scaleNr = null);
    Task Empty();
    Task GrantFillingClearance();
    Task RevokeFillingClearance();
    Task SetDateAndTime(DateTime dateTime);

}
