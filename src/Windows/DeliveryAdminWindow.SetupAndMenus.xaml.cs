/*
 * Sets up the delivery administration window, connects its inputs to the scales and to a clock,
 * loads the choice lists and the filtered delivery list, and sends menu items and keyboard
 * shortcuts to DeliveryService. The constructor wires the command bindings, the input groups and
 * the one-second timer. OnInit then loads the choice lists, fills in date and time and, in receipt
 * mode, starts a new delivery. RefreshList runs the filter query on a background task with its own
 * database context and drops its result if the filter values changed in the meantime. Weights from
 * command scales (on a button click) and from event scales (on their own) both pass through
 * SetWeighingResult into the view model.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Elwig.Controls;
using Elwig.Helpers;
using Elwig.Helpers.Weighing;
using Elwig.Models.Dtos;
using Elwig.Models.Entities;
using Elwig.Services;
using Elwig.ViewModels;
using LinqKit;
using Microsoft.EntityFrameworkCore;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Threading;

namespace Elwig.Windows {
    public partial class DeliveryAdminWindow : AdministrationWindow {

        private bool IsUpdatingGradation = false;
        /// <summary>
        /// Ticks once a second after OnInit starts it, and each tick calls OnSecondPassed.
        /// </summary>
        private readonly DispatcherTimer SecondsTimer;

        /// <summary>
        /// Keyboard shortcuts for this window. The constructor binds each one to the handler of a
        /// menu item, so a key gesture does the same as the matching click.
        /// </summary>
        private readonly RoutedCommand CtrlF = new(nameof(CtrlF), typeof(DeliveryAdminWindow), new InputGestureCollection {
            new KeyGesture(Key.F, ModifierKeys.Control),
        });

        private readonly RoutedCommand CtrlL = new(nameof(CtrlL), typeof(DeliveryAdminWindow), new InputGestureCollection {
            new KeyGesture(Key.L, ModifierKeys.Control),
        });

        private readonly RoutedCommand CtrlP = new(nameof(CtrlP), typeof(DeliveryAdminWindow), new InputGestureCollection {
            new KeyGesture(Key.P, ModifierKeys.Control),
        });

        private readonly RoutedCommand CtrlO = new(nameof(CtrlO), typeof(DeliveryAdminWindow), new InputGestureCollection {
            new KeyGesture(Key.O, ModifierKeys.Control),
        });

        private readonly RoutedCommand CtrlJ = new(nameof(CtrlJ), typeof(DeliveryAdminWindow), new InputGestureCollection {
            new KeyGesture(Key.J, ModifierKeys.Control),
        });

        private readonly RoutedCommand CtrlQ = new(nameof(CtrlQ), typeof(DeliveryAdminWindow), new InputGestureCollection {
            new KeyGesture(Key.Q, ModifierKeys.Control),
        });

        private readonly RoutedCommand CtrlShiftP = new(nameof(CtrlShiftP), typeof(DeliveryAdminWindow), new InputGestureCollection {
            new KeyGesture(Key.P, ModifierKeys.Control | ModifierKeys.Shift),
        });

        private readonly RoutedCommand CtrlShiftO = new(nameof(CtrlShiftO), typeof(DeliveryAdminWindow), new InputGestureCollection {
            new KeyGesture(Key.O, ModifierKeys.Control | ModifierKeys.Shift),
        });

        /// <summary>
        /// Button i weighs on App.CommandScales[i]. WeighingButton_Click and UpdateScales both rely
        /// on the A-to-D order set in the constructor.
        /// </summary>
        private readonly Button[] WeighingButtons;

        /// <summary>
        /// Filled by RefreshSources and used as the items of the quality level input.
        /// </summary>
        private List<WineQualLevel> WineQualityLevels = [];
        /// <summary>
        /// Modifiers grouped by their Year, with each list in Ordering order; filled by
        /// RefreshSources.
        /// </summary>
        private Dictionary<int, List<Modifier>> Modifiers = [];

        /// <summary>
        /// The constructor reads this right after InitializeComponent, so the data context must be
        /// a DeliveryAdminViewModel by then, or the cast throws.
        /// </summary>
        public DeliveryAdminViewModel ViewModel => (DeliveryAdminViewModel)DataContext;

        /// <summary>
        /// receipt turns on receipt mode, which means weighing, a today-only filter and a new
        /// delivery on opening; otherwise all weighing buttons are hidden.
        /// </summary>
        public DeliveryAdminWindow(bool receipt = false) {
            InitializeComponent();

            // Ctrl+F focuses the search, Ctrl+L saves and Ctrl+O shows the journal of the filtered
            // deliveries, Ctrl+P shows the delivery note, Ctrl+J prints today's journal, and
            // Ctrl+Q prints today's wine quality statistics.
            CommandBindings.Add(new(CtrlF, FocusSearchInput));
            CommandBindings.Add(new(CtrlL, Menu_DeliveryJournal_SaveFilters_Click));
            CommandBindings.Add(new(CtrlP, Menu_DeliveryNote_Show_Click));
            CommandBindings.Add(new(CtrlO, Menu_DeliveryJournal_ShowFilters_Click));
            CommandBindings.Add(new(CtrlJ, Menu_DeliveryJournal_PrintToday_Click));
            CommandBindings.Add(new(CtrlQ, Menu_Statistics_WineQuality_PrintToday_Click));
            CommandBindings.Add(new(CtrlShiftP, Menu_DeliveryNote_Print_Click));
            CommandBindings.Add(new(CtrlShiftO, Menu_DeliveryJournal_PrintFilters_Click));

            RequiredInputs = [
                MgNrInput,
                MemberInput,
                LsNrInput,
                DateInput,
                BranchInput,
                SortIdInput,
                WineVarietyInput,
                GradationOeInput,
                GradationKmwInput,
                WineQualityLevelInput,
                WineOriginInput,
                WineKgInput,
                WeightInput,
                GerebeltGewogenInput,
            ];

            ExemptInputs = [
                SearchInput,
                SeasonInput,
                TodayOnlyInput,
                AllSeasonsInput,
                DeliveryList,
                DeliveryPartList,
                MemberAddressField,
            ];

            WeighingButtons = [
                WeighingAButton,
                WeighingBButton,
                WeighingCButton,
                WeighingDButton
            ];

            ViewModel.IsReceipt = receipt;
            // Changes to the view model's modifier collection reach Modifiers_CollectionChanged.
            ViewModel.Modifiers.CollectionChanged += Modifiers_CollectionChanged;
            // Whenever ModifiersInput gets a new ItemsSource, the view model receives a list of
            // its items. A null source becomes an empty list, so this path never sets
            // ModifiersSource to null.
            System.ComponentModel.DependencyPropertyDescriptor.FromProperty(ItemsControl.ItemsSourceProperty, typeof(CheckComboBox)).AddValueChanged(ModifiersInput,
                (_, _) => ViewModel.ModifiersSource = ModifiersInput.ItemsSource?.Cast<Modifier>().ToList() ?? []);

            // Created here but started only in OnInit, after the choice lists are loaded.
            SecondsTimer = new DispatcherTimer();
            SecondsTimer.Tick += new(OnSecondPassed);
            SecondsTimer.Interval = new TimeSpan(0, 0, 1);

            ControlUtils.InitializeDelayTimer(SearchInput, SearchInput_TextChanged);
            // Detaches SearchInput_TextChanged from the text box's own TextChanged event. The
            // handler is left with the call path handed to ControlUtils.InitializeDelayTimer on
            // the line before.
            SearchInput.TextChanged -= SearchInput_TextChanged;
            ViewModel.FilterSeason = Utils.CurrentLastSeason;

            DoShowWarningWindows = false;

            if (ViewModel.IsReceipt) {
                ViewModel.Title = $"Übernahme - {App.BranchName} - Elwig";
                ViewModel.FilterTodayOnly = true;

                // In receipt mode the weighing buttons are matched to the connected scales right
                // away.
                UpdateScales();

                if (App.Client.IsSolvolix) {
                    // RequiredInputs is replaced by a new array that also holds the modifiers
                    // input, but only when the client flag tested here is set.
                    RequiredInputs = [.. RequiredInputs, ModifiersInput];
                }
                ModifiersInput.ItemTemplate = (DataTemplate)ModifiersInput.FindResource("PublicModifierTemplate");
            } else {
                // No weighing happens outside receipt mode, so every weighing button is hidden and
                // disabled.
                WeighingManualButton.Visibility = Visibility.Collapsed;
                WeighingAButton.Visibility = Visibility.Collapsed;
                WeighingBButton.Visibility = Visibility.Collapsed;
                WeighingCButton.Visibility = Visibility.Collapsed;
                WeighingDButton.Visibility = Visibility.Collapsed;
                DisableWeighingButtons();
            }

            // All statistics mode items are cleared first. Then only the one whose index matches
            // ViewModel.StatisticsMode is checked. A value outside 0–4 leaves none checked.
            Menu_Statistics_WineQuality_ModeOe.IsChecked = false;
            Menu_Statistics_WineQuality_ModeKmw1.IsChecked = false;
            Menu_Statistics_WineQuality_ModeKmw2.IsChecked = false;
            Menu_Statistics_WineQuality_ModeKmw5.IsChecked = false;
            Menu_Statistics_WineQuality_ModeKmw10.IsChecked = false;
            switch (ViewModel.StatisticsMode) {
                case 0: Menu_Statistics_WineQuality_ModeOe.IsChecked = true; break;
                case 1: Menu_Statistics_WineQuality_ModeKmw1.IsChecked = true; break;
                case 2: Menu_Statistics_WineQuality_ModeKmw2.IsChecked = true; break;
                case 3: Menu_Statistics_WineQuality_ModeKmw5.IsChecked = true; break;
                case 4: Menu_Statistics_WineQuality_ModeKmw10.IsChecked = true; break;
            }

            // The upload items stay disabled without a sync URL, and each upload handler checks
            // the URL again.
            Menu_Export_UploadFilters.IsEnabled = App.Config.SyncUrl != null;
            Menu_Export_UploadSeason.IsEnabled = App.Config.SyncUrl != null;
        }

        /// <summary>
        /// Opens the list for one member across all seasons. An unknown member number throws
        /// ArgumentException from the constructor, so no window is returned.
        /// </summary>
        public DeliveryAdminWindow(int mgnr) : this(false) {
            // This short-lived context serves only the lookup; the member object found is kept as
            // the filter after the context is disposed.
            using var ctx = new AppDbContext();
            ViewModel.FilterMember = ctx.Members.Find(mgnr) ?? throw new ArgumentException("MgNr argument has invalid value");
            ViewModel.EnableAllSeasons = true;
        }

        protected override async Task OnInit(AppDbContext ctx) {
            await base.OnInit(ctx);
            await RefreshSources(ctx);
            // The first tick is run by hand so date and time are filled in at once instead of one
            // second later.
            OnSecondPassed(null, null);
            SecondsTimer.Start();

            if (ViewModel.IsReceipt) {
                // Receipt mode opens straight into a new delivery.
                NewDeliveryButton_Click(null, null);
                // SingleOrDefaultAsync gives null when the current year has no season, and throws
                // if the query returns more than one.
                var season = await ctx.FetchSeasons(Utils.CurrentYear).SingleOrDefaultAsync();
                if (season == null) InteractionService.ShowWarning("Saison noch nicht erstellt",
                    $"Die Saison für das aktuelle Jahr wurde noch nicht erstellt. Neue Lieferungen können nicht abgespeichert werden.\n\n(Stammdaten → Saisons → Neu anlegen...)");
            }
        }

        /// <summary>
        /// Shows one weighing button per command scale (up to four) and hooks the event scales;
        /// called when the window is built and by App.UpdateScales after a scale (dis)connects.
        /// </summary>
        public void UpdateScales() {
            // Outside receipt mode the buttons stay hidden, as the constructor left them.
            if (!ViewModel.IsReceipt) return;
            // All four buttons are shown first and then hidden from the count down. For example,
            // with n = 2, A and B stay visible while C and D collapse.
            WeighingAButton.Visibility = WeighingBButton.Visibility = WeighingCButton.Visibility = WeighingDButton.Visibility = Visibility.Visible;
            var n = App.CommandScales.Count;
            if (n < 1) WeighingAButton.Visibility = Visibility.Collapsed;
            if (n < 2) WeighingBButton.Visibility = Visibility.Collapsed;
            if (n < 3) WeighingCButton.Visibility = Visibility.Collapsed;
            if (n < 4) WeighingDButton.Visibility = Visibility.Collapsed;
            // A single scale gets a plain label. With several, each label carries its terminal id
            // so the buttons can be told apart.
            if (n == 1) WeighingAButton.Content = "Wiegen";
            if (n > 1) WeighingAButton.Content = $"Wiegen {App.CommandScales[0].ScaleTerminalId}";
            if (n >= 2) WeighingBButton.Content = $"Wiegen {App.CommandScales[1].ScaleTerminalId}";
            if (n >= 3) WeighingCButton.Content = $"Wiegen {App.CommandScales[2].ScaleTerminalId}";
            if (n >= 4) WeighingDButton.Content = $"Wiegen {App.CommandScales[3].ScaleTerminalId}";
            // The manual weighing button moves down 32 units per visible scale button: n = 0 gives
            // a top margin of 10, and n = 3 gives 106.
            WeighingManualButton.Margin = new Thickness(10, 10 + n * 32, 10, 10);

            foreach (var scale in App.EventScales) {
                // Removing the handler before adding it keeps a single subscription per scale when
                // this method runs more than once.
                scale.WeighingEvent -= Scale_Weighing;
                scale.WeighingEvent += Scale_Weighing;
            }

        }

        /// <summary>
        /// A command scale weighs on request; the result fills the weight of the part.
        /// </summary>
        private async void WeighingButton_Click(object sender, RoutedEventArgs evt) {
            // The button's position in WeighingButtons picks the scale; a button without a
            // matching scale does nothing.
            var index = Array.IndexOf(WeighingButtons, sender);
            var scales = App.CommandScales;
            if (index < 0 || index >= scales.Count) return;
            // Every button is disabled during the weighing, so no second request starts on any
            // scale before this one returns.
            DisableWeighingButtons();
            Mouse.OverrideCursor = Cursors.Wait;
            try {
                var res = await scales[index].Weigh();
                SetWeighingResult(scales[index].ScaleTerminalId, res);
                // A successful weighing clears the previous scale error.
                ViewModel.LastScaleError = null;
            } catch (Exception ex) {
                ViewModel.LastScaleError = ex.Message;
                InteractionService.ShowError("Waagenfehler", ex.Message);
            }
            Mouse.OverrideCursor = null;
            EnableWeighingButtons();
        }

        /// <summary>
        /// An event scale reports a weighing by itself; it counts only while a part is entered.
        /// </summary>
        private void Scale_Weighing(object sender, WeighingEventArgs args) {
            // The scale event may come from another thread. BeginInvoke runs the update on the
            // window's dispatcher, and the creating/editing check is made there, at the time the
            // update runs.
            Dispatcher.BeginInvoke(() => {
                if (!IsCreating && !IsEditing) return;
                SetWeighingResult(((IScale)sender).ScaleTerminalId, args.Result);
            });
        }

        private void SetWeighingResult(string scaleTerminalId, WeighingResult res) {
            // Weight, terminal id and the result as JSON are stored together. Any manual weighing
            // reason and the manual flag are cleared, since the weight now comes from a scale.
            ViewModel.Weight = res.Weight;
            ViewModel.ScaleTerminalId = scaleTerminalId;
            ViewModel.WeighingData = res.ToJson();
            ViewModel.ManualWeighingReason = null;
            ManualWeighingInput.IsChecked = false;
        }

        /// <summary>
        /// While a new delivery is entered, date and time follow the clock until the user changes them.
        /// </summary>
        private void OnSecondPassed(object? sender, EventArgs? evt) {
            // Works only while a delivery is being created and none is selected in the list.
            if (!IsCreating || DeliveryList.SelectedItem != null) return;
            var now = DateTime.Now;
            // A value still equal to its recorded default follows the clock, and SetDefaultValue
            // records the new value so the next tick finds it unchanged again. Example: the time
            // shows 09:14, and at 09:15 it becomes 09:15 and the new default. If the user typed
            // 08:30, it differs from the default and stays.
            if (!InputIsNotDefault(DateInput)) {
                ViewModel.Date = $"{now:dd.MM.yyyy}";
                SetDefaultValue(DateInput);
            }
            if (!InputIsNotDefault(TimeInput)) {
                ViewModel.Time = $"{now:HH:mm}";
                SetDefaultValue(TimeInput);
            }
        }

        protected override async Task OnRenewContext(AppDbContext ctx) {
            await base.OnRenewContext(ctx);
            // If the window was opened for a member who no longer exists in the database, it
            // closes instead of listing deliveries for a missing member.
            if (ViewModel.FilterMember is Member fm && await ctx.Members.FindAsync(fm.MgNr) is not Member) {
                Close();
                return;
            }
            // Choice lists are renewed only when no entry is in progress, so they are not swapped
            // under the user's input; the delivery list is refreshed in either case.
            if (!IsEditing && !IsCreating) await RefreshSources(ctx);
            await RefreshList();
        }

        /// <summary>
        /// The lists the inputs choose from: quality levels, modifiers per season, branches,
        /// varieties, attributes, cultivations, origins, cadastral communities and members.
        /// </summary>
        private async Task RefreshSources(AppDbContext ctx) {
            WineQualityLevels = await ctx.FetchWineQualityLevels().ToListAsync();
            // Modifiers are loaded in Ordering order and then grouped by Year; grouping keeps that
            // order within each year's list.
            Modifiers = (await ctx.Modifiers.OrderBy(m => m.Ordering).ToListAsync()).GroupBy(m => m.Year).ToDictionary(g => g.Key, g => g.ToList());
            ControlUtils.RenewItemsSource(BranchInput, await ctx.FetchBranches().ToListAsync());
            ControlUtils.RenewItemsSource(WineVarietyInput, await ctx.FetchWineVarieties().ToListAsync());
            List<object> attrs = await ctx.FetchWineAttributes().Cast<object>().ToListAsync();
            // An empty NullItem is put first, so the attribute list offers an empty choice ahead
            // of the real attributes.
            attrs.Insert(0, new NullItem(""));
            ControlUtils.RenewItemsSource(AttributeInput, attrs, null, ControlUtils.RenewSourceDefault.First);
            ControlUtils.RenewItemsSource(CultivationInput, await ctx.FetchWineCultivations().ToListAsync());
            ControlUtils.RenewItemsSource(WineOriginInput, await ctx.WineOrigins.OrderBy(o => o.Level).ThenBy(o => o.Name).ToListAsync());
            // Only cadastral communities that have a WbKg are listed. Their WbKg and the origin
            // reached through Gem.WbGem are loaded with them.
            ControlUtils.RenewItemsSource(WineKgInput, await ctx.Katastralgemeinden.Where(k => k.WbKg != null).Include(k => k.WbKg).Include(k => k.Gem.WbGem!.Origin).OrderBy(k => k.Name).ToListAsync());
            ControlUtils.RenewItemsSource(MemberInput, await ctx.FetchMembers(isCustomer: !ViewModel.IsReceipt, unfilteredInactive: true).ToListAsync());
            WineQualityLevelInput.ItemsSource = WineQualityLevels;
        }

        private async Task RefreshList(bool updateSort = false) {
            var vm = ViewModel;
            // A cursor set by a caller stays for that caller to reset.
            var cursor = Mouse.OverrideCursor != null;
            if (!cursor) Mouse.OverrideCursor = Cursors.Wait;
            // The filter values this run is for, compared again once the query returns.
            var query = (vm.SearchQuery, vm.FilterSeason, vm.FilterTodayOnly, vm.EnableAllSeasons);
            // The query runs on a thread-pool task with its own context, so the window's context
            // is not used from another thread and the UI stays responsive.
            var (filterNames, filter, deliveries) = await Task.Run(async () => {
                using var ctx = new AppDbContext();
                var (filterNames, deliveryQuery, partQuery, filter, _) = await DeliveryService.GetFilters(vm, ctx);
                // What the list and the form read later is loaded here, while the context is open.
                var deliveries = await deliveryQuery.Include(d => d.Member).ThenInclude(m => m.EmailAddresses).Include(d => d.Branch).Include(d => d.Parts)
                    .OrderByDescending(d => d.DateString).ThenByDescending(d => d.TimeString).ThenByDescending(d => d.LsNr).ToListAsync();
                // Each delivery shows only the parts the filters chose.
                var parts = (await partQuery.Include(p => p.PartModifiers).ThenInclude(m => m.Modifier).Include(p => p.Origin)
                    .Include(p => p.Kg).Include(p => p.Rd).ToListAsync()).ToLookup(p => (p.Year, p.DId));
                // A lookup yields an empty sequence for a key it lacks, so a delivery with no
                // chosen parts gets an empty list rather than an error.
                foreach (var d in deliveries) d.FilteredParts = parts[(d.Year, d.DId)].OrderBy(p => p.DPNr).ToList();
                // Free text ranks the deliveries; only those above three quarters of the best score are kept.
                if (filter.Count > 0 && deliveries.Count > 0) {
                    var scores = deliveries.ToDictionary(d => d, d => d.SearchScore(filter));
                    // Example: a best score of 20 gives a threshold of 15. Deliveries scoring 20
                    // and 16 stay, in descending score order, and one scoring 15 is dropped.
                    var threshold = scores.Max(a => a.Value) * 3 / 4;
                    deliveries = scores.OrderByDescending(a => a.Value).Where(a => a.Value > threshold).Select(a => a.Key).ToList();
                }
                return (filterNames, filter, deliveries);
            });
            // Resets only a cursor that this method set itself.
            if (!cursor) Mouse.OverrideCursor = null;
            // A newer search started meanwhile: its result counts, not this one.
            if (query != (vm.SearchQuery, vm.FilterSeason, vm.FilterTodayOnly, vm.EnableAllSeasons)) return;

            if (!vm.IsReceipt) vm.Title = Utils.GetTitle("Lieferungen", filterNames, filter);
            vm.Deliveries = deliveries;
            ControlUtils.RenewItemsSource(DeliveryList, deliveries, DeliveryList_SelectionChanged,
                filter.Count > 0 ? ControlUtils.RenewSourceDefault.First : ControlUtils.RenewSourceDefault.None, !updateSort);
            // After a search the selected delivery is scrolled into view, since the new order can
            // move it out of sight.
            if (updateSort && DeliveryList.SelectedItem != null) DeliveryList.ScrollIntoView(DeliveryList.SelectedItem);
            // The parts of the selected delivery are new objects after a renewal; the form keeps
            // what is being entered.
            if (!IsEditing && !IsCreating) await RefreshDeliveryParts();
        }

        private void FocusSearchInput(object sender, RoutedEventArgs evt) {
            // Focusing the search is ignored while an entry is open.
            if (!IsEditing && !IsCreating) {
                SearchInput.Focus();
                SearchInput.SelectAll();
            }
        }

        private async void SearchInput_TextChanged(object sender, RoutedEventArgs evt) {
            // Events that arrive before the context has loaded are ignored.
            if (!HasContextLoaded) return;
            ((TextBox)sender).GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
            // The binding is pushed first so vm.SearchQuery holds the typed text when RefreshList
            // reads it. Passing true also scrolls the selection into view.
            await RefreshList(true);
        }

        private async void SeasonInput_TextChanged(object sender, TextChangedEventArgs evt) {
            // No refresh happens while FilterSeason is null.
            if (!HasContextLoaded || ViewModel.FilterSeason is null) return;
            await RefreshList();
        }

        private async void TodayOnlyInput_Changed(object sender, RoutedEventArgs evt) {
            if (!HasContextLoaded) return;
            await RefreshList();
        }

        private async void AllSeasonsInput_Changed(object sender, RoutedEventArgs evt) {
            if (!HasContextLoaded) return;
            await RefreshList();
        }

        /// <summary>
        /// The gradation grid of the wine quality statistics: °Oe, or KMW in steps of 1, 1/2, 1/5, 1/10.
        /// </summary>
        private void Menu_Statistics_WineQuality_Mode_Click(object sender, RoutedEventArgs evt) {
            MenuItem[] items = [Menu_Statistics_WineQuality_ModeOe, Menu_Statistics_WineQuality_ModeKmw1, Menu_Statistics_WineQuality_ModeKmw2,
                Menu_Statistics_WineQuality_ModeKmw5, Menu_Statistics_WineQuality_ModeKmw10];
            // The sender's position gives the mode: 0 for °Oe, and 1 to 4 for the KMW steps. A
            // sender not among the items gives -1, which leaves all of them unchecked.
            ViewModel.StatisticsMode = Array.IndexOf(items, sender);
            for (int i = 0; i < items.Length; i++) items[i].IsChecked = i == ViewModel.StatisticsMode;
        }

        private async void Menu_DeliveryNote_Show_Click(object sender, RoutedEventArgs evt) {
            // Does nothing without a selected delivery; only its Year and DId are handed to the
            // service.
            if (DeliveryList.SelectedItem is not Delivery delivery) return;
            await DeliveryService.GenerateDeliveryNote(delivery.Year, delivery.DId, ExportMode.Show);
        }

        private async void Menu_DeliveryNote_SavePdf_Click(object sender, RoutedEventArgs evt) {
            if (DeliveryList.SelectedItem is not Delivery delivery) return;
            await DeliveryService.GenerateDeliveryNote(delivery.Year, delivery.DId, ExportMode.SavePdf);
        }

        private async void Menu_DeliveryNote_Print_Click(object sender, RoutedEventArgs evt) {
            if (DeliveryList.SelectedItem is not Delivery delivery) return;
            await DeliveryService.GenerateDeliveryNote(delivery.Year, delivery.DId, ExportMode.Print);
        }

        private async void Menu_DeliveryNote_Email_Click(object sender, RoutedEventArgs evt) {
            if (DeliveryList.SelectedItem is not Delivery delivery) return;
            // An email is sent only after the user answers yes.
            if (!InteractionService.AskQuestion("Lieferschein verschicken", "Soll eine E-Mail verschickt werden?", true)) return;
            await DeliveryService.GenerateDeliveryNote(delivery.Year, delivery.DId, ExportMode.Email);
        }

        private async void Menu_Bki_SaveList_Click(object sender, RoutedEventArgs evt) {
            FileInfo? output;
            // Repeats until the user cancels or picks a writable file. An error from opening the
            // file is shown so the user can close it and try again.
            do {
                output = FileService.AskSaveFile("CSV-Datei auswählen", "Upload_BKi.csv", Utils.SpreadsheetFileFilter, FileService.BrowserDocumentsFolder);

                // for multiple attempts to write file when file is already opened
                if (output != null && FileService.OpenFile(output) is Exception ex)
                    InteractionService.ShowError(ex.Message + "\nBitte Datei zuerst schließen und danach auf Ok klicken.");
            } while (output != null && !FileService.IsWritable(output));
            if (output == null) return;
            var filePath = output.FullName;

            // Only deliveries in the current list whose member number is below 1000 are written,
            // one BkiExportDto each.
            var data = ViewModel.Deliveries.Where(d => d.Member.MgNr < 1000).Select(d => new BkiExportDto(d)).ToList();

            try {
                await FileService.WriteCsvTo(filePath, data, BkiExportDto.Mapping);
            } catch (Exception ex) {
                InteractionService.ShowError(ex.Message);
                return;
            }

            // The message shows the file name with its extension but without the folder.
            var filename = FileService.GetFilenameOrNull(filePath) + Path.GetExtension(filePath);
            InteractionService.ShowMessageLine(("In der Datei ", null, false), (filename, null, true),
                                               (" wurden die Daten ", null, false), ("erfolgreich", Brushes.DarkGreen, true),
                                               (" gespeichert.", null, false));

            Logger.Notice($"BKI Liste erstellt [Datei: \"{filePath}\"]");
        }

        private async void Menu_DeliveryJournal_SaveToday_Click(object sender, RoutedEventArgs evt) {
            // Today's journal as a list file. The journal handlers differ only in subject (today,
            // filters, season and branch, or selection) and in export mode.
            await DeliveryService.GenerateDeliveryJournal(ViewModel, DeliveryService.ExportSubject.FromToday, ExportMode.SaveList);
        }

        private async void Menu_DeliveryJournal_SavePdfToday_Click(object sender, RoutedEventArgs evt) {
            await DeliveryService.GenerateDeliveryJournal(ViewModel, DeliveryService.ExportSubject.FromToday, ExportMode.SavePdf);
        }

        private async void Menu_DeliveryJournal_ShowToday_Click(object sender, RoutedEventArgs evt) {
            await DeliveryService.GenerateDeliveryJournal(ViewModel, DeliveryService.ExportSubject.FromToday, ExportMode.Show);
        }

        private async void Menu_DeliveryJournal_PrintToday_Click(object sender, RoutedEventArgs evt) {
            // Also reached through Ctrl+J.
            await DeliveryService.GenerateDeliveryJournal(ViewModel, DeliveryService.ExportSubject.FromToday, ExportMode.Print);
        }

        private async void Menu_DeliveryJournal_SaveFilters_Click(object sender, RoutedEventArgs evt) {
            // Also reached through Ctrl+L.
            await DeliveryService.GenerateDeliveryJournal(ViewModel, DeliveryService.ExportSubject.FromFilters, ExportMode.SaveList);
        }

        private async void Menu_DeliveryJournal_SavePdfFilters_Click(object sender, RoutedEventArgs evt) {
            await DeliveryService.GenerateDeliveryJournal(ViewModel, DeliveryService.ExportSubject.FromFilters, ExportMode.SavePdf);
        }

        private async void Menu_DeliveryJournal_ShowFilters_Click(object sender, RoutedEventArgs evt) {
            // Also reached through Ctrl+O.
            await DeliveryService.GenerateDeliveryJournal(ViewModel, DeliveryService.ExportSubject.FromFilters, ExportMode.Show);
        }

        private async void Menu_DeliveryJournal_PrintFilters_Click(object sender, RoutedEventArgs evt) {
            // Also reached through Ctrl+Shift+O.
            await DeliveryService.GenerateDeliveryJournal(ViewModel, DeliveryService.ExportSubject.FromFilters, ExportMode.Print);
        }

        private async void Menu_Export_ExportSeason_Click(object sender, RoutedEventArgs evt) {
            // Exports with the subject FromSeasonAndBranch rather than the list filters.
            await DeliveryService.GenerateDeliveryJournal(ViewModel, DeliveryService.ExportSubject.FromSeasonAndBranch, ExportMode.Export);
        }

        private async void Menu_Export_ExportFilters_Click(object sender, RoutedEventArgs evt) {
            await DeliveryService.GenerateDeliveryJournal(ViewModel, DeliveryService.ExportSubject.FromFilters, ExportMode.Export);
        }

        private async void Menu_Export_ExportSelected_Click(object sender, RoutedEventArgs evt) {
            await DeliveryService.GenerateDeliveryJournal(ViewModel, DeliveryService.ExportSubject.Selected, ExportMode.Export);
        }

        private async void Menu_Export_UploadSeason_Click(object sender, RoutedEventArgs evt) {
            // This guard is repeated in each upload handler, in line with the menu items disabled
            // in the constructor.
            if (App.Config.SyncUrl == null) return;
            await DeliveryService.GenerateDeliveryJournal(ViewModel, DeliveryService.ExportSubject.FromSeasonAndBranch, ExportMode.Upload);
        }

        private async void Menu_Export_UploadFilters_Click(object sender, RoutedEventArgs evt) {
            if (App.Config.SyncUrl == null) return;
            await DeliveryService.GenerateDeliveryJournal(ViewModel, DeliveryService.ExportSubject.FromFilters, ExportMode.Upload);
        }

        private async void Menu_Export_UploadSelected_Click(object sender, RoutedEventArgs evt) {
            if (App.Config.SyncUrl == null) return;
            await DeliveryService.GenerateDeliveryJournal(ViewModel, DeliveryService.ExportSubject.Selected, ExportMode.Upload);
        }

        private async void Menu_Statistics_WineQuality_ShowToday_Click(object sender, RoutedEventArgs evt) {
            // Shows statistics for today's deliveries. The statistics handlers pass the whole view
            // model, and they differ only in subject and mode.
            await DeliveryService.GenerateWineQualityStatistics(ViewModel, DeliveryService.ExportSubject.FromToday, ExportMode.Show);
        }

        private async void Menu_Statistics_WineQuality_SavePdfToday_Click(object sender, RoutedEventArgs evt) {
            await DeliveryService.GenerateWineQualityStatistics(ViewModel, DeliveryService.ExportSubject.FromToday, ExportMode.SavePdf);
        }

        private async void Menu_Statistics_WineQuality_PrintToday_Click(object sender, RoutedEventArgs evt) {
            // Also reached through Ctrl+Q.
            await DeliveryService.GenerateWineQualityStatistics(ViewModel, DeliveryService.ExportSubject.FromToday, ExportMode.Print);
        }

        private async void Menu_Statistics_WineQuality_ShowFilters_Click(object sender, RoutedEventArgs evt) {
            await DeliveryService.GenerateWineQualityStatistics(ViewModel, DeliveryService.ExportSubject.FromFilters, ExportMode.Show);
        }

        private async void Menu_Statistics_WineQuality_SavePdfFilters_Click(object sender, RoutedEventArgs evt) {
            // Saves the statistics of the filtered deliveries as a PDF.
            await DeliveryService.GenerateWineQualityStatistics(ViewModel, DeliveryService.ExportSubject.FromFilters, ExportMode.SavePdf);
        }

    }

}
