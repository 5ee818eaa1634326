/*
 * Event handlers for the delivery administration window, in three groups. The first group prints,
 * saves, opens or emails a delivery note for the delivery selected in the list. The second saves
 * the current filter fields to ".sav" files, or loads such a file to show, save or print journals,
 * lists and statistics. The third drives a delivery being entered or changed: new deliveries and
 * parts, devaluation, weighing and the reactions to each input control. The shared flag IsFinished
 * separates browsing from editing. Most input handlers do nothing while it is set, and the
 * browse-only actions return when it is clear.
 */
using Elwig.Controls;
using Elwig.Helpers;
using Elwig.Helpers.Export;
using Elwig.Helpers.Jobs;
using Elwig.Models.Dto;
using Elwig.Models.Entities;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using static Elwig.Windows.Shared;
using Microsoft.EntityFrameworkCore;
using CommunityToolkit.Mvvm.ComponentModel;

namespace Elwig.Windows {
    public partial class DeliveryAdminWindow : AdministrationWindow {

        /// <summary>
        /// Returns null when nothing is selected, when the selected item is not a
        /// DeliveryItemModel, or when it has no receipt or its receipt is not displayed. Otherwise
        /// it reloads the model against a fresh context and returns the same object. Changes are
        /// saved only when Refresh reports that it altered something.
        /// </summary>
        internal async Task<DeliveryItemModel?> GetSelectedDelivery() {
            var sel = DeliveryList.SelectedItem as DeliveryItemModel;
            if (sel == null || sel.Receipt == null || !sel.Receipt.IsDisplayed) return null;

            // The context is disposed when this method returns, so callers get a refreshed model
            // that is no longer tied to an open connection.
            using var db = await OpenDbConnection();
            if (sel.Refresh(db)) await db.SaveChangesAsync();
            return sel;
        }

        /// <summary>
        /// Resolves the output target with prefix "ge" and writes the delivery note there.
        /// Templates are loaded only when a template key is given; when GetPdfFileName yields null,
        /// nothing is written. Any failure is reported under the "save print data" key rather than
        /// thrown to the menu handler.
        /// </summary>
        private async Task SavePdfAndOpen(DeliveryDto dto, string? template, string? name) {
            try {
                // The file name is built from supplier, receipt and delivery numbers; supplier
                // 123, receipt 45 and delivery 2 give "GE_123_45_2.pdf".
                var eurm = await GetPdfFileName("ge", name, (template == null ? null : (await GetPdfTemplates(template))), fileName: (f) => $"GE_{dto.SuppNr}_{dto.Receipt.Number}_{dto.Number}.pdf");
                if (eurm == null) return;

                // The company plant comes from the delivery's container, and the company name and
                // owner flag come from the application settings.
                var document = new EuRmDocument(eurm.Template) {
                    CompanyPlant = new SimpleCompanyPlant(dto.Container.Plant, false, Properties.Settings.Default.CompanyName, Properties.Settings.Default.CompanyIncludesOwner),
                    FollowSeason = dto.Container.SeasonNumber,
                    IsPro = IsPro,
                };
                // The delivery data is put into the document before WritePdf renders it.
                document.SetDelivery(dto);
                eurm.WritePdf(document);
                // Only this save-and-open path calls NotifyBackup afterwards; PrintPdf below does
                // not.
                await OpenPdf(eurm.File, document.Metadata);
                NotifyBackup();
            } catch (Exception ex) { HandleException(ex, translationKey: "save print data"); }
        }

        /// <summary>
        /// Same resolution and document setup as SavePdfAndOpen, but the written file goes to the
        /// printer instead of being opened, and no backup notice follows.
        /// </summary>
        private async Task PrintPdf(DeliveryDto dto, string? template) {
            try {
                var eurm = await GetPdfFileName("ge", fileName: (f) => $"GE_{dto.SuppNr}_{dto.Receipt.Number}_{dto.Number}.pdf",
                    templates: (template == null ? null : (await GetPdfTemplates(template))));
                if (eurm == null) return;

                var document = new EuRmDocument(eurm.Template) {
                    CompanyPlant = new SimpleCompanyPlant(dto.Container.Plant, false, Properties.Settings.Default.CompanyName, Properties.Settings.Default.CompanyIncludesOwner),
                    FollowSeason = dto.Container.SeasonNumber,
                    IsPro = IsPro,
                };
                document.SetDelivery(dto);
                eurm.WritePdf(document);
                PrintPdfFile(eurm.File, document.Metadata);
            } catch (Exception ex) { HandleException(ex, translationKey: "save print data"); }
        }

        /// <summary>
        /// Each delivery-note menu handler follows the same order: clear the status, require
        /// Receipt_List permission, refresh the selected delivery, then wrap it in a DeliveryDto. A
        /// missing permission or an empty selection ends the handler silently.
        /// </summary>
        private async void Menu_DeliveryNote_Show_Click(object sender, RoutedEventArgs e) {
            try {
                StatusText = "";

                if (!HasPermission(Permission.Receipt_List)) return;

                var del = await GetSelectedDelivery();
                if (del == null) return;

                // The "show" action hands the DTO to PrintEuRm instead of writing a file here.
                await PrintEuRm(new DeliveryDto(del));
            } catch (Exception ex) { HandleException(ex); }
        }

        private async void Menu_DeliveryNote_SavePdf_Click(object sender, RoutedEventArgs e) {
            try {
                StatusText = "";

                if (!HasPermission(Permission.Receipt_List)) return;

                var del = await GetSelectedDelivery();
                if (del == null) return;


                // Passing null for both template and name means GetPdfTemplates is never called
                // and the default file dialog naming applies.
                await SavePdfAndOpen(new DeliveryDto(del), null, null);
            } catch (Exception ex) { HandleException(ex); }
        }

        private async void Menu_DeliveryNote_Print_Click(object sender, RoutedEventArgs e) {
            try {
                StatusText = "";

                if (!HasPermission(Permission.Receipt_List)) return;

                var del = await GetSelectedDelivery();
                if (del == null) return;

                // Prints through PrintPdf with no template, so no template list is loaded.
                await PrintPdf(new DeliveryDto(del), null);
            } catch (Exception ex) { HandleException(ex); }
        }

        private async void Menu_DeliveryNote_Email_Click(object sender, RoutedEventArgs e) {
            try {
                StatusText = "";

                if (!HasPermission(Permission.Receipt_List)) return;

                var del = await GetSelectedDelivery();
                if (del == null) return;

                // Sends the selected delivery's note by email through SendEuRmEmail; errors from
                // it land in this handler's catch.
                await SendEuRmEmail(new DeliveryDto(del));
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Writes every current filter field to a ".sav" file tagged "delivery-journal". The Type
        /// value records which job the file is meant for. The two-element arrays DeliveryOe,
        /// DeliveryKmw and DeliveryWeight are stored as index 0 for the minimum and index 1 for the
        /// maximum.
        /// </summary>
        private void Menu_DeliveryJournal_SaveFilters_Click(object sender, RoutedEventArgs e) {
            SaveFile(new {
                Type = Jobs.TYPE_DELIVERY_JOURNAL,
                Season = DeliverySeason,
                Purchase = DeliveryPurchase,
                MemberNr = DeliveryMemberNr,
                MemberName = DeliveryMemberNameNr,
                Branch = DeliveryBranch,
                StartDate = DeliveryStartDate,
                EndDate = DeliveryEndDate,
                LsNrMin = DeliveryReceiptMin,
                LsNrMax = DeliveryReceiptMax,
                Variety = DeliveryWineVariety,
                Cultivation = DeliveryCultivation,
                Attribute = DeliveryAttribute,
                OeMin = DeliveryOe[0],
                OeMax = DeliveryOe[1],
                KmwMin = DeliveryKmw[0],
                KmwMax = DeliveryKmw[1],
                WeightMin = DeliveryWeight[0],
                WeightMax = DeliveryWeight[1],
                Transfer = DeliveryTransfer,
                TransfBranch = DeliveryTransfBranch,
                TransfMemberNr = DeliveryTransfMemberNr,
                TransfMemberName = DeliveryTransfMemberNameNr,
                TransfReceiptMin = DeliveryTransfReceiptMin,
                TransfReceiptMax = DeliveryTransfReceiptMax,
                Quality = DeliveryQuality,
                QualityLevel = DeliveryQualityLevel,
            }, "sav", type: "delivery-journal");
        }

        /// <summary>
        /// Loads a saved filter file and shows the journal for it; when LoadFile yields null
        /// nothing else happens.
        /// </summary>
        private void Menu_DeliveryJournal_ShowFilters_Click(object sender, RoutedEventArgs e) {
            try {
                StatusText = "";

                var args = LoadFile<FileTypeArg>();
                if (args == null) return;


                ShowDeliveryJournal(args);
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Same loading as the show handler, but the journal is written to PDF.
        /// </summary>
        private void Menu_DeliveryJournal_SavePdfFilters_Click(object sender, RoutedEventArgs e) {
            try {
                StatusText = "";

                var args = LoadFile<FileTypeArg>();
                if (args == null) return;


                SavePdfDeliveryJournal(args);
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Same loading, but the journal goes to the printer.
        /// </summary>
        private void Menu_DeliveryJournal_PrintFilters_Click(object sender, RoutedEventArgs e) {
            try {
                StatusText = "";

                var args = LoadFile<FileTypeArg>();
                if (args == null) return;


                PrintDeliveryJournal(args);
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Stores exactly the same fields as the filter variant, but tagged with
        /// TYPE_DELIVERY_JOURNAL_TODAY and file type "delivery-journal-today". The matching load
        /// handlers pass true as the second argument.
        /// </summary>
        private void Menu_DeliveryJournal_SaveToday_Click(object sender, RoutedEventArgs e) {
            SaveFile(new {
                Type = Jobs.TYPE_DELIVERY_JOURNAL_TODAY,
                Season = DeliverySeason,
                Purchase = DeliveryPurchase,
                MemberNr = DeliveryMemberNr,
                MemberName = DeliveryMemberNameNr,
                Branch = DeliveryBranch,
                StartDate = DeliveryStartDate,
                EndDate = DeliveryEndDate,
                LsNrMin = DeliveryReceiptMin,
                LsNrMax = DeliveryReceiptMax,
                Variety = DeliveryWineVariety,
                Cultivation = DeliveryCultivation,
                Attribute = DeliveryAttribute,
                OeMin = DeliveryOe[0],
                OeMax = DeliveryOe[1],
                KmwMin = DeliveryKmw[0],
                KmwMax = DeliveryKmw[1],
                WeightMin = DeliveryWeight[0],
                WeightMax = DeliveryWeight[1],
                Transfer = DeliveryTransfer,
                TransfBranch = DeliveryTransfBranch,
                TransfMemberNr = DeliveryTransfMemberNr,
                TransfMemberName = DeliveryTransfMemberNameNr,
                TransfReceiptMin = DeliveryTransfReceiptMin,
                TransfReceiptMax = DeliveryTransfReceiptMax,
                Quality = DeliveryQuality,
                QualityLevel = DeliveryQualityLevel,
            }, "sav", type: "delivery-journal-today");
        }

        /// <summary>
        /// The extra true asks ShowDeliveryJournal for the today variant of the loaded filter.
        /// </summary>
        private void Menu_DeliveryJournal_ShowToday_Click(object sender, RoutedEventArgs e) {
            try {
                StatusText = "";

                var args = LoadFile<FileTypeArg>();
                if (args == null) return;


                ShowDeliveryJournal(args, true);
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Today variant of the journal PDF export.
        /// </summary>
        private void Menu_DeliveryJournal_SavePdfToday_Click(object sender, RoutedEventArgs e) {
            try {
                StatusText = "";

                var args = LoadFile<FileTypeArg>();
                if (args == null) return;


                SavePdfDeliveryJournal(args, true);
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Today variant of the journal print.
        /// </summary>
        private void Menu_DeliveryJournal_PrintToday_Click(object sender, RoutedEventArgs e) {
            try {
                StatusText = "";

                var args = LoadFile<FileTypeArg>();
                if (args == null) return;


                PrintDeliveryJournal(args, true);
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Same field set as the journal files, but tagged TYPE_DELIVERY_LIST and file type
        /// "delivery-list" for the devaluation list.
        /// </summary>
        private void Menu_DeliveryDevaluationList_SaveFilters_Click(object sender, RoutedEventArgs e) {
            SaveFile(new {
                Type = Jobs.TYPE_DELIVERY_LIST,
                Season = DeliverySeason,
                Purchase = DeliveryPurchase,
                MemberNr = DeliveryMemberNr,
                MemberName = DeliveryMemberNameNr,
                Branch = DeliveryBranch,
                StartDate = DeliveryStartDate,
                EndDate = DeliveryEndDate,
                LsNrMin = DeliveryReceiptMin,
                LsNrMax = DeliveryReceiptMax,
                Variety = DeliveryWineVariety,
                Cultivation = DeliveryCultivation,
                Attribute = DeliveryAttribute,
                OeMin = DeliveryOe[0],
                OeMax = DeliveryOe[1],
                KmwMin = DeliveryKmw[0],
                KmwMax = DeliveryKmw[1],
                WeightMin = DeliveryWeight[0],
                WeightMax = DeliveryWeight[1],
                Transfer = DeliveryTransfer,
                TransfBranch = DeliveryTransfBranch,
                TransfMemberNr = DeliveryTransfMemberNr,
                TransfMemberName = DeliveryTransfMemberNameNr,
                TransfReceiptMin = DeliveryTransfReceiptMin,
                TransfReceiptMax = DeliveryTransfReceiptMax,
                Quality = DeliveryQuality,
                QualityLevel = DeliveryQualityLevel,
            }, "sav", type: "delivery-list");
        }

        /// <summary>
        /// Shows the devaluation list for a loaded filter file.
        /// </summary>
        private void Menu_DeliveryDevaluationList_ShowFilters_Click(object sender, RoutedEventArgs e) {
            try {
                StatusText = "";

                var args = LoadFile<FileTypeArg>();
                if (args == null) return;


                ShowDeliveryList(args);
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Writes the devaluation list for a loaded filter file to PDF.
        /// </summary>
        private void Menu_DeliveryDevaluationList_SavePdfFilters_Click(object sender, RoutedEventArgs e) {
            try {
                StatusText = "";

                var args = LoadFile<FileTypeArg>();
                if (args == null) return;


                SavePdfDeliveryList(args);
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Prints the devaluation list for a loaded filter file.
        /// </summary>
        private void Menu_DeliveryDevaluationList_PrintFilters_Click(object sender, RoutedEventArgs e) {
            try {
                StatusText = "";

                var args = LoadFile<FileTypeArg>();
                if (args == null) return;


                PrintDeliveryList(args);
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// The season variant keeps only the job type and the season, so loading it reproduces no
        /// other filter.
        /// </summary>
        private void Menu_DeliveryDevaluationList_SaveSeason_Click(object sender, RoutedEventArgs e) {
            SaveFile(new {
                Type = Jobs.TYPE_DELIVERY_LIST,
                Season = DeliverySeason,
            }, "sav", type: "delivery-list-season");
        }

        /// <summary>
        /// When the loaded file has no season, this handler offers a job page instead of showing a
        /// list. Otherwise it adds the season to both queries.
        /// </summary>
        private void Menu_DeliveryDevaluationList_ShowSeason_Click(object sender, RoutedEventArgs e) {
            try {
                StatusText = "";

                var args = LoadFile<FileTypeArg>();
                if (args == null) return;

                // Without a season, three choices are offered: the highest-numbered season (null
                // when the table is empty), season 0, and no season.
                if (args.Season == null) {
                    // The work is queued on the dispatcher and the handler returns at once.
                    // Exceptions inside the queued lambda cannot reach the outer catch, so they go
                    // to App.ShowException.
                    Application.Current.Dispatcher.BeginInvoke(async () => {
                        try {
                            using var db0 = new ElwigContext();
                            // Ordering by Number and taking the last row gives the highest season
                            // number, or null when there are no seasons.
                            var current = await db0.Season.OrderBy((s) => s.Number).LastOrDefaultAsync();
                            await Dispatcher.BeginInvoke(() => ShowJobPage(
                                new DeliveryJournalConfig(Jobs.TYPE_DELIVERY_LIST, current?.Number),
                                new DeliveryJournalConfig(Jobs.TYPE_DELIVERY_LIST, 0),
                                new DeliveryJournalConfig(Jobs.TYPE_DELIVERY_LIST)
                            ));
                        } catch (Exception ex) { App.ShowException(ex); }
                    });
                    return;
                }
                // Query receives the loaded season and Query2 the following one; season 2023 adds
                // season=2023 to Query and season=2024 to Query2.
                args.SetQuery = Util.QueryLinkAdd(args.Query, ("season", args.Season));
                args.SetQuery2 = Util.QueryLinkAdd(args.Query2, ("season", (args.Season+1).ToString()));
                ShowDeliveryList(args);
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Same season handling as the show handler, ending in a PDF export of the devaluation
        /// list.
        /// </summary>
        private void Menu_DeliveryDevaluationList_SavePdfSeason_Click(object sender, RoutedEventArgs e) {
            try {
                StatusText = "";

                var args = LoadFile<FileTypeArg>();
                if (args == null) return;

                // Without a season, the same three-way job page is offered instead of exporting.
                if (args.Season == null) {
                    Application.Current.Dispatcher.BeginInvoke(async () => {
                        try {
                            using var db0 = new ElwigContext();
                            var current = await db0.Season.OrderBy((s) => s.Number).LastOrDefaultAsync();
                            await Dispatcher.BeginInvoke(() => ShowJobPage(
                                new DeliveryJournalConfig(Jobs.TYPE_DELIVERY_LIST, current?.Number),
                                new DeliveryJournalConfig(Jobs.TYPE_DELIVERY_LIST, 0),
                                new DeliveryJournalConfig(Jobs.TYPE_DELIVERY_LIST)
                            ));
                        } catch (Exception ex) { App.ShowException(ex); }
                    });
                    return;
                }
                // Adds season N to Query and N+1 to Query2 before exporting.
                args.SetQuery = Util.QueryLinkAdd(args.Query, ("season", args.Season));
                args.SetQuery2 = Util.QueryLinkAdd(args.Query2, ("season", (args.Season+1).ToString()));
                SavePdfDeliveryList(args);
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Same season handling again, ending in printing.
        /// </summary>
        private void Menu_DeliveryDevaluationList_PrintSeason_Click(object sender, RoutedEventArgs e) {
            try {
                StatusText = "";

                var args = LoadFile<FileTypeArg>();
                if (args == null) return;

                // Without a season, the job page is offered instead of printing.
                if (args.Season == null) {
                    Application.Current.Dispatcher.BeginInvoke(async () => {
                        try {
                            using var db0 = new ElwigContext();
                            var current = await db0.Season.OrderBy((s) => s.Number).LastOrDefaultAsync();
                            await Dispatcher.BeginInvoke(() => ShowJobPage(
                                new DeliveryJournalConfig(Jobs.TYPE_DELIVERY_LIST, current?.Number),
                                new DeliveryJournalConfig(Jobs.TYPE_DELIVERY_LIST, 0),
                                new DeliveryJournalConfig(Jobs.TYPE_DELIVERY_LIST)
                            ));
                        } catch (Exception ex) { App.ShowException(ex); }
                    });
                    return;
                }
                // Adds season N to Query and N+1 to Query2 before printing.
                args.SetQuery = Util.QueryLinkAdd(args.Query, ("season", args.Season));
                args.SetQuery2 = Util.QueryLinkAdd(args.Query2, ("season", (args.Season+1).ToString()));
                PrintDeliveryList(args);
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Same field set tagged TYPE_DELIVERY_DATA and file type "delivery-data".
        /// </summary>
        private void Menu_DeliveryDataList_SaveFilters_Click(object sender, RoutedEventArgs e) {
            SaveFile(new {
                Type = Jobs.TYPE_DELIVERY_DATA,
                Season = DeliverySeason,
                Purchase = DeliveryPurchase,
                MemberNr = DeliveryMemberNr,
                MemberName = DeliveryMemberNameNr,
                Branch = DeliveryBranch,
                StartDate = DeliveryStartDate,
                EndDate = DeliveryEndDate,
                LsNrMin = DeliveryReceiptMin,
                LsNrMax = DeliveryReceiptMax,
                Variety = DeliveryWineVariety,
                Cultivation = DeliveryCultivation,
                Attribute = DeliveryAttribute,
                OeMin = DeliveryOe[0],
                OeMax = DeliveryOe[1],
                KmwMin = DeliveryKmw[0],
                KmwMax = DeliveryKmw[1],
                WeightMin = DeliveryWeight[0],
                WeightMax = DeliveryWeight[1],
                Transfer = DeliveryTransfer,
                TransfBranch = DeliveryTransfBranch,
                TransfMemberNr = DeliveryTransfMemberNr,
                TransfMemberName = DeliveryTransfMemberNameNr,
                TransfReceiptMin = DeliveryTransfReceiptMin,
                TransfReceiptMax = DeliveryTransfReceiptMax,
                Quality = DeliveryQuality,
                QualityLevel = DeliveryQualityLevel,
            }, "sav", type: "delivery-data");
        }

        /// <summary>
        /// The statistic handlers load a filter file and pass the statistic kind "wine-qual" to the
        /// shared show, PDF or print routine.
        /// </summary>
        private void Menu_Statistics_WineQuality_ShowFilters_Click(object sender, RoutedEventArgs e) {
            try {
                StatusText = "";

                var args = LoadFile<FileTypeArg>();
                if (args == null) return;


                ShowDeliveryStatistic(args, "wine-qual");
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// PDF export of the "wine-qual" statistic for a loaded filter file.
        /// </summary>
        private void Menu_Statistics_WineQuality_SavePdfFilters_Click(object sender, RoutedEventArgs e) {
            try {
                StatusText = "";

                var args = LoadFile<FileTypeArg>();
                if (args == null) return;


                SavePdfDeliveryStatistic(args, "wine-qual");
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Printing of the "wine-qual" statistic for a loaded filter file.
        /// </summary>
        private void Menu_Statistics_WineQuality_PrintFilters_Click(object sender, RoutedEventArgs e) {
            try {
                StatusText = "";

                var args = LoadFile<FileTypeArg>();
                if (args == null) return;


                PrintDeliveryStatistic(args, "wine-qual");
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Builds the query for today. "year" is set to the season returned by Util.GetSeason for
        /// now, and "datemain_from" and "datemain_to" are both today's date in the current
        /// culture's short date format. While browsing, only the season input is used. While
        /// editing, the variety, branch and attribute of the delivery in progress narrow the result
        /// as well.
        /// </summary>
        private void Menu_Statistics_WineQuality_ShowToday_Click(object sender, RoutedEventArgs e) {
            try {
                StatusText = "";

                if (!HasPermission(Permission.Receipt_List)) return;

                if (IsFinished) ShowDeliveryStatistic(new DeliveryListSearchArgs { Season = SeasonInput.Value, Query = $"{Util.QueryLinkAdd(null, ("year", Util.GetSeason(DateTime.Now)), ("datemain_from", DateTime.Now.ToString("d")), ("datemain_to", DateTime.Now.ToString("d")))}" }, "wine-qual");
                else ShowDeliveryStatistic(new DeliveryListSearchArgs { Season = SeasonInput.Value, Variety = WineVarietyInput.ID?.ToString(), Branch = BranchInput.ID?.ToString(), AttributeId = AttributeInput.ID, Query = $"{Util.QueryLinkAdd(null, ("year", Util.GetSeason(DateTime.Now)), ("datemain_from", DateTime.Now.ToString("d")), ("datemain_to", DateTime.Now.ToString("d")))}" }, "wine-qual");
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Same today query as the show handler, exported to PDF.
        /// </summary>
        private void Menu_Statistics_WineQuality_SavePdfToday_Click(object sender, RoutedEventArgs e) {
            try {
                StatusText = "";

                if (!HasPermission(Permission.Receipt_List)) return;

                if (IsFinished) SavePdfDeliveryStatistic(new DeliveryListSearchArgs { Season = SeasonInput.Value, Query = $"{Util.QueryLinkAdd(null, ("year", Util.GetSeason(DateTime.Now)), ("datemain_from", DateTime.Now.ToString("d")), ("datemain_to", DateTime.Now.ToString("d")))}" }, "wine-qual");
                else SavePdfDeliveryStatistic(new DeliveryListSearchArgs { Season = SeasonInput.Value, Variety = WineVarietyInput.ID?.ToString(), Branch = BranchInput.ID?.ToString(), AttributeId = AttributeInput.ID, Query = $"{Util.QueryLinkAdd(null, ("year", Util.GetSeason(DateTime.Now)), ("datemain_from", DateTime.Now.ToString("d")), ("datemain_to", DateTime.Now.ToString("d")))}" }, "wine-qual");
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Same today query as the show handler, sent to the printer.
        /// </summary>
        private void Menu_Statistics_WineQuality_PrintToday_Click(object sender, RoutedEventArgs e) {
            try {
                StatusText = "";

                if (!HasPermission(Permission.Receipt_List)) return;

                if (IsFinished) PrintDeliveryStatistic(new DeliveryListSearchArgs { Season = SeasonInput.Value, Query = $"{Util.QueryLinkAdd(null, ("year", Util.GetSeason(DateTime.Now)), ("datemain_from", DateTime.Now.ToString("d")), ("datemain_to", DateTime.Now.ToString("d")))}" }, "wine-qual");
                else PrintDeliveryStatistic(new DeliveryListSearchArgs { Season = SeasonInput.Value, Variety = WineVarietyInput.ID?.ToString(), Branch = BranchInput.ID?.ToString(), AttributeId = AttributeInput.ID, Query = $"{Util.QueryLinkAdd(null, ("year", Util.GetSeason(DateTime.Now)), ("datemain_from", DateTime.Now.ToString("d")), ("datemain_to", DateTime.Now.ToString("d")))}" }, "wine-qual");
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Stores the mode only when the clicked menu item carries a StatisticWineQuality tag; any
        /// other sender or tag leaves the configuration unchanged.
        /// </summary>
        private void Menu_Statistics_WineQuality_Mode_Click(object sender, RoutedEventArgs e) {
            try {
                StatusText = "";

                if (sender is MenuItem item && item.Tag is StatisticWineQuality f) Config.DeliveryWeightPreference = f;
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Stores the journal job type under the file type "locality", with the same filter fields
        /// as the journal.
        /// </summary>
        private void Menu_Statistic_Locality_SaveFilters_Click(object sender, RoutedEventArgs e) {
            SaveFile(new {
                Type = Jobs.TYPE_DELIVERY_JOURNAL,
                Season = DeliverySeason,
                Purchase = DeliveryPurchase,
                MemberNr = DeliveryMemberNr,
                MemberName = DeliveryMemberNameNr,
                Branch = DeliveryBranch,
                StartDate = DeliveryStartDate,
                EndDate = DeliveryEndDate,
                LsNrMin = DeliveryReceiptMin,
                LsNrMax = DeliveryReceiptMax,
                Variety = DeliveryWineVariety,
                Cultivation = DeliveryCultivation,
                Attribute = DeliveryAttribute,
                OeMin = DeliveryOe[0],
                OeMax = DeliveryOe[1],
                KmwMin = DeliveryKmw[0],
                KmwMax = DeliveryKmw[1],
                WeightMin = DeliveryWeight[0],
                WeightMax = DeliveryWeight[1],
                Transfer = DeliveryTransfer,
                TransfBranch = DeliveryTransfBranch,
                TransfMemberNr = DeliveryTransfMemberNr,
                TransfMemberName = DeliveryTransfMemberNameNr,
                TransfReceiptMin = DeliveryTransfReceiptMin,
                TransfReceiptMax = DeliveryTransfReceiptMax,
                Quality = DeliveryQuality,
                QualityLevel = DeliveryQualityLevel,
            }, "sav", type: "locality");
        }

        /// <summary>
        /// Checking the menu entry sets Config.PrintFreeEuRm; unchecking clears it again.
        /// </summary>
        private void Menu_Settings_EnableFreeEditing_Checked(object sender, RoutedEventArgs e) => Config.PrintFreeEuRm = true;

        private void Menu_Settings_EnableFreeEditing_Unchecked(object sender, RoutedEventArgs e) => Config.PrintFreeEuRm = false;


        /// <summary>
        /// Filters the list on the Number and Number2 columns. It selects the first remaining row
        /// when the filter left nothing selected, then recomputes the total weight on a new
        /// connection.
        /// </summary>
        private async void SearchInput_TextChanged(object sender, TextChangedEventArgs e) {
            try {
                DeliveryList.Items.Filter = Util.BuildSearchFilter(SearchInput.Text, "Number", "Number2");
                if (DeliveryList.SelectedIndex == -1 && DeliveryList.Items.Count > 0) DeliveryList.SelectedIndex = 0;

                using var db = await OpenDbConnection();
                await UpdateTotalWeight(db);
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// A control's string Tag is the key that GetInfoText uses to fill the tooltip and the
        /// helper text; controls without a string tag are ignored.
        /// </summary>
        private async void ToolTipInfo_MouseEnter(object? sender, MouseEventArgs e) {
            try {
                StatusText = "";

                if (sender is Control c && c.Tag is string str) await GetInfoText(str, ToolTip, HelperText);
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Leaving the control clears the helper text that MouseEnter filled.
        /// </summary>
        private void ToolTipInfo_MouseLeave(object sender, MouseEventArgs e) {
            HelperText.Text = "";
        }

        /// <summary>
        /// Only reacts while browsing. A checked box limits the search to deliveries from today
        /// onward; unchecking removes the start date. Either way the list is reloaded.
        /// </summary>
        private async void TodayOnlyInput_Changed(object sender, RoutedEventArgs e) {
            if (!IsFinished) return;
            SearchStartDate = (TodayOnlyInput.IsChecked ?? false) ? DateTime.Today : null;

            try {
                using var db = await OpenDbConnection();
                UpdateDeliveryList(db);
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Only reacts while browsing. A checked box loads every season; unchecking sets Seasons to
        /// null, which makes the season input receive an empty list and no selection.
        /// </summary>
        private async void AllSeasonsInput_Changed(object sender, RoutedEventArgs e) {
            if (!IsFinished) return;
            Seasons = (AllSeasonsInput.IsChecked ?? false) ? applDb.Season.ToList() : null;

            try {
                using var db = await OpenDbConnection();
                // The season input update and the list reload both run before the transaction on
                // the new connection is committed; any failure skips the commit.
                using var trans = db.BeginTransaction();
                // The preselected season is the one with the highest number among those loaded.
                await UpdateSeasonInput(SeasonInput, true, Seasons?.MaxBy(s => s.Number), Seasons ?? new List<Season> { });
                UpdateDeliveryList(db);
                await trans.CommitAsync();
            } catch (Exception ex) { HandleException(ex); return; }
        }

        /// <summary>
        /// Splits the remaining contract share of the selected delivery into a new delivery on the
        /// same receipt. It requires a selected item with a delivery and a selected receipt. It
        /// stops when there is no remaining contract amount, when the delivery weight is zero or
        /// less, or when the receipt is already marked as devalued.
        /// </summary>
        private async void DevalueButton_Click(object sender, RoutedEventArgs e) {
            try {
                StatusText = "";

                var dev = DeliveryList.SelectedItem as DeliveryItemModel;
                if (dev == null || dev.Delivery == null || SelectedReceipt == null) return;

                using var db = await OpenDbConnection();

                if (dev.Refresh(db)) await db.SaveChangesAsync();
                // The Devaluation flag set below makes a second click on the same receipt return
                // here.
                if (!dev.Delivery.RemainingContract.HasValue || dev.Delivery.WeightOrKg <= 0 || SelectedReceipt.Devaluation == true) return;

                // On a pro receipt, FOS weight is taken off first. For example, 1200 kg with 200
                // kg FOS and 800 kg remaining contract gives min(1000, 800) = 800.
                decimal weight = decimal.Round(Math.Min(
                    dev.Delivery.WeightOrKg - (SelectedReceipt.IsPro ? dev.Delivery.FosTotal?.WeightOrKg ?? 0 : 0),
                    dev.Delivery.RemainingContract.GetValueOrDefault()
                ), 2);
                // A result of zero or less, or one above the delivery's own weight, ends the
                // action before anything is changed.
                if (weight <= 0 || weight > dev.Delivery.WeightOrKg) return;
                SelectedReceipt.Devaluation = true;

                // The new delivery is attached to the receipt. Then every delivery on the receipt
                // that is not an FOS amount has its Sort raised by one.
                var newdel = new DeliveryModel((Models.DataContext) db, SelectedReceipt);
                SelectedReceipt.NewDelivery(newdel);
                foreach (var i in SelectedReceipt.Deliveries) {
                    if (i.IsFosAmount) continue;
                    i.Sort++;
                }

                // For each remaining part, a copy starting at 0.00 is created on the new delivery.
                // Its weight is the part weight (less FOS on pro receipts) capped by the part's
                // remaining contract, or 0 when there is none. For example, a 500 kg part with 300
                // kg remaining contract moves 300 kg.
                foreach (var part in dev.Delivery.RemainingParts()) {
                    var newpart = new DeliveryPartModel((Models.DataContext) db, newdel, part, 0.00M);
                    var cntPart = newpart.CntPart;

                    newpart.Weight = part.RemainingContract.HasValue ? decimal.Round(Math.Min(part.Weight - (SelectedReceipt.IsPro ? part.FosTotal?.Weight ?? 0 : 0), part.RemainingContract.GetValueOrDefault()), 2) : 0;
                    if (cntPart != null) {
                        cntPart.ContractWeight = part.CntPart?.ContractWeight;
                        // The Area check keeps the division from running with a zero area. With
                        // weight 6000, BaseYield 10000, PriceableYield 8000 and Area 15, the
                        // result is 6000*10000/8000/15/10 = 50.
                        if (cntPart.Contract.Area > 0) {
                            cntPart.ContractKg = (short) Math.Round(cntPart.ContractWeight*cntPart.Contract.BaseYield/cntPart.Contract.PriceableYield/cntPart.Contract.Area/10);
                        }
                        cntPart.ContractPrice = part.CntPart?.ContractPrice;
                        // Of the contract prices whose Weight exceeds the new contract weight, the
                        // one with the largest Weight sets the price. With tiers at 100, 400 and
                        // 700 and a contract weight of 300, the 700 tier's price is used, and the
                        // part is flagged as devalued.
                        var prices = cntPart.FindContractPrices();
                        var priceCmp = prices.Where((p) => p.Weight > cntPart.ContractWeight).ToList();
                        if (priceCmp.Count > 0) {
                            cntPart.ContractPrice = priceCmp.MaxBy((p) => p.Weight)?.Price;
                            newpart.IsDevalued = true;
                        }
                    }

                    // The original part and its contract part lose exactly the moved weight,
                    // rounded to 2 places; a missing contract weight counts as 0. In the 500/300
                    // example, 200 kg stays on the original part.
                    part.Weight = decimal.Round(part.Weight - newpart.Weight, 2);
                    if (part.CntPart != null) part.CntPart.ContractWeight = decimal.Round(part.CntPart.ContractWeight.GetValueOrDefault() - newpart.Weight, 2);
                }
                // All changes are saved in one call. Then the list item is reloaded and the form
                // reset.
                await db.SaveChangesAsync();
                dev.Refresh(db);
                ResetDelivery();
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Only starts from browsing. IsFinished is cleared before validation so that the input
        /// handlers already treat the form as being edited. If validation or start fails, Reset()
        /// restores the window before the error is shown.
        /// </summary>
        protected override async void NewDeliveryButton_Click(object sender, RoutedEventArgs e) {
            if (!IsFinished) return;
            try {
                IsFinished = false;
                await ValidateNewDelivery();

                await StartNewDelivery();

                // Button captions fall back to null when the resource is missing.
                FinishButton.Content = TryGetResource("FinishText", out string? str) ? str : null;
                CancelCreatingButton.Content = TryGetResource("CancelCreatingText", out str) ? str : null;

                NewDeliveryPartButton.Visibility = Visibility.Visible;
                MemberInput.Focus();
                UpdateView();
            } catch (Exception ex) {
                Reset();
                HandleException(ex);
            }
        }

        /// <summary>
        /// Validates the current part and then the whole form, finishes the part, and resets part
        /// input with true. The first exception skips the remaining steps, but CheckNrmComplete
        /// still runs afterwards.
        /// </summary>
        protected void FinishButton_Click(object sender, RoutedEventArgs e) {
            if (IsFinished) return;
            try {
                ValidateDeliveryPart();
                Validate();

                FinishDeliveryPart();

                ResetDeliveryPart(true);
            } catch (Exception ex) {
                HandleException(ex);
            }

            CheckNrmComplete();
        }

        /// <summary>
        /// Opens a new part before validating and finishing it, unlike the finish handler.
        /// ExceptionIgnoreFocusChanged is set before the error is handled. CheckNrmComplete runs
        /// whether or not the steps failed.
        /// </summary>
        private void NewDeliveryPartButton_Click(object sender, RoutedEventArgs e) {
            if (IsFinished) return;
            try {
                NewDeliveryPart();
                ValidateDeliveryPart();
                Validate();

                FinishDeliveryPart();

                ResetDeliveryPart();
            } catch (Exception ex) {
                ExceptionIgnoreFocusChanged = true;
                HandleException(ex);
            }

            CheckNrmComplete();
        }

        /// <summary>
        /// Only works while browsing, with a member and a season chosen, for a delivery marked
        /// IsNew. When the deletion leaves no list selection, IsNew is cleared.
        /// </summary>
        protected void DeleteDeliveryButton_Click(object sender, RoutedEventArgs e) {
            if (!IsFinished || MemberInput.ID == null || SeasonInput.Value == null || !IsNew) return;
            try {
                VolatileDeleteDelivery();
                if (DeliveryList.SelectedItem == null) IsNew = false;

                ResetDelivery();
                UpdateView();
            } catch (Exception ex) {
                HandleException(ex);
            }
        }

        /// <summary>
        /// Only while editing. The chosen reset runs inside ConfirmDiscard's callback, and
        /// IsFinished is checked again there. Validated is cleared after the reset here, but before
        /// it in the cancel handler.
        /// </summary>
        private void ResetButton_Click(object sender, RoutedEventArgs e) {
            if (IsFinished) return;

            ConfirmDiscard(() => {
                try {
                    if (IsFinished) ResetDelivery();
                    else ResetDeliveryPart();

                    Validated = false;
                    UpdateView();
                } catch (Exception ex) { HandleException(ex); }
            });
        }

        /// <summary>
        /// Same confirmation flow as the reset button, but Validated is cleared before the form is
        /// reset.
        /// </summary>
        private void CancelButton_Click(object sender, RoutedEventArgs e) {
            if (IsFinished) return;

            ConfirmDiscard(() => {
                try {
                    Validated = false;

                    if (IsFinished) ResetDelivery();
                    else ResetDeliveryPart();

                    UpdateView();
                } catch (Exception ex) { HandleException(ex); }
            });
        }

        /// <summary>
        /// While browsing with a member chosen, the typed text is passed with the member's number
        /// and supplier number to SetMemberSuppNr.
        /// </summary>
        private void MgNrInput_TextChanged(object sender, TextChangedEventArgs e) {
            if (IsFinished && MemberInput.ID != null && SelectedMember != null) SetMemberSuppNr(MgNrInput.Text, SelectedMember.Number, SelectedMember.SupplierNumber);
        }

        /// <summary>
        /// Only while editing: resolves the typed member number and selects the matching member. It
        /// then refreshes the total weight and the receipt or part content.
        /// </summary>
        private async void MgNrInput_LostFocus(object sender, RoutedEventArgs e) {
            if (IsFinished) return;
            try {
                SetAndGetItemId(await FindMemberNrByInput(MgNrInput.Text), (id) => SearchMember(id, MemberInput, "Number", SelectedMember));
                UpdateTotalWeight();
                UpdateReceiptOrPartContent();
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Only while editing with a member chosen. The jump is skipped when no season is set, or
        /// when the list already has no delivery with a receipt in the chosen season.
        /// </summary>
        private void MemberReferenceButton_Click(object sender, RoutedEventArgs e) {
            if (IsFinished || MemberInput.ID == null) return;
            try {
                bool first = SeasonInput.Value == null
                    || !DeliveryList.Items.OfType<DeliveryItemModel>().Any((d) => d.Delivery != null && d.Delivery.Season.Number == SeasonInput.Value && d.Receipt != null);

                using var trans = applDb.BeginTransaction();
                // Picks the delivery number on the member's most recent receipt in the selected
                // season; FirstOrDefault yields null when there is none.
                int? last = (from r in applDb.Receipt
                             join d in applDb.Delivery on r equals d.Receipt
                             where r.MemberNumber == SelectedMember!.Number && d.Season == SelectedSeason!.Number
                             orderby r.Timestamp descending
                             select d.Number)
                            .FirstOrDefault();

                // Selects that delivery in the list when one was found; otherwise it only
                // refreshes the view.
                if (!first && last != null) SetAndGetItemId(last, (id) => SearchReceipt(id, DeliveryList, SelectedSeason));
                else UpdateView();

                trans.Commit();
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// While editing, each keystroke refreshes the receipt or part content.
        /// </summary>
        private void DateInput_TextChanged(object sender, TextChangedEventArgs e) {
            if (IsFinished) return;
            UpdateReceiptOrPartContent();
        }

        /// <summary>
        /// An unparsable date keeps the previous value; "abc" leaves Date at its old value, while a
        /// valid entry replaces it.
        /// </summary>
        private async void DateInput_LostFocus(object sender, RoutedEventArgs e) {
            if (IsFinished) return;
            try {
                TryParseDate(DateInput.Text, out var d);
                Date = new DateInputModel(d ?? Date?.Value);

                UpdateReceiptOrPartContent();
                UpdateTotalWeight();
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// While editing, each keystroke in the time field refreshes the receipt or part content.
        /// </summary>
        private void TimeInput_TextChanged(object sender, TextChangedEventArgs e) {
            if (IsFinished) return;
            UpdateReceiptOrPartContent();
        }

        /// <summary>
        /// An unparsable time keeps the previous value, as the date field does.
        /// </summary>
        private async void TimeInput_LostFocus(object sender, RoutedEventArgs e) {
            if (IsFinished) return;
            try {
                TryParseTime(TimeInput.Text, out var t);
                Time = new TimeInputModel(t ?? Time?.Value);

                UpdateReceiptOrPartContent();
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// While editing, a branch change refreshes the receipt or part content.
        /// </summary>
        private void BranchInput_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (IsFinished) return;
            UpdateReceiptOrPartContent();
        }

        /// <summary>
        /// While editing, the sort ID is checked when the field loses focus.
        /// </summary>
        private async void SortIdInput_LostFocus(object sender, RoutedEventArgs e) {
            if (IsFinished) return;
            try {
                await ValidateSortID();
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// While editing, a change of the part selection is passed to the shared selection logic.
        /// </summary>
        private async void DeliveryPartList_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (IsFinished) return;
            try {
                DeliveryPartListSelectionChanged();
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Chooses the cultivation in this order: the first one tied to the selected variety, else
        /// the one matching the current cultivation number, else the first available. With no
        /// variety the cultivation is cleared.
        /// </summary>
        private async void WineVarietyInput_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (IsFinished) return;
            try {
                var ca = await GetCultivationAttributes();
                var id = SelectedCultivation?.Number ?? CultivationInput.ID ?? DeliveryPart?.Cultivation.Number ?? DeliveryPart?.CultivationNumber;

                if (SelectedWineVariety == null) Cultivation = null;
                else Cultivation = ca.Where(c => c.WineVariety.Number == SelectedWineVariety.Number).FirstOrDefault()
                    ?? ca.FirstOrDefault(c => c.Number == id)
                    ?? ca.FirstOrDefault();

                // Fixed-weigh varieties uncheck manual weighing when there is no receipt or when a
                // contract part is selected.
                if (SelectedWineVariety != null && (SelectedWineVariety.CultivationWeighFixed && Receipt == null || (SelectedContractPart != null && SelectedWineVariety.CultivationWeighFixed))) {
                    ManualWeighingInput.IsChecked = false;
                }

                // A failure in one update stops the updates after it, but the outer handler still
                // completes normally.
                try {
                    await UpdateOenology();
                    await UpdateContract();
                    UpdateDevaluationHint();
                } catch (Exception ex) { HandleException(ex); }
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Does nothing while browsing, or when the "MixtumText" resource is missing. It rebuilds
        /// the label of a dummy contract entry: an attribute named "bio" without an "ATTR_BIO"
        /// resource adds " - BIO" to the base text.
        /// </summary>
        private async void AttributeInput_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            try {
                if (IsFinished || !TryGetResource("MixtumText", out string? mixtum)) return;
                var va = await GetVarietyAttributes();

                // A Mixtum dummy is relabelled only when the receipt's contract version is not
                // above V1, which includes having no receipt.
                if (SelectContract is MixtumDummyModel && !(Receipt?.ContractVersion > ContractVersion.V1)) {
                    string? name = TryGetResource($"ATTR_{SelectedAttribute?.Name?.ToUpper()}", out var n) ? n : SelectedAttribute?.Name?.ToUpper();
                    SelectContract = new MixtumDummyModel(mixtum + (SelectedAttribute != null ? $" - {name}" : ""));
                } else if (SelectContract is AttributeDummyModel attr && TryGetResource($"{attr.Name}Text", out string? name) && (SelectedAttribute != null || SelectedContractPart == null || SelectedContractPart.Attribute == null)) {
                    SelectContract = new AttributeDummyModel(name + (SelectedAttribute != null ? $" - {(TryGetResource($"ATTR_{SelectedAttribute?.Name?.ToUpper()}", out var n) ? n : SelectedAttribute?.Name?.ToUpper())}" : ""));
                } else if (SelectContract is AttributeDummyModel attr2 && SelectedAttribute != null && TryGetResource($"ATTR_{SelectedAttribute?.Name?.ToUpper()}", out var name2)) {
                    SelectContract = new AttributeDummyModel(attr2.Name + " - " + name2);
                }

                // Clearing ResetContract before UpdateContract is the same step the weighing and
                // unloading handlers take before their updates.
                ResetContract = false;

                await UpdateContract();
                UpdateDevaluationHint();
            } catch (Exception ex) { HandleException(ex); }
        }

        private async void CultivationInput_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (IsFinished) return;
            try {
                await UpdateOenology();
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// When a quality level other than 0 or -1 is chosen, no attribute is set, and the variety
        /// has at least two variety attributes, the variety's "KAT" attribute is preselected if it
        /// exists.
        /// </summary>
        private async void WineQualityLevelInput_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (IsFinished) return;
            try {
                var va = await GetVarietyAttributes();

                if (SelectedQualityLevel != null
                    && SelectedQualityLevel.Number is not 0 and not -1
                    && SelectedAttribute == null
                    && applDb.VarietyAttribute.Where((a) => a.Variety == SelectedWineVariety!.Number).Count() >= 2
                ) {
                    SelectedAttribute = applDb.VarietyAttribute.Where((a) => a.Variety == SelectedWineVariety!.Number && a.Name == "KAT").FirstOrDefault();
                    if (SelectedAttribute != null) AttributeInput.ID = SelectedAttribute.Number;
                }

                await UpdateContract();
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// While editing, each checkbox change recomputes the weight.
        /// </summary>
        private async void CheckBox_Changed(object sender, RoutedEventArgs e) {
            if (IsFinished) return;
            try {
                await UpdateWeight();
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Any change clears Validated. The tare is recalculated only when not weighing manually
        /// and Suppress is clear. Unchecking also clears the weight and passes "010" to UpdateTare.
        /// </summary>
        private async void GerebeltGewogenInput_Changed(object? sender, RoutedEventArgs e) {
            if (IsFinished) return;
            Validated = false;
            if (ManualWeighing == true || Suppress) return;
            try {
                if (GerebeltGewogenInput.IsChecked == false) {
                    Weight = new WeightInputModel(null);
                    await UpdateTare("010");
                } else {
                    await UpdateTare();
                }

                await UpdateWeight();
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// The caret is kept relative to the text's end. With caret 1 in an 8-character text, the
        /// caret ends at 8-1-2 = 5; with no weight it goes to 0.
        /// </summary>
        private async void CorrectTareButton_Click(object sender, RoutedEventArgs e) {
            ManualWeighing = false;
            await UpdateTare();

            var pos = WeightInput.Caret ?? (WeightInput.Length - 2);
            if (Weight?.Value == null) WeightInput.Caret = 0;
            else WeightInput.Caret = WeightInput.Text.Length - pos - 2;
        }

        /// <summary>
        /// Needs a variety and either multiple entries allowed or a positive contract weight, and
        /// the button's tag must be a decimal. Weights above 1000.00 are capped. The calculation
        /// text resource is picked by the last character of the button's name.
        /// </summary>
        private void WeighingButton_Click(object sender, RoutedEventArgs e) {
            Button btn = (Button) sender;
            if (SelectedWineVariety == null || (!MultipleAllowed && ContractWeight <= 0) || btn.Tag is not decimal weight) return;

            WeightInput.Focus();
            // maxPos is the comma position, or the text length when there is no comma; the
            // selection never starts beyond it.
            int maxPos = WeightInput.Text.IndexOf(',');
            if (maxPos == -1) maxPos = WeightInput.Text.Length;
            // A tare shown with a leading '-' switches the comparison below from contract weight
            // to weighing count.
            bool countOnly = Tare.Text.StartsWith('-');

            if (weight > 1000.00M) weight = 1000.00M;
            decimal? prevWeight = Weight?.Value;
            Weight = new WeightInputModel(weight);
            ManualWeighing = false;
            if (TryGetResource($"CalcText{btn.Name[^1]}", out string? calcStr)) WeighingCalc = calcStr;

            var len = Weight.WoTare.ToString().Length;
            // The selection covers the weight digits minus two characters. "250.00" has length 6,
            // so 4 characters are selected.
            WeightInput.SelectionStart = Math.Min(maxPos, Math.Clamp(WeightInput.Caret ?? 0, 0, WeightInput.Length - len - 2));
            WeightInput.SelectionLength = len - 2;
            WeightInput.Caret = null;

            // ResetContract is cleared when the new weight differs from the contract weight by
            // 0.01 or more. It is also cleared when the reference value does not equal the
            // previous weight minus that value; with reference 100 and previous weight 200, 100 ==
            // 200-100 keeps it.
            if ((Weight.WoTare.HasValue && Math.Abs(Weight.WoTare.GetValueOrDefault() - ContractWeight) >= 0.01M)
                || ((!countOnly ? ContractWeight : WeighingCount) != ((prevWeight ?? 0) - (!countOnly ? ContractWeight : WeighingCount)))
            ) ResetContract = false;
            else if (WeightInput.IsFocused && WeightInput.SelectionLength == WeightInput.Length) WeightInput.SelectAll();
        }

        /// <summary>
        /// Only while editing with a variety chosen and manual weighing not yet checked. The weight
        /// is kept only when a "hide-tara" rule exists and the tara minimum (setting first, else
        /// the rule's Value2) is within 0.01 of zero.
        /// </summary>
        private async void WeighingManualButton_Click(object sender, RoutedEventArgs e) {
            if (SelectedWineVariety == null || IsFinished || ManualWeighingInput.IsChecked ?? false) return;
            Validated = false;
            if (await FindRuleAsync(GetRule, "hide-tara") is not { } rule || !(Math.Abs(Settings_TaraMin.Value ?? rule.Value2.GetValueOrDefault()) <= 0.01M)) Weight = null;
            ManualWeighing = true;
        }

        /// <summary>
        /// While editing, checking the box clears the seller and contract reset. The editable state
        /// is refreshed only when GetRuleAsync yields null for "seller-req", because the property
        /// pattern with a discard matches any non-null result.
        /// </summary>
        private async void UnloadingInput_Checked(object sender, RoutedEventArgs e) {
            if (IsFinished) return;
            Seller = null;
            ResetContract = false;

            try {
                if (await GetRuleAsync("seller-req") is not { Value: _ }) UpdateNotEditable();
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// While editing, unchecking clears the contract reset and always refreshes the editable
        /// state.
        /// </summary>
        private void UnloadingInput_Unchecked(object sender, RoutedEventArgs e) {
            if (IsFinished) return;
            ResetContract = false;
            UpdateNotEditable();
        }

        /// <summary>
        /// The description field is enabled only for a quality that requires one. The contract is
        /// updated when no description is required, or when text is entered that matches no list
        /// item.
        /// </summary>
        private async void WineKgInput_SelectionChanged(object sender, SelectionChangedEventArgs e) {
            if (IsFinished) return;
            WineRdInput.IsEnabled = SelectedKg?.DescriptionRequired == true;
            try {
                if (SelectedKg != null && (!SelectedKg.DescriptionRequired || (!string.IsNullOrEmpty(WineRdInput.Text) && WineRdInput.SelectedItem == null))) await UpdateContract();
            } catch (Exception ex) { HandleException(ex); }
        }

        /// <summary>
        /// Runs even while browsing. The plugin lock is reapplied only while a plugin task is
        /// pending.
        /// </summary>
        private void HandPickedInput_Changed(object? sender, RoutedEventArgs e) {
            HandPicked = HandPickedInput.IsChecked;
            if (PendingPluginTask == null) return;
            ApplyPluginLockState();
        }
    }
}
