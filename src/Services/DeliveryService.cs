using Elwig.Documents;
using Elwig.Helpers;
using Elwig.Helpers.Export;
using Elwig.Models.Dtos;
using Elwig.Models.Entities;
using Elwig.Services;
using Elwig.ViewModels;
using Elwig.Windows;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using System.Windows.Controls;

namespace Elwig.Services {
    /// <summary>
    /// Provides services for managing delivery data, including exporting statistics, generating reports, and creating
    /// tooltips for deliveries.
    /// </summary>
    /// <remarks>The DeliveryService class contains static methods for bulk operations, data aggregation, and
    /// report generation related to deliveries and delivery parts. It is typically used by view models to support
    /// administrative tasks such as exporting statistics or generating tooltips for UI display.</remarks>
    public static partial class DeliveryService {
        /// <summary>
        /// Exports delivery locality statistics to an OpenDocument spreadsheet (.ods) file based on the criteria
        /// specified by the provided ViewModel.
        /// </summary>
        /// <param name="vm">The ViewModel that provides the filters and context for which delivery parts to include in the statistics.</param>
        /// <param name="subject">The subject of the export operation; only all filtered deliveries are supported.</param>
        /// <exception cref="ArgumentException">Thrown if the specified subject is not supported for export.</exception>
        public static async Task GenerateLocalityStatistics(this DeliveryAdminViewModel vm, ExportSubject subject) {
            using var ctx = new AppDbContext();

            List<string> filterNames = [];

            IQueryable<DeliveryPart> query;
            // Only ExportSubject.FromFilters is accepted here; every other subject throws.
            if (subject == ExportSubject.FromFilters) {
                (var filters, var _, var deliveryParts, var _, var noMainVarietyFilterNames) = await vm.GetFilters(ctx);

                query = deliveryParts;

                filterNames.AddRange(filters);
            } else
                throw new ArgumentException("Invalid value for ExportSubject");

            string title = "Lieferstatistik pro Ort";

            // A null file name means the user cancelled the save dialog, and in that case nothing
            // is exported. The ods file is then built on the foreground.
            var filename = InteractionService.SaveFile(title, $"Lieferstatistik-{vm.FilterSeason ?? Utils.CurrentLastSeason}", "ods");
            if (filename == null)
                return;

            await Utils.RunForeground(async () => {
                using OdsFile ods = new(filename);
                var tbl = await WineLocalityStatisticsData.FromQuery(query, filterNames);
                await ods.AddTable(tbl, true);
            });
        }

        /// <summary>
        /// Generates a depreciation list document for deliveries based on the specified filters and export mode.
        /// </summary>
        /// <remarks>The method applies season and type filters from the provided view model to determine
        /// which deliveries are included in the list. The resulting document can be exported, printed, or saved to
        /// disk, depending on the selected mode. No result is returned; all output is handled internally or saved to a
        /// file as specified.</remarks>
        /// <param name="vm">The view model containing the filter criteria used to select deliveries for the list.</param>
        /// <param name="subject">The subject of the export, indicating which set of deliveries to include in the list.</param>
        /// <param name="mode">The export mode that determines how the generated list is handled (for example, export, print, or save to file).</param>
        /// <exception cref="ArgumentException">Thrown if the specified subject is not supported for depreciation list generation.</exception>
        public static async Task GenerateDeliveryDepreciationList(this DeliveryAdminViewModel vm, ExportSubject subject, ExportMode mode) {
            using var ctx = new AppDbContext();

            List<string> filterNames = [];

            IQueryable<DeliveryPart> query;
            if (subject == ExportSubject.FromFilters) {
                (var filters, var _, var deliveryParts, var _, var noMainVarietyFilterNames) = await vm.GetFilters(ctx);

                query = deliveryParts;

                filterNames.AddRange(filters);
            } else if (subject == ExportSubject.FromSeason) {
                // When no season filter is set, the current last season is used. The same year
                // appears in the suggested file name.
                var year = vm.FilterSeason ?? Utils.CurrentLastSeason;
                query = ctx.DeliveryParts.Where(p => p.Year == year);
                filterNames.Add($"{year}");
            } else
                throw new ArgumentException("Invalid value for ExportSubject");

            // The list is limited to parts with quality WEI. Parts are ordered by member, then
            // date, time, delivery note number, and part number, so the parts of each member stay
            // together in delivery order.
            query = query
                .Where(p => p.QualId == "WEI")
                .OrderBy(p => p.Delivery.MgNr).ThenBy(p => p.Delivery.DateString).ThenBy(p => p.Delivery.TimeString).ThenBy(p => p.Delivery.LsNr).ThenBy(p => p.DPNr);

            // The "abgewertet" filter label is removed from the names shown in the list title.
            filterNames.Remove("abgewertet");

            if (mode == ExportMode.SaveList) {
                string title = DeliveryDepreciationList.Name;
                string filename = InteractionService.SaveFile(title, $"{DeliveryDepreciationList.Name}-{vm.FilterSeason ?? Utils.CurrentLastSeason}", "ods");
                if (filename == null)
                    return;

                await Utils.RunForeground(async () => {
                    using OdsFile ods = new(filename);
                    var tbl = await DeliveryJournalData.FromQuery(query, filterNames);
                    // FullName and Name are set after FromQuery builds the table, so the list name
                    // and the sheet name take the place of whatever the data provided.
                    tbl.FullName = DeliveryDepreciationList.Name;
                    tbl.Name = "Gesamt";
                    await ods.AddTable(tbl, true);

                    // After the total sheet, one sheet is added for each of the own branches, each
                    // filtered by that branch's ZwstId. All sheets go into the same ods file.
                    var branches = await ctx.FetchBranches(onlyOwnBranch: true).ToListAsync();
                    foreach (var branch in branches) {
                        tbl = await DeliveryJournalData.FromQuery(query.Where(p => p.Delivery.ZwstId == branch.ZwstId), filterNames);
                        tbl.FullName = DeliveryDepreciationList.Name;
                        tbl.Name = branch.Name;
                        await ods.AddTable(tbl, true);
                    }
                });
            } else {
                await Utils.RunForeground(async () => {
                    using var doc = new DeliveryDepreciationList(string.Join(" / ", filterNames), await DeliveryJournalData.FromQuery(query, filterNames));
                    await Utils.ExportDocument(doc, mode);
                });
            }
        }

        /// <summary>
        /// Generates a delivery data list based on the specified criteria and exports it as an ODS file.
        /// </summary>
        /// <param name="vm">The view model containing the filter settings for which deliveries to include in the export.</param>
        /// <param name="subject">The subject of the export, indicating whether to include all deliveries or only those from a specific season.</param>
        /// <param name="mode">The export mode; the list is always saved as an ODS file.</param>
        /// <exception cref="ArgumentException">Thrown if the specified subject is not supported for export.</exception>
        public static async Task GenerateDeliveryDataList(this DeliveryAdminViewModel vm, ExportSubject subject, ExportMode mode) {
            using var ctx = new AppDbContext();

            List<string> filterNames = [];

            IQueryable<DeliveryPart> query;
            if (subject == ExportSubject.FromFilters) {
                (var filters, var _, var deliveryParts, var _, var noMainVarietyFilterNames) = await vm.GetFilters(ctx);

                query = deliveryParts;

                filterNames.AddRange(filters);
            } else if (subject == ExportSubject.FromSeason) {
                var year = vm.FilterSeason ?? Utils.CurrentLastSeason;
                query = ctx.DeliveryParts.Where(p => p.Year == year);
                filterNames.Add($"{year}");
            } else
                throw new ArgumentException("Invalid value for ExportSubject");

            // The order is member, then sort, attribute, and cultivation, so that rows for the
            // same member and variety come out next to each other in both sheets.
            query = query
                .OrderBy(p => p.Delivery.MgNr).ThenBy(p => p.SortId).ThenBy(p => p.AttrId).ThenBy(p => p.CultId);

            var filename = InteractionService.SaveFile("Liefermengen", "Liefermengen", "ods");
            if (filename == null)
                return;

            await Utils.RunForeground(async () => {
                using OdsFile ods = new(filename);
                // Both sheets come from the same query: the first has per-member totals, the
                // second has the same figures broken down by variety.
                var tblTotal = await MemberDeliveryData.FromQuery(query, filterNames);
                var tbl = await MemberDeliveryPerVarietyData.FromQuery(query, filterNames);
                await ods.AddTable(tblTotal, true);
                await ods.AddTable(tbl, true);
            });
        }

        private static void AddWeightToolTipRow(Grid grid, int row, string? h1, string? h2, string? h3, int weight, int? total1, int? total2, int total3, string? type) {
            bool bold = h3 == null;
            // R and W types get red and green text; any other type keeps the default colour.
            var color = type switch {
                "R" => System.Windows.Media.Brushes.Firebrick,
                "W" => System.Windows.Media.Brushes.ForestGreen,
                _ => null,
            };
            // The label spans the columns of the header levels that are absent. Example: with only
            // h1 set it spans columns 0–2, and with h1 and h2 set it spans two columns. Rows that
            // have h3 are detail rows and are not bold.
            if (h1 != null)
                grid.AddToolTipCell($"{h1}:", row, 0, colspan: h2 == null ? (h3 == null ? 3 : 2) : 1, bold: bold, color: color);
            if (h2 != null)
                grid.AddToolTipCell($"{h2}:", row, 1, colspan: h3 == null ? 2 : 1, bold: bold, color: color);
            if (h3 != null)
                grid.AddToolTipCell($"{h3}:", row, 2, bold: bold, color: color);
            grid.AddToolTipCell($"{weight:N0} kg", row, 3, right: true, bold: bold, color: color);
            // A share is shown only when its total is non-zero, to avoid dividing by zero;
            // otherwise the cell is left empty. Example: 1,250 kg of a 5,000 kg total shows as
            // 25.0 %.
            if (total1 != null && total1 != 0)
                grid.AddToolTipCell($"{weight * 100.0 / total1:N1} %", row, 4, right: true, bold: bold, color: color);
            if (total2 != null && total2 != 0)
                grid.AddToolTipCell($"{weight * 100.0 / total2:N1} %", row, 5, right: true, bold: bold, color: color);
            if (total3 != 0)
                grid.AddToolTipCell($"{weight * 100.0 / total3:N1} %", row, 6, right: true, bold: bold, color: color);
        }

        private static void AddGradationToolTipRow(Grid grid, int row, string? h1, string? h2, string? h3, double min, double avg, double max, string? type) {
            bool bold = h3 == null;
            var color = type switch {
                "R" => System.Windows.Media.Brushes.Firebrick,
                "W" => System.Windows.Media.Brushes.ForestGreen,
                _ => null,
            };
            if (h1 != null)
                grid.AddToolTipCell($"{h1}:", row, 0, colspan: h2 == null ? (h3 == null ? 3 : 2) : 1, bold: bold, color: color);
            if (h2 != null)
                grid.AddToolTipCell($"{h2}:", row, 1, colspan: h3 == null ? 2 : 1, bold: bold, color: color);
            if (h3 != null)
                grid.AddToolTipCell($"{h3}:", row, 2, bold: bold, color: color);
            grid.AddToolTipCell($"{min:N1}°", row, 3, right: true, bold: bold, color: color);
            grid.AddToolTipCell($"{avg:N1}°", row, 4, right: true, bold: bold, color: color);
            grid.AddToolTipCell($"{max:N1}°", row, 5, right: true, bold: bold, color: color);
        }

        private static string? GetGroupName(params string?[] parts) {
            // Returns null only when every part is null; otherwise the non-null parts are joined
            // with " / ", for example ("A", null, "C") gives "A / C".
            return parts.All(p => p == null) ? null : string.Join(" / ", parts.Where(p => p != null));
        }

        /// <summary>
        /// Displays a tooltip containing delivery weight and gradation information in a compact grid layout.
        /// </summary>
        /// <param name="weightData">An array of tuples representing weight data rows, where each tuple contains grouping names or identifiers,
        /// the weight value, and optional total values, along with the qual type.</param>
        /// <param name="gradationData">An array of tuples representing gradation data rows, containing grouping names, the minimum,
        /// average and maximum values, and the qual type.</param>
        /// <returns>A tuple containing two grids: the first grid displays weight data, and the second grid displays gradation
        /// data.</returns>
        public static (Grid weightGrid, Grid gradationGrid) GenerateToolTip((string? name, string? name2, string? name3, int weight, int? total1, int? total2, int total3, string? type)[] weightData, (string? name, string? name2, string? name3, double min, double avg, double max, string? type)[] gradationData) {
            Grid weightGrid = new() { ColumnDefinitions = {
                        new() { Width = new(10) },
                        new() { Width = new(10) },
                        new() { Width = new(80) },
                        new() { Width = new(80) },
                        new() { Width = new(50) },
                        new() { Width = new(50) },
                        new() { Width = new(50) },
                    }
                };
            int row = 0;
            foreach (var w in weightData) {
                // A row with no second or third name is a total row. A blank row is left before
                // each one except the very first, to separate the groups. Example: rows A/x, A/y,
                // then total B are placed on rows 0, 1, and 3.
                if (row != 0 && w.name2 == null && w.name3 == null)    // Row with total value
                    ++row;
                AddWeightToolTipRow(weightGrid, row++, w.name, w.name2, w.name3, w.weight, w.total1, w.total2, w.total3, w.type);
            }

            Grid gradationGrid = new() { ColumnDefinitions = {
                        new() { Width = new(10) },
                        new() { Width = new(10) },
                        new() { Width = new(80) },
                        new() { Width = new(35) },
                        new() { Width = new(35) },
                        new() { Width = new(35) },
                    }
                };
            gradationGrid.AddToolTipCell("Min.", 0, 3, 1, false, false, true);
            gradationGrid.AddToolTipCell("⌀", 0, 4, 1, false, false, true);
            gradationGrid.AddToolTipCell("Max.", 0, 5, 1, false, false, true);
            row = 1;
            foreach (var w in gradationData) {
                // Same spacing as for weights. Row 0 holds the Min/⌀/Max headers, so data starts
                // at row 1 and a total row that comes first gets no gap.
                if (row != 1 && w.name2 == null && w.name3 == null)    // Row with total value
                    ++row;
                AddGradationToolTipRow(gradationGrid, row++, w.name, w.name2, w.name3, w.min, w.avg, w.max, w.type);
            }

            return (weightGrid, gradationGrid);
        }

        /// <summary>
        /// Permanently removes the delivery with the specified LsNr (LieferscheinNummer) from the database.
        /// </summary>
        /// <param name="lsnr">The LsNr (delivery note number) or identifier of the delivery to delete. Cannot be null or empty.</param>
        public static async Task DeleteDelivery(string lsnr) {
            await Task.Run(async () => {
                using var ctx = new AppDbContext();
                // ExecuteDeleteAsync sends the DELETE straight to the database without using the
                // change tracker. SaveChangesAsync therefore has nothing to save. If no delivery
                // has this LsNr, nothing is deleted and no error is raised.
                await ctx.Deliveries.Where(d => d.LsNr == lsnr).ExecuteDeleteAsync();

                await ctx.SaveChangesAsync();
            });
        }

        /// <summary>
        /// Asynchronously retrieves a collection of delivery IDs based on the current filter criteria in the specified
        /// view model.
        /// </summary>
        /// <param name="vm">The view model containing the filter settings used to determine which delivery parts are included in the
        /// result.</param>
        /// <returns>A task that represents the asynchronous operation. The task result contains an array of tuples, each
        /// identifying a delivery part by its identifier, delivery identifier, and delivery part number.</returns>
        /// <exception cref="Exception">Thrown if the user cancels confirming filters.</exception>
        public static async Task<(int, int, int)[]> GetDidsFromFilters(this DeliveryAdminViewModel vm) {
            using var ctx = new AppDbContext();
            // The loading dialog is closed before the confirmation prompt so the prompt is not
            // blocked or hidden. If GetFilters throws, CloseLoadingDialog is never called.
            DialogService.ShowLoadingDialog("Daten werden geladen...", parent: typeof(Windows.DeliveryAdminWindow));

            var (filterNames, deliveries, deliveryParts, filter, noMainVarietyFilterNames) = await vm.GetFilters(ctx);

            DialogService.CloseLoadingDialog();

            // Throwing rather than returning aborts the whole bulk action in the caller, which
            // shows the exception. Callers cannot tell a cancel from a real error.
            if (!InteractionService.AskContinue("Filterkriterien bestätigen", $"Bitte bestätigen Sie die gewählten Filterkriterien:\n \t{string.Join("\n\t", filterNames)}\n\nDanach  wird die Aktion angewendet."))
                throw new Exception();

            return await Task.Run(async () => {
                // Each tuple is (year, did, dpnr), the composite key of a delivery part. The bulk
                // updates depend on this order.
                var dids = await deliveryParts
                    .Select(p => ValueTuple.Create(p.Year, p.DId, p.DPNr)).ToArrayAsync();

                return dids;
            });
        }

        /// <summary>
        /// Sets the specified attribute for all delivery parts matching the current filter criteria.
        /// </summary>
        /// <remarks>This method performs a bulk update on delivery parts that match the current filter
        /// criteria. A confirmation dialog is presented to the user before making changes. The update is applied to
        /// delivery part records and is asynchronous. Only records matching both year and identifier are
        /// affected.</remarks>
        /// <param name="vm">The view model containing the current filter criteria used to select which delivery parts to update.</param>
        /// <param name="attributeName">The name of the attribute to set for the matching delivery parts. If <see langword="null"/>, the attribute
        /// will be cleared from each matching delivery part.</param>
        public static async Task BulkSetAttribute(this DeliveryAdminViewModel vm, string attributeName) {
            try {
                string attrid;
                if (attributeName == null)
                    attrid = "NULL";
                else {
                    using var ctx = new AppDbContext();
                    var attr = await ctx.WineAttributes.Where(a => a.Name == attributeName).SingleAsync();
                    // Single quotes in the id are doubled because the id is written into the SQL
                    // text as a string literal. SingleAsync throws if the name matches no
                    // attribute or more than one, and the outer catch shows that error.
                    attrid = $"'{attr.AttrId.Replace("'", "''")}'";
                }

                // This asks to confirm the filters and throws if the user declines; that exception
                // reaches the catch below and is shown as an error. The second prompt after it
                // confirms the number of parts.
                var dids = (await vm.GetDidsFromFilters()).ToArray();
                if (!InteractionService.AskContinue("Massenaktion: Attribut setzen", $"Soll wirklich für {dids.Length:N0} Teillieferung(en) das Attribut\n'{attributeName}' gesetz werden?"))
                    return;

                await Utils.RunForeground(async () => {
                    using (var cnx = await AppDbContext.ConnectAsync()) {
                        // The statement is built as text because it runs on a raw connection, not
                        // through EF. With an empty dids array the IN list is empty. The
                        // connection is disposed before the context-change hint so the write is
                        // closed before other views reload.
                        await cnx.ExecuteBatch($"UPDATE delivery_part SET attrid = {attrid}\nWHERE (year, did, dpnr) IN ({string.Join(", ", dids.Select(d => $"({d.Item1},{d.Item2},{d.Item3})"))})");
                    }

                    App.HintContextChange();
                });
            } catch (Exception ex) {
                InteractionService.ShowException(ex);
            }
        }

        /// <summary>
        /// Asynchronously adds the specified modifier to all delivery records matching the current filter criteria in
        /// the provided view model.
        /// </summary>
        /// <remarks>The user is prompted for confirmation before any changes are made. The view model's
        /// filter state is not modified by this method.</remarks>
        /// <param name="vm">The view model containing the current filter criteria used to determine which delivery records are
        /// affected.</param>
        /// <param name="modifierName">The exact name of the modifier to add to each matching delivery record. Cannot be null or empty.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public static async Task BulkAddModifier(this DeliveryAdminViewModel vm, string modifierName) {
            try {
                string modid;
                using (var ctx = new AppDbContext()) {
                    var mod = await ctx.Modifiers.Where(a => a.Name == modifierName).FirstAsync();
                    // FirstAsync throws if no modifier has this name. When several have the same
                    // name, the first one returned is used. Quotes are doubled because the id is
                    // written into the SQL as a literal.
                    modid = $"'{mod.ModId.Replace("'", "''")}'";
                }

                var dids = (await vm.GetDidsFromFilters()).ToArray();
                if (!InteractionService.AskContinue("Massenaktion: Zu-/Abschlag hinzufügen", $"Soll wirklich für {dids.Length:N0} Teillieferung(en) der Zu-/Abschlag\n'{modifierName}' hinzugefügt werden?"))
                    return;

                await Utils.RunForeground(async () => {
                    using var cnx = await AppDbContext.ConnectAsync();

                    // Removes a leftover table named result, which is needed because CREATE TEMP
                    // TABLE below fails if that name already exists on this connection.
                    await cnx.ExecuteBatch($"\nDROP TABLE IF EXISTS result; -- until v1.2.0");

                    // The ids are loaded into a temp table so the statements below can join on it
                    // instead of repeating the literal id list in each one.
                    await cnx.ExecuteBatch($"\nCREATE TEMP TABLE result (year INTEGER NOT NULL, did INTEGER NOT NULL, dpnr INTEGER NOT NULL);");
                    // Fails if the filters matched nothing: with an empty dids array the VALUES
                    // list is empty, the batch throws, and the outer catch shows the error. The
                    // ids are integers from the database, so they can be written into the SQL text
                    // directly.
                    await cnx.ExecuteBatch($"\nINSERT INTO result (year, did, dpnr) VALUES {string.Join(", ", dids.Select(d => $"({d.Item1},{d.Item2},{d.Item3})"))};");
                    // Only parts still present in delivery_part are inserted, so ids whose part
                    // has been deleted since the ids were fetched are skipped. NOT EXISTS skips
                    // parts that already carry this modifier, and ON CONFLICT DO NOTHING also
                    // drops rows hitting any other unique constraint, so a repeated run adds
                    // nothing twice. New rows start with applied = FALSE.
                    await cnx.ExecuteBatch(@$"
INSERT INTO delivery_part_mod (year, did, dpnr, modid, applied)
SELECT p.year, p.did, p.dpnr, {modid}, FALSE
 FROM delivery_part p JOIN result r ON (p.year, p.did, p.dpnr) = (r.year, r.did, r.dpnr)
WHERE NOT EXISTS (SELECT * FROM delivery_part_mod m
 WHERE m.year = r.year AND m.did = r.did AND m.dpnr = r.dpnr AND m.modid = {modid})
ON CONFLICT DO NOTHING");

                    // Dropped explicitly so a later bulk action on the same connection can create
                    // result again. If an earlier statement throws, this line is not reached and
                    // the drop above covers the next run.
                    await cnx.ExecuteBatch($"\nDROP TABLE result;");

                    App.HintContextChange();
                });
            } catch (Exception ex) {
                InteractionService.ShowException(ex);
            }
        }

        /// <summary>
        /// Removes the modifier with the specified name from all delivery records matching the current filter criteria.
        /// </summary>
        /// <remarks>This method performs a bulk update on all deliveries that match the current filter
        /// settings in the provided view model. The modifier is removed if present; otherwise, no changes are made for
        /// that delivery. The user is prompted for confirmation before making changes.</remarks>
        /// <param name="vm">The view model containing the current filter criteria used to determine which deliveries are affected.</param>
        /// <param name="modifierName">The exact name of the modifier to remove from the filtered deliveries. Cannot be null or empty.</param>
        /// <returns>A task that represents the asynchronous operation.</returns>
        public static async Task BulkRemoveModifier(this DeliveryAdminViewModel vm, string modifierName) {
            try {
                string modid;
                using (var ctx = new AppDbContext()) {
                    var mod = await ctx.Modifiers.Where(a => a.Name == modifierName).FirstAsync();
                    // Same lookup as in BulkAddModifier, so the same rules apply: an unknown name
                    // throws and quotes are doubled.
                    modid = $"'{mod.ModId.Replace("'", "''")}'";
                }

                var dids = (await vm.GetDidsFromFilters()).ToArray();
                if (!InteractionService.AskContinue("Massenaktion: Zu-/Abschlag entfernen", $"Soll wirklich für {dids.Length:N0} Teillieferung(en) der Zu-/Abschlag\n'{modifierName}' entfernt werden?"))
                    return;

                await Utils.RunForeground(async () => {
                    using var cnx = await AppDbContext.ConnectAsync();

                    await cnx.ExecuteBatch($"\nDROP TABLE IF EXISTS result; -- until v1.2.0");

                    await cnx.ExecuteBatch($"\nCREATE TEMP TABLE result (year INTEGER NOT NULL, did INTEGER NOT NULL, dpnr INTEGER NOT NULL);");
                    await cnx.ExecuteBatch($"\nINSERT INTO result (year, did, dpnr) VALUES {string.Join(", ", dids.Select(d => $"({d.Item1},{d.Item2},{d.Item3})"))};");
                    // Only rows with applied false are deleted; a modifier already marked applied
                    // stays on the part even though the confirmation counted it. The EXISTS join
                    // limits deletion to the confirmed ids that still exist in delivery_part.
                    await cnx.ExecuteBatch(@$"
DELETE FROM delivery_part_mod AS m
WHERE EXISTS (SELECT p.year, p.did, p.dpnr FROM delivery_part AS p JOIN result AS r ON (p.year, p.did, p.dpnr) = (r.year, r.did, r.dpnr)
 WHERE (p.year, p.did, p.dpnr) = (m.year, m.did, m.dpnr)) AND m.modid = {modid} AND NOT m.applied");

                    await cnx.ExecuteBatch($"\nDROP TABLE result;");

                    App.HintContextChange();
                });
            } catch (Exception ex) {
                InteractionService.ShowException(ex);
            }
        }
    }
}
