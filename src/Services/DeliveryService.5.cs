using Elwig.Helpers;
using Elwig.Helpers.Export;
using Elwig.Models.Dtos;
using Elwig.Models.Entities;
using Elwig.ViewModels;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;

namespace Elwig.Services
{
    public static partial class DeliveryService
    {
        public enum ExportSubject
        {
            FromFilters,
            FromToday,
            FromSeason,
            FromSeasonAndBranch,
            Selected,
        };

        /// <summary>
        /// Returns the full key of every delivery part that the admin filters in vm select, in
        /// query order; an empty filter result gives an empty array.
        /// </summary>
        public static async Task<(int Year, int DId, int DPNr)[]> GetDeliveryPartKeys(DeliveryAdminViewModel vm)
        {
            using var ctx = new AppDbContext();
            var (_, _, dpq, _, _) = await GetFilters(vm, ctx);
            // Only the key columns are projected in SQL; the anonymous type is needed because the
            // query cannot project into value tuples, which are built in memory afterwards.
            return (await dpq.Select(p => new { p.Year, p.DId, p.DPNr }).ToListAsync()).Select(p => (p.Year, p.DId, p.DPNr)).ToArray();
        }
    }
}
