/*
 * Lets the user assemble a mailing for one season. Documents come from a fixed list or from PDF
 * files, recipients are filtered, and each recipient gets the output by e-mail, by post, both or
 * neither. Changes to documents, recipients or settings recompute Recipients or the counts and
 * discard generated output, so Preview, Print and E-Mail need a fresh Generate. Generation reads
 * the inputs on the UI thread and saves them to App.Client. Then, on a worker thread, it builds
 * each member's documents, renders those for e-mail one by one and merges those for print.
 * Printing and sending then use this output and log each recipient.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Elwig.Documents;
using Elwig.Helpers;
using Elwig.Helpers.Billing;
using Elwig.Models.Entities;
using Elwig.Services;
using MailKit.Net.Smtp;
using Microsoft.EntityFrameworkCore;
using MimeKit;

namespace Elwig.Windows {
    public partial class MailWindow : ContextWindow {
        /// <summary>
        /// Display names of the three built-in document kinds; GetDocuments builds its own list
        /// from the same names.
        /// </summary>
        public static readonly string[] AvaiableDocuments = { MemberDataSheet.Name, DeliveryConfirmation.Name, CreditNote.Name };

        /// <summary>
        /// Values rise from Custom (1) through CreditNote (4). GenerateButton_Click sorts the
        /// selected documents by this value in descending order, so the enum order decides the
        /// order of documents within each member's output.
        /// </summary>
        public enum DocType { Undefined = 0, Custom = 1, MemberDataSheet, DeliveryConfirmation, CreditNote }
        /// <summary>
        /// An entry in the selected documents list. Details depends on Type: the PDF path for
        /// Custom, the season year as int for DeliveryConfirmation, a (year, AvNr) tuple for
        /// CreditNote, and null for MemberDataSheet. GenerateDocuments and UpdateRecipients cast it
        /// back accordingly.
        /// </summary>
        public class SelectedDoc {
            public DocType Type;
            /// <summary>
            /// Shown in the list, and matched by SelectedDocumentsList_MouseDoubleClick to find the
            /// entry to remove.
            /// </summary>
            public string Name { get; set; }
            public object? Details;

            public SelectedDoc(DocType type, string name, object? details = null) {
                Type = type;
                Name = name;
                Details = details;
            }
        }
        /// <summary>
        /// Pairs a document built for one member with its kind; the print pass checks the kind to
        /// decide whether a letterhead has to come first.
        /// </summary>
        public class GeneratedDoc {
            public DocType Type;
            public Document Doc;

            public GeneratedDoc(string pdfPath) {
                Type = DocType.Custom;
                Doc = Document.FromPdf(pdfPath);
            }
            public GeneratedDoc(Document doc) {
                // Any other Document subclass maps to Undefined.
                Type = doc is MemberDataSheet ? DocType.MemberDataSheet : doc is DeliveryConfirmation ? DocType.DeliveryConfirmation : doc is CreditNote ? DocType.CreditNote : DocType.Undefined;
                Doc = doc;
            }
        }

        /// <summary>
        /// Recipient counts kept as dependency properties so bindings see their changes. They are
        /// written only by UpdatePostalEmailRecipients and read back by GenerateDocuments to weight
        /// the progress bar.
        /// </summary>
        public static readonly DependencyProperty PostalAllCountProperty =
            DependencyProperty.Register(nameof(PostalAllCount), typeof(int), typeof(MailWindow));
        public static readonly DependencyProperty PostalWishCountProperty =
            DependencyProperty.Register(nameof(PostalWishCount), typeof(int), typeof(MailWindow));
        public static readonly DependencyProperty PostalNoEmailCountProperty =
            DependencyProperty.Register(nameof(PostalNoEmailCount), typeof(int), typeof(MailWindow));
        public static readonly DependencyProperty EmailAllCountProperty =
            DependencyProperty.Register(nameof(EmailAllCount), typeof(int), typeof(MailWindow));
        public static readonly DependencyProperty EmailWishCountProperty =
            DependencyProperty.Register(nameof(EmailWishCount), typeof(int), typeof(MailWindow));
        /// <summary>
        /// Season the window works on, fixed in the constructor; all year-based queries and
        /// documents use it.
        /// </summary>
        public readonly int Year;

        public int PostalAllCount {
            get => (int)GetValue(PostalAllCountProperty);
            private set => SetValue(PostalAllCountProperty, value);
        }
        public int PostalWishCount {
            get => (int)GetValue(PostalWishCountProperty);
            private set => SetValue(PostalWishCountProperty, value);
        }
        public int PostalNoEmailCount {
            get => (int)GetValue(PostalNoEmailCountProperty);
            private set => SetValue(PostalNoEmailCountProperty, value);
        }
        public int EmailAllCount {
            get => (int)GetValue(EmailAllCountProperty);
            private set => SetValue(EmailAllCountProperty, value);
        }
        public int EmailWishCount {
            get => (int)GetValue(EmailWishCountProperty);
            private set => SetValue(EmailWishCountProperty, value);
        }
        private ICommand? _deleteCommand;

        /// <summary>
        /// Removes the selected entry and then selects the same index if an entry now sits there,
        /// otherwise the one before. With three entries and the last (index 2) removed, two remain
        /// and index 1 is selected. Removing the only entry leaves index -1. Does nothing without a
        /// selection.
        /// </summary>
        public ICommand DeleteCommand {
            get => _deleteCommand ??= new ActionCommand(() => {
                var newSelectedIndex = SelectedDocumentsList.SelectedIndex;
                if (newSelectedIndex == -1)
                    return;
                SelectedDocs.RemoveAt(SelectedDocumentsList.SelectedIndex);
                SelectedDocumentsList.SelectedIndex = newSelectedIndex < SelectedDocumentsList.Items.Count ? newSelectedIndex : newSelectedIndex - 1;
            });
        }

        /// <summary>
        /// Documents chosen by the user, in the order added; SelectedDocumentsList is bound
        /// directly to this collection.
        /// </summary>
        public ObservableCollection<SelectedDoc> SelectedDocs = new();
        /// <summary>
        /// Current recipient set, replaced on every UpdateRecipients call. Its members come with
        /// branch, e-mail addresses and phone numbers included.
        /// </summary>
        public IEnumerable<Member> Recipients = Array.Empty<Member>();

        /// <summary>
        /// Merged output of all postal documents from the last generation. It is null when nothing
        /// is to be printed or after DisposeDocs.
        /// </summary>
        protected Document? PrintDocument;
        /// <summary>
        /// Each printed member's own documents, without the inserted letterhead; used to log sent
        /// mail after printing.
        /// </summary>
        protected Dictionary<Member, List<Document>>? PrintMemberDocuments;
        /// <summary>
        /// Documents to mail, one list per member; set only when at least one member receives
        /// e-mail.
        /// </summary>
        protected Dictionary<Member, List<Document>>? EmailDocuments;

        /// <summary>
        /// Created anew for each generation, cancelled by AbortButton_Click, and passed as the
        /// token to every Generate call.
        /// </summary>
        private System.Threading.CancellationTokenSource? CancelGeneration;

        /// <summary>
        /// Sets up the window from the stored client settings, then leaves the filter lists to
        /// OnRenewContext.
        /// </summary>
        public MailWindow(int? year = null) {
            InitializeComponent();
            {
                using var ctx = new AppDbContext();
                // Falls back from the argument to the latest season in the database, then to the
                // current calendar year. For example, with seasons 2022 and 2023 and no argument,
                // Year is 2023.
                Year = year ?? ctx.Seasons.OrderByDescending(s => s.Year).FirstOrDefault()?.Year ?? DateTime.Today.Year;
                Title = $"Rundschreiben - Lese {Year} - Elwig";
                // Listed at once, so that AddDeliveryConfirmation and AddCreditNote find them in a
                // window that has just been opened.
                AvaiableDocumentsList.ItemsSource = GetDocuments(ctx.Seasons.Include(s => s.PaymentVariants).SingleOrDefault(s => s.Year == Year));
            }
            SelectedDocumentsList.ItemsSource = SelectedDocs;
            // Footer and non-deliverer inputs belong only to delivery confirmations and credit
            // notes; SelectedDocumentsList_SelectionChanged shows them when such an entry is
            // selected.
            DocumentNonDeliverersInput.Visibility = Visibility.Hidden;
            DocumentFooterLabel.Visibility = Visibility.Hidden;
            DeliveryConfirmationFooterInput.Visibility = Visibility.Hidden;
            CreditNoteFooterInput.Visibility = Visibility.Hidden;
            // Default filter: active members, regardless of organic or officer status.
            RecipientsActiveMembersInput.IsChecked = true;
            MemberOrganicIndifferentInput.IsChecked = true;
            MemberOfficerIndifferentInput.IsChecked = true;
            DeliveryConfirmationFooterInput.Text = App.Client.TextDeliveryConfirmation;
            CreditNoteFooterInput.Text = App.Client.TextCreditNote;
            DocumentNonDeliverersInput.IsChecked = App.Client.MailIncludeNonDeliverers;
            DoublePagedInput.IsChecked = App.Client.MailDoublePaged;
            // MailSendPostal 0 is nobody, 1 those without e-mail, 2 those wishing post, 3 all.
            // Below, MailSendEmail 0 is nobody, 1 those wishing e-mail, 2 all, and MailOrdering 0
            // is member number, 1 name, 2 postal code. UpdateClientParameters writes back the same
            // encoding; a value outside it leaves the group unchecked.
            switch (App.Client.MailSendPostal) {
            case 0: PostalNobodyInput.IsChecked = true; break;
            case 1: PostalNoEmailInput.IsChecked = true; break;
            case 2: PostalWishInput.IsChecked = true; break;
            case 3: PostalAllInput.IsChecked = true; break;
            }
            switch (App.Client.MailSendEmail) {
            case 0: EmailNobodyInput.IsChecked = true; break;
            case 1: EmailWishInput.IsChecked = true; break;
            case 2: EmailAllInput.IsChecked = true; break;
            }
            switch (App.Client.MailOrdering) {
            case 0: OrderMgNrInput.IsChecked = true; break;
            case 1: OrderNameInput.IsChecked = true; break;
            case 2: OrderPlzInput.IsChecked = true; break;
            }
            PostalSender1.Text = App.Client.Sender1;
            PostalSender2.Text = App.Client.Sender2;
            PostalLocation.Text = App.BranchLocation;
            // Same dd.MM.yyyy format that GenerateButton_Click parses with ParseExact.
            PostalDate.Text = $"{DateTime.Today:dd.MM.yyyy}";
            // Null stored texts fall back to defaults. UpdateClientParameters stores blank inputs
            // as null, so clearing a field brings back the default next time.
            EmailSubjectInput.Text = App.Client.TextEmailSubject ?? "Rundschreiben";
            EmailBodyInput.Text = App.Client.TextEmailBody ?? "Sehr geehrtes Mitglied,\n\nim Anhang finden Sie das aktuelle Rundschreiben.\n\nIhre Winzergenossenschaft\n";
        }

        /// <summary>
        /// List positions carry meaning: index 0 is always the member data sheet, index 1 the
        /// delivery confirmation for Year, and from index 2 one credit note per payment variant in
        /// AvNr order. DocumentAddButton_Click, AddDeliveryConfirmation and AddCreditNote pick the
        /// document kind by these positions. Without a season, only the data sheet is offered.
        /// </summary>
        private List<string> GetDocuments(Season? season) {
            var docs = new List<string> { MemberDataSheet.Name };
            if (season != null) {
                docs.Add($"{DeliveryConfirmation.Name} {Year}");
                // A credit note entry is the document name, " – " and the variant name; the
                // variant is later found again by splitting on that separator and taking the last
                // part.
                docs.AddRange(season.PaymentVariants.OrderBy(v => v.AvNr).Select(v => CreditNote.Name + " – " + v.Name));
            }
            return docs;
        }

        /// <summary>
        /// Refreshes the document list and every filter list from the database, then recomputes
        /// recipients once.
        /// </summary>
        protected async override Task OnRenewContext(AppDbContext ctx) {
            var season = await ctx.Seasons.Include(s => s.PaymentVariants).Where(s => s.Year == Year).SingleOrDefaultAsync();
            AvaiableDocumentsList.ItemsSource = GetDocuments(season);

            ControlUtils.RenewItemsSource(MemberBranchInput, await ctx.FetchBranches().ToListAsync(),
                                          MemberInput_SelectionChanged);
            // An empty selection, as after the first load, is replaced by selecting all. The
            // handler is detached meanwhile so that SelectAll does not start an UpdateRecipients
            // run of its own; the single call at the end covers all lists.
            if (MemberBranchInput.SelectedItems.Count == 0) {
                MemberBranchInput.SelectionChanged -= MemberInput_SelectionChanged;
                MemberBranchInput.SelectAll();
                MemberBranchInput.SelectionChanged += MemberInput_SelectionChanged;
            }
            // Only entries whose WbKg has members are offered, sorted by name.
            ControlUtils.RenewItemsSource(MemberKgInput, await ctx.Katastralgemeinden.Where(k => k.WbKg.Members.Count != 0).OrderBy(k => k.Name).ToListAsync(),
                                          MemberInput_SelectionChanged);
            if (MemberKgInput.SelectedItems.Count == 0) {
                MemberKgInput.SelectionChanged -= MemberInput_SelectionChanged;
                MemberKgInput.SelectAll();
                MemberKgInput.SelectionChanged += MemberInput_SelectionChanged;
            }
            ControlUtils.RenewItemsSource(MemberAreaCmtInput, await ctx.AreaCommitmentTypes.OrderBy(a => a.VtrgId).ToListAsync(),
                                          MemberInput_SelectionChanged);
            if (MemberAreaCmtInput.SelectedItems.Count == 0) {
                MemberAreaCmtInput.SelectionChanged -= MemberInput_SelectionChanged;
                MemberAreaCmtInput.SelectAll();
                MemberAreaCmtInput.SelectionChanged += MemberInput_SelectionChanged;
            }
            // Delivery schedules of Year only, sorted by date string, branch name and description.
            ControlUtils.RenewItemsSource(MemberDeliveryAncmtInput, await ctx.DeliverySchedules.Where(s => s.Year == Year).OrderBy(s => s.DateString).ThenBy(s => s.Branch.Name).ThenBy(s => s.Description).ToListAsync(),
                                          MemberInput_SelectionChanged);
            if (MemberDeliveryAncmtInput.SelectedItems.Count == 0) {
                MemberDeliveryAncmtInput.SelectionChanged -= MemberInput_SelectionChanged;
                MemberDeliveryAncmtInput.SelectAll();
                MemberDeliveryAncmtInput.SelectionChanged += MemberInput_SelectionChanged;
            }
            // Candidates for the custom recipient mode: active members, with the same related data
            // that UpdateRecipients includes.
            ControlUtils.RenewItemsSource(MemberCustomInput, await ctx.Members.Where(m => m.IsActive).OrderBy(m => m.Name).ThenBy(m => m.GivenName).Include(m => m.Branch).Include(m => m.EmailAddresses).Include(m => m.TelephoneNumbers).ToListAsync(),
                                          MemberInput_SelectionChanged);
            if (MemberCustomInput.SelectedItems.Count == 0) {
                MemberCustomInput.SelectionChanged -= MemberInput_SelectionChanged;
                MemberCustomInput.SelectAll();
                MemberCustomInput.SelectionChanged += MemberInput_SelectionChanged;
            }
            await UpdateRecipients(ctx);
        }

        /// <summary>
        /// Drops generated documents. It is called on input changes so that stale output cannot be
        /// previewed, printed or sent. Buttons and the progress bar are reset only once the window
        /// is loaded.
        /// </summary>
        private void ResetDocuments() {
            DisposeDocs();
            if (IsLoaded) {
                PreviewButton.IsEnabled = false;
                PrintButton.IsEnabled = false;
                EmailButton.IsEnabled = false;
                ProgressBar.Value = 0;
            }
        }

        /// <summary>
        /// Freezes the form while generating, printing or sending. Text boxes become read-only
        /// rather than disabled; combo boxes, check boxes, list boxes and radio buttons are
        /// disabled. UnlockInputs reverses each step.
        /// </summary>
        private void LockInputs() {
            DocumentAddButton.IsEnabled = false;
            DocumentRemoveButton.IsEnabled = false;
            SelectDocumentButton.IsEnabled = false;
            foreach (var ti in ControlUtils.FindAllChildren<TextBox>(this)) {
                ti.IsReadOnly = true;
            }
            foreach (var ci in ControlUtils.FindAllChildren<ComboBox>(this)) {
                ci.IsEnabled = false;
            }
            foreach (var bi in ControlUtils.FindAllChildren<CheckBox>(this)) {
                bi.IsEnabled = false;
            }
            foreach (var li in ControlUtils.FindAllChildren<ListBox>(this)) {
                li.IsEnabled = false;
            }
            foreach (var ri in ControlUtils.FindAllChildren<RadioButton>(this)) {
                ri.IsEnabled = false;
            }
        }

        private void UnlockInputs() {
            DocumentAddButton.IsEnabled = true;
            DocumentRemoveButton.IsEnabled = true;
            SelectDocumentButton.IsEnabled = true;
            foreach (var ti in ControlUtils.FindAllChildren<TextBox>(this)) {
                ti.IsReadOnly = false;
            }
            foreach (var ci in ControlUtils.FindAllChildren<ComboBox>(this)) {
                ci.IsEnabled = true;
            }
            foreach (var bi in ControlUtils.FindAllChildren<CheckBox>(this)) {
                bi.IsEnabled = true;
            }
            foreach (var li in ControlUtils.FindAllChildren<ListBox>(this)) {
                li.IsEnabled = true;
            }
            foreach (var ri in ControlUtils.FindAllChildren<RadioButton>(this)) {
                ri.IsEnabled = true;
            }
        }

        private void Menu_Help_Log_Click(object sender, RoutedEventArgs evt) {
            var win = new MailLogWindow();
            win.Show();
        }

        /// <summary>
        /// Moves to the second tab and stops accepting dropped files; BackButton_Click reverses
        /// both.
        /// </summary>
        private void ContinueButton_Click(object sender, RoutedEventArgs evt) {
            TabControl.SelectedIndex = 1;
            TabControl.AllowDrop = false;
        }

        private void BackButton_Click(object sender, RoutedEventArgs evt) {
            TabControl.SelectedIndex = 0;
            TabControl.AllowDrop = true;
        }

        /// <summary>
        /// Adds each dropped file with the extension .pdf as a custom document, then recomputes
        /// recipients. The extension test is case-sensitive, so a file ending in .PDF is skipped.
        /// UpdateRecipients runs here because the selected documents take part in the recipient
        /// query.
        /// </summary>
        private async void Document_Drop(object sender, DragEventArgs evt) {
            if (evt.Data.GetDataPresent(DataFormats.FileDrop)) {
                foreach (var file in (string[])evt.Data.GetData(DataFormats.FileDrop)) {
                    if (Path.GetExtension(file) != ".pdf")
                        continue;
                    SelectedDocs.Add(new(DocType.Custom, Path.GetFileName(file), file));
                }
                using var ctx = new AppDbContext();
                await UpdateRecipients(ctx);
            }
        }

        /// <summary>
        /// Marks drag-over as handled only while the first tab is shown.
        /// </summary>
        private void Document_PreviwDragOver(object sender, DragEventArgs evt) {
            evt.Handled = TabControl.SelectedIndex == 0;
        }

        private void AvaiableDocumentsList_SelectionChanged(object sender, RoutedEventArgs evt) {
            DocumentAddButton.IsEnabled = AvaiableDocumentsList.SelectedIndex != -1;
        }

        /// <summary>
        /// Shows the settings for the selected entry. A delivery confirmation gets the
        /// non-deliverer option and its footer, a credit note gets its footer, and other kinds get
        /// none. The footer label's top margin is 40 with the non-deliverer option shown and 10
        /// without it.
        /// </summary>
        private void SelectedDocumentsList_SelectionChanged(object sender, RoutedEventArgs evt) {
            DocumentRemoveButton.IsEnabled = SelectedDocumentsList.SelectedIndex != -1;
            if (SelectedDocumentsList.SelectedItem is SelectedDoc doc) {
                DocumentBox.Header = doc.Name;
                if (doc.Type == DocType.DeliveryConfirmation) {
                    DocumentNonDeliverersInput.Visibility = Visibility.Visible;
                    DocumentFooterLabel.Visibility = Visibility.Visible;
                    DeliveryConfirmationFooterInput.Visibility = Visibility.Visible;
                    CreditNoteFooterInput.Visibility = Visibility.Hidden;
                    DocumentFooterLabel.Margin = new(10, 40, 0, 10);
                } else if (doc.Type == DocType.CreditNote) {
                    DocumentNonDeliverersInput.Visibility = Visibility.Hidden;
                    DocumentFooterLabel.Visibility = Visibility.Visible;
                    DeliveryConfirmationFooterInput.Visibility = Visibility.Hidden;
                    CreditNoteFooterInput.Visibility = Visibility.Visible;
                    DocumentFooterLabel.Margin = new(10, 10, 0, 10);
                } else {
                    DocumentNonDeliverersInput.Visibility = Visibility.Hidden;
                    DocumentFooterLabel.Visibility = Visibility.Hidden;
                    DeliveryConfirmationFooterInput.Visibility = Visibility.Hidden;
                    CreditNoteFooterInput.Visibility = Visibility.Hidden;
                }
            } else {
                DocumentBox.Header = "Dokument";
                DocumentNonDeliverersInput.Visibility = Visibility.Hidden;
                DocumentFooterLabel.Visibility = Visibility.Hidden;
                DeliveryConfirmationFooterInput.Visibility = Visibility.Hidden;
                CreditNoteFooterInput.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Double click adds the clicked item. The clicked element must be a Border or a TextBlock;
        /// its text is looked up in ItemsSource to select the matching index, then the add handler
        /// runs. Unmatched text gives index -1, and the add handler then returns because nothing is
        /// selected.
        /// </summary>
        private void AvaiableDocumentsList_MouseDoubleClick(object sender, MouseEventArgs evt) {
            if (evt.LeftButton != MouseButtonState.Pressed)
                return;
            object src = evt.OriginalSource;
            if (src is Border b)
                src = (b.Child as ContentPresenter)?.Content?.ToString() ?? "";
            else if (src is TextBlock t)
                src = t.Text;
            else
                return;
            AvaiableDocumentsList.SelectedIndex = AvaiableDocumentsList.ItemsSource.Cast<Object>().ToList().IndexOf(src);
            DocumentAddButton_Click(sender, null);
        }

        private void SelectedDocumentsList_MouseDoubleClick(object sender, MouseEventArgs evt) {
            if (evt.LeftButton != MouseButtonState.Pressed)
                return;
            var src = evt.OriginalSource;
            if (src is Border b)
                src = (b.Child as ContentPresenter)?.Content?.ToString() ?? "";
            else if (src is TextBlock t)
                src = t.Text;
            else
                return;
            // Selects the first entry with the clicked name, so among duplicate names the earliest
            // is removed. No match leaves nothing selected, and DeleteCommand then does nothing.
            SelectedDocumentsList.SelectedItem = SelectedDocs.FirstOrDefault(d => d.Name == (string)src);
            DocumentRemoveButton_Click(sender, null);
        }

        /// <summary>
        /// Adds the selected available document, choosing its kind from the list position built by
        /// GetDocuments. Adding a delivery confirmation or credit note also switches the recipient
        /// filter to members with deliveries or with credits. Duplicates are not checked here. The
        /// context is disposed in finally, also on the early return.
        /// </summary>
        private async void DocumentAddButton_Click(object sender, RoutedEventArgs? evt) {
            var pos = AvaiableDocumentsList.SelectedIndex;
            var ctx = new AppDbContext();
            try {
                if (AvaiableDocumentsList.SelectedItem is not string doc) return;

                if (pos == 0) {
                    SelectedDocs.Add(new(DocType.MemberDataSheet, doc));
                } else if (pos == 1) {
                    SelectedDocs.Add(new(DocType.DeliveryConfirmation, doc, Year));
                    RecipientsDeliveryMembersInput.IsChecked = true;
                } else if (pos >= 2) {
                    var name = doc.Split(" – ", StringSplitOptions.None).Last();
                    // SingleAsync throws if no variant, or more than one variant, of Year has this
                    // name.
                    var pv = await ctx.PaymentVariants.Where(v => v.Year == Year && v.Name == name).SingleAsync();
                    // Keeps year and AvNr so that generation and the credit recipient filter
                    // address the variant without its name.
                    SelectedDocs.Add(new(DocType.CreditNote, doc, (pv.Year, pv.AvNr)));
                    RecipientsCreditMembersInput.IsChecked = true;
                }
                // Selecting the new entry raises SelectedDocumentsList_SelectionChanged, which
                // shows its footer inputs.
                SelectedDocumentsList.SelectedIndex = SelectedDocs.Count - 1;
                await UpdateRecipients(ctx);
            } finally {
                ctx?.Dispose();
            }
        }

        /// <summary>
        /// Removes through DeleteCommand first, so the recipient query already sees the reduced
        /// document list.
        /// </summary>
        private async void DocumentRemoveButton_Click(object sender, RoutedEventArgs? evt) {
            DeleteCommand.Execute(null);
            var ctx = new AppDbContext();
            try {
                await UpdateRecipients(ctx);
            } finally {
                ctx?.Dispose();
            }
        }

        /// <summary>
        /// Lets the user add several PDF files at once. Each becomes a custom document named after
        /// its file name, with the full path kept in Details.
        /// </summary>
        private async void SelectDocumentButton_Click(object sender, RoutedEventArgs? evt) {
            var dlg = new Microsoft.Win32.OpenFileDialog {
                Title = "Dokument auswählen - Elwig",
                DefaultExt = "pdf",
                Filter = "PDF-Dokument (*.pdf)|*.pdf",
                Multiselect = true,
            };
            if (dlg.ShowDialog() == true) {
                foreach (var file in dlg.FileNames) {
                    if (Path.GetExtension(file) != ".pdf")
                        continue;
                    SelectedDocs.Add(new(DocType.Custom, Path.GetFileName(file), file));
                }
                using var ctx = new AppDbContext();
                await UpdateRecipients(ctx);
            }
        }

        /// <summary>
        /// Applies the chosen recipient mode. Custom mode hides the branch, Kg, organic and officer
        /// filters and shows the member list instead. The area commitment and delivery announcement
        /// lists appear only with their own mode. Recipients are then recomputed.
        /// </summary>
        private async void RecipientsInput_Changed(object sender, RoutedEventArgs evt) {
            var vis = (RecipientsCustomInput.IsChecked ?? false) ? Visibility.Hidden : Visibility.Visible;
            MemberBranchLabel.Visibility = vis;
            MemberBranchInput.Visibility = vis;
            MemberKgLabel.Visibility = vis;
            MemberKgInput.Visibility = vis;
            MemberOrganicLabel.Visibility = vis;
            MemberOrganicYesInput.Visibility = vis;
            MemberOrganicNoInput.Visibility = vis;
            MemberOrganicIndifferentInput.Visibility = vis;
            MemberOfficerLabel.Visibility = vis;
            MemberOfficerYesInput.Visibility = vis;
            MemberOfficerNoInput.Visibility = vis;
            MemberOfficerIndifferentInput.Visibility = vis;
            MemberAreaCmtInput.Visibility = (RecipientsAreaCmtMembersInput.IsChecked ?? false) ? Visibility.Visible : Visibility.Hidden;
            MemberAreaCmtLabel.Visibility = (RecipientsAreaCmtMembersInput.IsChecked ?? false) ? Visibility.Visible : Visibility.Hidden;
            MemberDeliveryAncmtInput.Visibility = (RecipientsDeliveryAncmtMembersInput.IsChecked ?? false) ? Visibility.Visible : Visibility.Hidden;
            MemberDeliveryAncmtLabel.Visibility = (RecipientsDeliveryAncmtMembersInput.IsChecked ?? false) ? Visibility.Visible : Visibility.Hidden;
            MemberCustomInput.Visibility = (RecipientsCustomInput.IsChecked ?? false) ? Visibility.Visible : Visibility.Hidden;
            var ctx = new AppDbContext();
            try {
                await UpdateRecipients(ctx);
            } finally {
                ctx?.Dispose();
            }
        }

        private async void MemberInput_SelectionChanged(object sender, SelectionChangedEventArgs evt) {
            var ctx = new AppDbContext();
            try {
                await UpdateRecipients(ctx);
            } finally {
                ctx?.Dispose();
            }
        }

        private async void MemberInput_Checked(object sender, RoutedEventArgs evt) {
            var ctx = new AppDbContext();
            try {
                await UpdateRecipients(ctx);
            } finally {
                ctx?.Dispose();
            }
        }

        /// <summary>
        /// Every edit of the date discards generated documents, since the date is set as each
        /// document's Date.
        /// </summary>
        private void Date_TextChanged(object sender, RoutedEventArgs evt) {
            Validator.CheckDate((TextBox)sender, true);
            ResetDocuments();
        }

        /// <summary>
        /// An invalid date is replaced, on leaving the field, by today's date in dd.MM.yyyy, the
        /// format GenerateButton_Click parses.
        /// </summary>
        private void Date_LostFocus(object sender, RoutedEventArgs evt) {
            if (!Validator.CheckDate((TextBox)sender, true).IsValid)
                ((TextBox)sender).Text = $"{DateTime.Today:dd.MM.yyyy}";
        }

        /// <summary>
        /// Recomputes Recipients from the recipient inputs, then refreshes the counts. In custom
        /// mode the selected members are used as they are. Otherwise a query on ctx is narrowed
        /// filter by filter and run with branch, e-mail addresses and phone numbers included.
        /// </summary>
        private async Task UpdateRecipients(AppDbContext ctx) {
            Recipients = RecipientsCustomInput.IsChecked ?? false
                ? MemberCustomInput.SelectedItems.Cast<Member>().ToList()
                : await ((Func<Task<List<Member>>>)(async () => {
                    var members = ctx.Members.AsQueryable();
                    // A list with every entry selected adds no condition, so a fully selected list
                    // never narrows the result.
                    if (MemberBranchInput.SelectedItems.Count != MemberBranchInput.Items.Count) {
                        var zwst = MemberBranchInput.SelectedItems.Cast<Branch>().Select(b => b.ZwstId).ToList();
                        members = members.Where(m => zwst.Contains(m.ZwstId));
                    }
                    if (MemberKgInput.SelectedItems.Count != MemberKgInput.Items.Count) {
                        var kgs = MemberKgInput.SelectedItems.Cast<AT_Kg>().Select(k => k.KgNr).ToList();
                        members = members.Where(m => kgs.Contains((int)m.DefaultKgNr!));
                    }
                    // The Yes and No options filter; the indifferent option adds no condition.
                    if (MemberOrganicYesInput.IsChecked ?? false)
                        members = members.Where(m => m.IsOrganic);
                    else if (MemberOrganicNoInput.IsChecked ?? false)
                        members = members.Where(m => !m.IsOrganic);
                    if (MemberOfficerYesInput.IsChecked ?? false)
                        members = members.Where(m => m.IsOfficer);
                    else if (MemberOfficerNoInput.IsChecked ?? false)
                        members = members.Where(m => !m.IsOfficer);
                    // Only the first checked mode in this chain applies. Area commitment mode
                    // matches active members holding a commitment of a selected type that is
                    // active in Year.
                    if (RecipientsAreaCmtMembersInput.IsChecked ?? false) {
                        var vtrgs = MemberAreaCmtInput.SelectedItems.Cast<AreaCmtType>().Select(a => a.VtrgId).ToList();
                        members = members.Where(m => m.IsActive && m.AreaCommitments.AsQueryable().Where(Utils.ActiveAreaCommitments(Year)).Any(c => vtrgs.Contains(c.VtrgId)));
                    } else if (RecipientsDeliveryAncmtMembersInput.IsChecked ?? false) {
                        var dsnrs = MemberDeliveryAncmtInput.SelectedItems.Cast<DeliverySchedule>().Select(s => s.DsNr).ToList();
                        // Members who announced a delivery for Year in one of the selected
                        // schedules.
                        members = members.Where(m => m.Announcements.Any(a => a.Year == Year && dsnrs.Contains(a.DsNr)));
                    } else if (RecipientsDeliveryMembersInput.IsChecked ?? false) {
                        // Members with any delivery in Year, whether active or not.
                        members = members.Where(m => m.Deliveries.Any(d => d.Year == Year));
                    } else if (RecipientsNonDeliveryMembersInput.IsChecked ?? false) {
                        // Active members without a delivery in Year.
                        members = members.Where(m => m.IsActive && !m.Deliveries.Any(d => d.Year == Year));
                    } else if ((RecipientsActiveMembersInput.IsChecked ?? false) && SelectedDocs.Any(d => d.Type == DocType.DeliveryConfirmation || d.Type == DocType.CreditNote)) {
                        // Active-members mode widens when a delivery confirmation or credit note
                        // is selected: inactive members who delivered in Year are included as
                        // well.
                        members = members.Where(m => m.IsActive || m.Deliveries.Any(d => d.Year == Year));
                    } else if (RecipientsCreditMembersInput.IsChecked ?? false) {
                        // Collects the AvNr of every selected credit note, while the year comes
                        // from Year; members with a credit for Year under one of these numbers
                        // match.
                        var avnrs = SelectedDocs.Where(d => d.Type == DocType.CreditNote).Select(d => ((int, int)?)d.Details!).Select(d => d?.Item2).ToList();
                        members = members.Where(m => m.Credits.Any(c => c.Year == Year && avnrs.Contains(c.AvNr)));
                    } else {
                        // Fallback when no other mode applies: active members.
                        members = members.Where(m => m.IsActive);
                    }
                    return await members.Include(m => m.Branch).Include(m => m.EmailAddresses).Include(m => m.TelephoneNumbers).ToListAsync();
                }))();
            // The counts are recomputed, and generated output discarded, after every recipient
            // change.
            UpdatePostalEmailRecipients();
        }

        private void EmailInput_Changed(object sender, RoutedEventArgs evt) {
            UpdatePostalEmailRecipients();
        }

        /// <summary>
        /// Derives the five counts from Recipients and the chosen modes. Example: 100 recipients,
        /// 60 with an address, 40 of those wishing e-mail, 30 wishing post, e-mail mode 1. Then
        /// emailCount is 40 and PostalNoEmailCount is 100 - 40 = 60, so postal mode 1 prints 60 and
        /// mode 2 prints 30. Ends by discarding generated documents.
        /// </summary>
        private void UpdatePostalEmailRecipients() {
            var emailMode = (EmailAllInput.IsChecked ?? false) ? 2 : (EmailWishInput.IsChecked ?? false) ? 1 : 0;
            var printMode = (PostalAllInput.IsChecked ?? false) ? 3 : (PostalWishInput.IsChecked ?? false) ? 2 : (PostalNoEmailInput.IsChecked ?? false) ? 1 : 0;
            // Both e-mail counts require at least one address, so a member wishing e-mail without
            // an address gets no e-mail.
            EmailAllCount = Recipients.Count(m => m.EmailAddresses.Count > 0);
            EmailWishCount = Recipients.Count(m => m.EmailAddresses.Count > 0 && m.ContactViaEmail);
            PostalAllCount = Recipients.Count();
            PostalWishCount = Recipients.Count(m => m.ContactViaPost);
            var emailCount = emailMode == 2 ? EmailAllCount : emailMode == 1 ? EmailWishCount : 0;
            // Depends on the current e-mail mode; with e-mail mode 0 it equals PostalAllCount.
            PostalNoEmailCount = PostalAllCount - emailCount;
            var postalCount = printMode == 3 ? PostalAllCount : printMode == 2 ? PostalWishCount : printMode == 1 ? PostalNoEmailCount : 0;
            // Status texts are written only once the window is loaded, while the counts are always
            // updated.
            if (IsLoaded) {
                StatusRecipients.Text = $"{Recipients.Count():N0}";
                StatusPostalRecipients.Text = $"{postalCount:N0}";
                StatusEmailRecipients.Text = $"{emailCount:N0}";
            }
            ResetDocuments();
        }

        /// <summary>
        /// Writes each mail setting that differs from App.Client back to it, then saves with a
        /// single UpdateValues call only if something changed. Mode numbers follow the encoding
        /// read in the constructor.
        /// </summary>
        private async Task UpdateClientParameters() {
            var update = false;
            var inclNonDeliverers = DocumentNonDeliverersInput.IsChecked ?? false;
            if (inclNonDeliverers != App.Client.MailIncludeNonDeliverers) {
                App.Client.MailIncludeNonDeliverers = inclNonDeliverers;
                update = true;
            }

            // Input that is empty after trimming is stored as null, which the constructor turns
            // back into a default for subject and body.
            var text1 = DeliveryConfirmationFooterInput.Text.Trim();
            if (text1.Length == 0)
                text1 = null!;
            if (text1 != App.Client.TextDeliveryConfirmation) {
                App.Client.TextDeliveryConfirmation = text1;
                update = true;
            }
            var text2 = CreditNoteFooterInput.Text.Trim();
            if (text2.Length == 0)
                text2 = null!;
            if (text2 != App.Client.TextCreditNote) {
                App.Client.TextCreditNote = text2;
                update = true;
            }
            var postal = 0;
            if (PostalAllInput.IsChecked ?? false)
                postal = 3;
            else if (PostalWishInput.IsChecked ?? false)
                postal = 2;
            else if (PostalNoEmailInput.IsChecked ?? false)
                postal = 1;
            if (postal != App.Client.MailSendPostal) {
                App.Client.MailSendPostal = postal;
                update = true;
            }

            var email = 0;
            if (EmailAllInput.IsChecked ?? false)
                email = 2;
            else if (EmailWishInput.IsChecked ?? false)
                email = 1;
            if (email != App.Client.MailSendEmail) {
                App.Client.MailSendEmail = email;
                update = true;
            }

            var order = 0;
            if (OrderNameInput.IsChecked ?? false)
                order = 1;
            else if (OrderPlzInput.IsChecked ?? false)
                order = 2;
            if (order != App.Client.MailOrdering) {
                App.Client.MailOrdering = order;
                update = true;
            }

            var doublePaged = DoublePagedInput.IsChecked ?? false;
            if (doublePaged != App.Client.MailDoublePaged) {
                App.Client.MailDoublePaged = doublePaged;
                update = true;
            }
            var sender2 = PostalSender2.Text.Trim();
            if (sender2 != App.Client.Sender2) {
                App.Client.Sender2 = sender2;
                update = true;
            }

            var emailSubj = EmailSubjectInput.Text.Trim();
            if (emailSubj.Length == 0)
                emailSubj = null!;
            if (emailSubj != App.Client.TextEmailSubject) {
                App.Client.TextEmailSubject = emailSubj;
                update = true;
            }
            var emailText = EmailBodyInput.Text.Trim();
            if (emailText.Length == 0)
                emailText = null!;
            if (emailText != App.Client.TextEmailBody) {
                App.Client.TextEmailBody = emailText;
                update = true;
            }

            if (update)
                await App.Client.UpdateValues();
        }

        /// <summary>
        /// Disposes the print document and all e-mail documents, and clears both references.
        /// Exceptions from Dispose are swallowed so that one failure does not stop the rest.
        /// </summary>
        private void DisposeDocs() {
            try {
                PrintDocument?.Dispose();
                PrintDocument = null;
            } catch { }
            if (EmailDocuments != null) {
                foreach (var (_, docs) in EmailDocuments) {
                    foreach (var doc in docs) {
                        try {
                            doc?.Dispose();
                        } catch { }
                    }
                }
                EmailDocuments = null;
            }
        }

        /// <summary>
        /// Releases the token source and the generated documents when the window closes.
        /// </summary>
        private void Window_Closed(object sender, EventArgs evt) {
            CancelGeneration?.Dispose();
            DisposeDocs();
        }

        /// <summary>
        /// Disables itself and requests cancellation; the token reaches each Generate call in
        /// GenerateDocuments.
        /// </summary>
        private async void AbortButton_Click(object sender, RoutedEventArgs evt) {
            AbortButton.IsEnabled = false;
            CancelGeneration?.Cancel();
        }

        /// <summary>
        /// Runs one generation: locks the form, swaps Generate for Abort, discards old output,
        /// saves the settings, then generates on a worker thread. Preview is enabled after success.
        /// Print and E-Mail are enabled only when matching output exists and no preliminary
        /// documents were produced, and E-Mail also only with SMTP configured. Any exception,
        /// cancellation included, is shown, and finally restores the form.
        /// </summary>
        private async void GenerateButton_Click(object sender, RoutedEventArgs evt) {
            LockInputs();
            PreviewButton.IsEnabled = false;
            PrintButton.IsEnabled = false;
            EmailButton.IsEnabled = false;
            Mouse.OverrideCursor = Cursors.Wait;
            AbortButton.IsEnabled = true;
            AbortButton.Visibility = Visibility.Visible;
            GenerateButton.IsEnabled = false;
            GenerateButton.Visibility = Visibility.Hidden;

            DisposeDocs();
            // Must come before generation, because GenerateDocuments reads
            // App.Client.MailIncludeNonDeliverers, which this call sets from the check box.
            await UpdateClientParameters();
            CancelGeneration?.Dispose();
            CancelGeneration = new();
            try {
                var doublePaged = DoublePagedInput.IsChecked ?? false;
                var location = PostalLocation.Text.Trim();
                // Descending DocType puts credit notes first, then delivery confirmations and
                // member data sheets, with custom PDFs last. Selecting a custom PDF and a data
                // sheet thus yields, for each member, the data sheet followed by the PDF.
                var docs = SelectedDocs.OrderByDescending(d => d.Type).ToList();
                var recipients = Recipients;
                // Postal code order uses the billing address where a member has one, but only when
                // a delivery confirmation or credit note is included; otherwise it uses the
                // member's own address. Ties go by place name, name, given name and member number.
                if (OrderMgNrInput.IsChecked ?? false)
                    recipients = recipients.OrderBy(m => m.MgNr).ToList();
                else if (OrderNameInput.IsChecked ?? false)
                    recipients = recipients.OrderBy(m => m.Name).ThenBy(m => m.GivenName).ThenBy(m => m.MgNr).ToList();
                else if (OrderPlzInput.IsChecked ?? false)
                    if (docs.Any(d => d.Type == DocType.DeliveryConfirmation || d.Type == DocType.CreditNote))
                        recipients = recipients.OrderBy(m => m.BillingAddress?.PostalDest.AtPlz?.Plz ?? m.PostalDest.AtPlz?.Plz)
                            .ThenBy(m => m.BillingAddress?.PostalDest.AtPlz?.Ort.Name ?? m.PostalDest.AtPlz?.Ort.Name).ThenBy(m => m.Name).ThenBy(m => m.GivenName).ThenBy(m => m.MgNr)
                            .ToList();
                    else
                        recipients = recipients.OrderBy(m => m.PostalDest.AtPlz?.Plz).ThenBy(m => m.PostalDest.AtPlz?.Ort.Name).ThenBy(m => m.Name).ThenBy(m => m.GivenName).ThenBy(m => m.MgNr)
                            .ToList();
                // Read here on the UI thread, like the other settings, because GenerateDocuments
                // runs on a worker thread.
                var printDate = DateOnly.ParseExact(PostalDate.Text, "dd.MM.yyyy");
                var printMode = (PostalAllInput.IsChecked ?? false) ? 3 : (PostalWishInput.IsChecked ?? false) ? 2 : (PostalNoEmailInput.IsChecked ?? false) ? 1 : 0;
                var emailMode = (EmailAllInput.IsChecked ?? false) ? 2 : (EmailWishInput.IsChecked ?? false) ? 1 : 0;
                var hasPreviewDocs = await Task.Run(async () => await GenerateDocuments(doublePaged, location, docs, recipients, printDate, printMode, emailMode));
                PreviewButton.IsEnabled = true;
                // Preliminary documents block printing and sending but not the preview.
                PrintButton.IsEnabled = PrintDocument != null && !hasPreviewDocs;
                EmailButton.IsEnabled = EmailDocuments != null && !hasPreviewDocs && App.Config.Smtp != null;
            } catch (Exception ex) {
                InteractionService.ShowException(ex);
            } finally {
                UnlockInputs();
                GenerateButton.IsEnabled = true;
                GenerateButton.Visibility = Visibility.Visible;
                AbortButton.IsEnabled = false;
                AbortButton.Visibility = Visibility.Hidden;
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Builds and renders all documents on a worker thread, reaching controls only through
        /// App.MainDispatcher. First it loads shared data for each selected delivery confirmation
        /// or credit note. Then it builds each member's documents, renders those for e-mail one by
        /// one, and finally merges and renders those for print. Returns whether any built document
        /// is preliminary.
        /// </summary>
        private async Task<bool> GenerateDocuments(bool doublePaged, string location, List<SelectedDoc> docs, IEnumerable<Member> recipients, DateOnly postalDate, int printMode, int emailMode) {
            App.MainDispatcher.Invoke(() => ProgressBar.Value = 0);
            var ctx = new AppDbContext();
            try {
                Dictionary<int, IDictionary<int, Models.Dtos.DeliveryConfirmationDeliveryData>> dcData = new();
                Dictionary<(int, int), (IDictionary<int, Models.Dtos.CreditNoteDeliveryData>, IDictionary<int, PaymentMember>, BillingData)> cnData = new();
                foreach (var doc in docs) {
                    if (doc.Type == DocType.DeliveryConfirmation) {
                        // Before the delivery data is loaded, the season is finished and its
                        // buckets calculated through Billing; HintContextChange follows these
                        // database changes.
                        var year = (int)doc.Details!;
                        var b = await Billing.Create(year);
                        await b.FinishSeason();
                        await b.CalculateBuckets();
                        App.HintContextChange();
                        // Keyed by year, then by member number.
                        dcData[year] = await Models.Dtos.DeliveryConfirmationDeliveryData.ForSeason(ctx.DeliveryParts, year);
                    } else if (doc.Type == DocType.CreditNote) {
                        // For each variant: delivery data, payments and billing data, the first
                        // two looked up by member number later.
                        var (year, avnr) = ((int, int))doc.Details!;
                        cnData[(year, avnr)] = (await Models.Dtos.CreditNoteDeliveryData.ForPaymentVariant(ctx.CreditNoteDeliveryRows, ctx.PaymentVariants, year, avnr),
                                                await ctx.MemberPayments.Where(p => p.Year == year && p.AvNr == avnr).ToDictionaryAsync(c => c.MgNr),
                                                BillingData.FromJson((await ctx.PaymentVariants.FindAsync(year, avnr))!.Data));
                        await ctx.GetMemberAreaCommitmentBuckets(year);
                    }
                }

                // The postal and e-mail counts computed by UpdatePostalEmailRecipients are read on
                // the UI thread.
                var (printNum, emailNum) = App.MainDispatcher.Invoke(() => {
                    double printCount = printMode == 3 ? PostalAllCount : printMode == 2 ? PostalWishCount : printMode == 1 ? PostalNoEmailCount : 0;
                    double emailCount = emailMode == 2 ? EmailAllCount : emailMode == 1 ? EmailWishCount : 0;
                    return (printCount, emailCount);
                });
                // Progress weights, as shares of 100: half a unit per recipient for building, one
                // per e-mail member, and printNum for print. Example: 10 recipients, 4 by e-mail,
                // 6 by post gives totalNum 6 + 4 + 10 / 2 = 15. Building ends at 100 × 10 / 2 / 15
                // ≈ 33.3, e-mail adds 100 × 4 / 15 ≈ 26.7, and print fills the last 40 when its
                // progress reaches 100.
                var totalNum = printNum + emailNum + recipients.Count() / 2;
                double offset = 0;

                // Builds each member's documents in the sorted document order; ToList runs this
                // here, together with the progress updates. A failing document is shown and left
                // out without stopping the others.
                var memberDocs = recipients.Select((m, i) => new { Member = m, Docs = docs.SelectMany(doc => {
                    try {
                        App.MainDispatcher.Invoke(() => ProgressBar.Value = offset + 100.0 * i / 2 / totalNum);
                        if (doc.Type == DocType.Custom) {
                            // Each member gets a separate Document loaded from the same PDF path.
                            return new[] { new GeneratedDoc((string)doc.Details!) };
                        } else if (doc.Type == DocType.MemberDataSheet) {
                            return new[] { new GeneratedDoc(new MemberDataSheet(m) { Date = postalDate }) };
                        } else if (doc.Type == DocType.DeliveryConfirmation) {
                            var year = (int)doc.Details!;
                            // A member without delivery data for the year gets an empty
                            // confirmation if non-deliverers are included, and none otherwise.
                            if (!dcData[year].TryGetValue(m.MgNr, out var data)) {
                                if (App.Client.MailIncludeNonDeliverers)
                                    data = Models.Dtos.DeliveryConfirmationDeliveryData.CreateEmpty(year, m);
                                else
                                    return Array.Empty<GeneratedDoc>();
                            }
                            return new[] { new GeneratedDoc(new DeliveryConfirmation(year, m, postalDate, data) { Date = postalDate } ) };
                        } else if (doc.Type == DocType.CreditNote) {
                            var (year, avnr) = ((int, int))doc.Details!;
                            var (dc, pm, bd) = cnData[(year, avnr)];
                            try {
                                // A member lacking a payment or delivery entry for the variant
                                // throws on lookup and silently gets no credit note.
                                return new[] { new GeneratedDoc(new CreditNote(pm[m.MgNr], postalDate, bd, dc[m.MgNr], null!) { Date = postalDate } ) };
                            } catch (Exception) {
                                return Array.Empty<GeneratedDoc>();
                            }
                        }
                        // Reached for Undefined or any other kind; the catch below shows the
                        // exception and skips the document.
                        throw new NotImplementedException("Invalid DocType");
                    } catch (Exception ex) {
                        InteractionService.ShowException(ex);
                        return Array.Empty<GeneratedDoc>();
                    } finally {
                        // Moves the bar to the end of member i's half-unit step.
                        App.MainDispatcher.Invoke(() => ProgressBar.Value = offset + 100.0 * (i + 1) / 2 / totalNum);
                    }
                }).ToList() }).ToList();
                offset += 100.0 * memberDocs.Count / 2 / totalNum;

                // Preliminary documents need confirmation; declining throws
                // OperationCanceledException, which GenerateButton_Click shows.
                var hasPreviewDocs = memberDocs.Any(m => m.Docs.Any(d => d.Doc.IsPreview));
                if (hasPreviewDocs && !InteractionService.AskContinue("Vorläufige Dokumente",
                    "Einige der ausgewählten Dokumente sind nur als vorläufig zu betrachten und können daher nicht verschickt/ausgedruckt werden!\n\n" +
                    "Dies könnte an einer noch nicht festgesetzen Auszahlungsvariante liegen oder daran, dass nicht alle Adressaten/Empfänger eine Traubengutschrift erhalten\n" +
                    "(\"Empfänger von Gutschriften\").\n\n" +
                    "Soll mit dem Generieren fortgefahren werden?"))
                    throw new OperationCanceledException("Dokumentenerzeugung abgebrochen!");

                // E-mail goes to members with at least one address when the mode is 2, or when the
                // mode is 1 and they wish e-mail. These documents are single-paged, carry no
                // sender block and get the location.
                var email = memberDocs.Where(d => d.Member.EmailAddresses.Count > 0 && (emailMode == 2 || (emailMode == 1 && d.Member.ContactViaEmail))).ToDictionary(d => d.Member, m => {
                    var docs = m.Docs.Select(d => d.Doc).ToList();
                    foreach (var doc in docs) {
                        doc.IsDoublePaged = false;
                        if (doc is BusinessDocument bd) {
                            bd.IncludeSender = false;
                            bd.Location = location;
                        }
                    }
                    return docs;
                });
                // Member numbers receiving e-mail, used by postal mode 1.
                var emailRecipients = email.Select(d => d.Key.MgNr).ToHashSet();
                // Left null when nobody gets e-mail, which keeps the E-Mail button disabled.
                if (email.Count > 0)
                    EmailDocuments = email;
                foreach (var (item1, index1) in email.Select((e, i) => (item: e, index: i))) {
                    foreach (var (item2, index2) in item1.Value.Select((d, i) => (item: d, index: i))) {
                        // Each document is rendered separately with the cancel token. For e-mail
                        // member index1 with n documents, document index2 reports offset + v ×
                        // (index2 + 1) / n / totalNum + 100 × index1 / totalNum.
                        await item2.Generate(ctx, CancelGeneration?.Token,
                            new Progress<double>(v => App.MainDispatcher.Invoke(() => ProgressBar.Value = offset + v * (index2 + 1) / item1.Value.Count / totalNum + 100.0 * index1 / totalNum)));
                    }
                }
                // The same Document objects can appear again in the print pass below, which
                // changes IsDoublePaged and IncludeSender only after e-mail rendering has
                // finished.
                offset += 100.0 * email.Count / totalNum;

                // Postal mode 3 takes everyone, mode 2 those wishing post, and mode 1 those not in
                // the e-mail set, which matches PostalNoEmailCount.
                var printMemberDocs = memberDocs.Where(d => printMode == 3 || (printMode == 2 && d.Member.ContactViaPost) || (printMode == 1 && !emailRecipients.Contains(d.Member.MgNr))).ToList();
                var printDocs = printMemberDocs.SelectMany(d => {
                    var docs = d.Docs.Select(d => d.Doc).ToList();
                    // A letterhead comes first when a member's output is empty or starts with a
                    // custom PDF. Given the sort order, that means the member has only custom PDFs
                    // or nothing.
                    if (docs.Count == 0 || d.Docs[0].Type == DocType.Custom)
                        docs.Insert(0, new Letterhead(d.Member));
                    docs.ForEach(doc => {
                        doc.IsDoublePaged = doublePaged;
                        if (doc is BusinessDocument bd) {
                            bd.Location = location;
                        }
                    });
                    // Only a member's first document, if it is a business document, gets the
                    // sender block.
                    if (docs.Count > 0) {
                        if (docs[0] is BusinessDocument bd)
                            bd.IncludeSender = true;
                    }
                    return docs;
                }).ToList();
                if (printDocs.Count > 0) {
                    // All members' print documents become one merged document, rendered in a
                    // single pass.
                    var print = Document.Merge(printDocs);
                    await print.Generate(ctx, CancelGeneration?.Token,
                        new Progress<double>(v => App.MainDispatcher.Invoke(() => ProgressBar.Value = offset + v * printNum / totalNum)));
                    PrintDocument = print;
                    // Keeps each member's own documents, without the letterhead, for the sent-mail
                    // log.
                    PrintMemberDocuments = printMemberDocs.ToDictionary(m => m.Member, m => m.Docs.Select(d => d.Doc).ToList());
                } else {
                    PrintDocument = null;
                    PrintMemberDocuments = null;
                }

                // Sets 100 at the end, whatever rounding occurred in the weights.
                App.MainDispatcher.Invoke(() => ProgressBar.Value = 100);
                return hasPreviewDocs;
            } finally {
                ctx?.Dispose();
            }
        }

        /// <summary>
        /// Saves the output to a chosen folder and then opens that folder in Explorer. The merged
        /// print becomes Print.pdf, and each e-mail member's documents go under E-Mail in a folder
        /// named after the member, as files numbered from 01 in attachment order, e.g.
        /// 01.title.pdf.
        /// </summary>
        private async void PreviewButton_Click(object sender, RoutedEventArgs evt) {
            var dlg = new Microsoft.Win32.OpenFolderDialog {
                Title = "Ordner auswählen - Elwig",
            };
            if (dlg.ShowDialog() == true) {
                Mouse.OverrideCursor = Cursors.Wait;
                await Task.Run(() => {
                    PrintDocument?.SaveTo(dlg.FolderName + "/Print.pdf");
                    if (EmailDocuments != null) {
                        foreach (var (member, docs) in EmailDocuments) {
                            var folder = dlg.FolderName + "/E-Mail/" + Utils.NormalizeFileName(member.AdministrativeName.Trim());
                            Directory.CreateDirectory(folder);
                            foreach (var (doc, i) in docs.Select((p, i) => (doc: p, index: i))) {
                                var name = Utils.NormalizeFileName(doc.Title);
                                doc.SaveTo($"{folder}/{i + 1:00}.{name}.pdf");
                            }
                        }
                    }
                });
                Mouse.OverrideCursor = null;
                System.Diagnostics.Process.Start("explorer.exe", dlg.FolderName);
            }
        }

        /// <summary>
        /// Prints after a confirmation that shows the sheet and page counts. In debug configuration
        /// the document is only shown and no sent mail is logged. Otherwise each printed member is
        /// logged with the address of its first business document, or else its full address, and
        /// with its first title as subject, or Briefkopf when it has no documents of its own.
        /// </summary>
        private async void PrintButton_Click(object sender, RoutedEventArgs evt) {
            if (PrintDocument == null || PrintMemberDocuments == null)
                return;
            PrintButton.IsEnabled = false;
            GenerateButton.IsEnabled = false;
            LockInputs();
            if (InteractionService.AskQuestion("Rundschreiben drucken", $"Sollen {PrintDocument.Pages} Blätter ({PrintDocument.TotalPages} Seiten) gedruckt werden?", false)) {
                Mouse.OverrideCursor = Cursors.Wait;
                await Task.Run(async () => {
                    if (App.Config.Debug) {
                        PrintDocument.Show();
                    } else {
                        await PrintDocument.Print();
                        await Utils.AddSentMails(PrintMemberDocuments.Select(d => (
                            "postal",
                            d.Key.MgNr,
                            d.Key.AdministrativeName,
                            new[] { d.Value.Select(b => (b as BusinessDocument)?.Address).Where(a => a != null).FirstOrDefault() ?? d.Key.FullAddress },
                            d.Value.Select(c => c.Title).FirstOrDefault("Briefkopf"),
                            d.Value.Select(e => e.Title).ToArray()
                        )));
                    }
                });
                Mouse.OverrideCursor = null;
            }
            // Restored whether or not printing was confirmed.
            PrintButton.IsEnabled = true;
            GenerateButton.IsEnabled = true;
            UnlockInputs();
        }

        /// <summary>
        /// Sends one message per member in EmailDocuments over a single SMTP connection, after the
        /// user confirms the count. The body text is logged once with the message count, and each
        /// message is logged after it is sent.
        /// </summary>
        private async void EmailButton_Click(object sender, RoutedEventArgs evt) {
            if (App.Config.Smtp == null || EmailDocuments == null)
                return;
            EmailButton.IsEnabled = false;
            GenerateButton.IsEnabled = false;
            LockInputs();
            SmtpClient? client = null;
            try {
                Mouse.OverrideCursor = Cursors.Wait;
                // Connects on a worker thread before asking; a connection failure ends in the
                // catch below.
                client = await Task.Run(Utils.GetSmtpClient);
                Mouse.OverrideCursor = null;
                if (InteractionService.AskQuestion("Rundschreiben verschicken", $"Sollen {EmailDocuments.Count:N0} E-Mails verschickt werden?", false)) {
                    Mouse.OverrideCursor = Cursors.Wait;
                    // Subject, body and date are captured on the UI thread, and all messages share
                    // the same date.
                    var subject = EmailSubjectInput.Text;
                    var text = EmailBodyInput.Text;
                    var date = DateTime.Now;
                    await Task.Run(async () => {
                        await Utils.AddSentMailBody(subject, text, EmailDocuments.Count);
                        foreach (var (member, docs) in EmailDocuments) {
                            using MimeMessage msg = new() {
                                From = { new MailboxAddress(App.Client.NameFull, App.Config.Smtp.Value.From) },
                            };
                            // Every address of the member, ordered by Nr, goes into To of one
                            // message.
                            msg.To.AddRange(member.EmailAddresses.OrderBy(a => a.Nr).Select(a => new MailboxAddress(member.AdministrativeName, a.Address)));
                            msg.Subject = subject;
                            msg.Date = date;
                            // A multipart/mixed body: the plain text first, then one PDF
                            // attachment per document, named after its normalised title.
                            Multipart multipart = new("mixed") {
                                new TextPart("plain") { Text = text },
                            };
                            foreach (var doc in docs) {
                                var filename = Utils.NormalizeFileName(doc.Title);
                                multipart.Add(doc.AsEmailAttachment(filename + ".pdf"));
                            }
                            msg.Body = multipart;
                            await client.SendAsync(msg);
                            await Utils.AddSentMails(new[] {
                                ("email",
                                member.MgNr,
                                member.AdministrativeName,
                                member.EmailAddresses.OrderBy(a => a.Nr).Select(a => a.Address).ToArray(),
                                subject,
                                docs.Select(d => d.Title).ToArray())
                            });
                            // Pauses SmtpWait seconds after each message; e.g. 0.5 gives 500 ms.
                            await Task.Delay((int)(App.Config.SmtpWait * 1000));
                        }
                    });
                    // If sending stops on an error, the messages already sent stay logged, the
                    // rest are not sent, and the error is shown instead of this message.
                    InteractionService.ShowInformation("Rundschreiben verschicken", "Erfolgreich alle E-Mails verschickt!\n\nEs kann einige Minuten dauern, bis die E-Mails in den Posteingängen der Empfänger aufscheinen.");
                }
            } catch (Exception ex) {
                InteractionService.ShowException(ex);
            } finally {
                // The connection is closed and released even when the question was declined.
                if (client != null)
                    await client.DisconnectAsync(true);
                client?.Dispose();
                EmailButton.IsEnabled = true;
                GenerateButton.IsEnabled = true;
                UnlockInputs();
                Mouse.OverrideCursor = null;
            }
        }

        /// <summary>
        /// Adds a delivery confirmation for Year from outside the window. It is ignored while
        /// Generate is disabled or if one is already selected, and it relies on index 1 of the list
        /// built by GetDocuments.
        /// </summary>
        public void AddDeliveryConfirmation() {
            if (!GenerateButton.IsEnabled) return;
            AvaiableDocumentsList.SelectedIndex = 1;
            if (AvaiableDocumentsList.SelectedItem is not string doc ||
                SelectedDocs.Any(d => d.Type == DocType.DeliveryConfirmation)) return;

            SelectedDocs.Add(new(DocType.DeliveryConfirmation, doc, Year));
            SelectedDocumentsList.SelectedIndex = SelectedDocs.Count - 1;
            RecipientsDeliveryMembersInput.IsChecked = true;
        }

        /// <summary>
        /// Adds the credit note of the payment variant at index in AvNr order, i.e. list position 2
        /// + index; index 0 selects the variant with the lowest AvNr. It is ignored while Generate
        /// is disabled or if any credit note is already selected.
        /// </summary>
        public void AddCreditNote(int index) {
            if (!GenerateButton.IsEnabled) return;
            AvaiableDocumentsList.SelectedIndex = 2 + index;
            if (AvaiableDocumentsList.SelectedItem is not string doc ||
                SelectedDocs.Any(d => d.Type == DocType.CreditNote)) return;

            var name = doc.Split(" – ", StringSplitOptions.None).Last();
            using var ctx = new AppDbContext();
            // Single throws if no variant, or several variants, of Year have that name.
            var pv = ctx.PaymentVariants.Where(v => v.Year == Year && v.Name == name).Single();
            SelectedDocs.Add(new(DocType.CreditNote, doc, (pv.Year, pv.AvNr)));
            SelectedDocumentsList.SelectedIndex = SelectedDocs.Count - 1;
            RecipientsCreditMembersInput.IsChecked = true;
        }

        /// <summary>
        /// Discards generated documents on every text change.
        /// </summary>
        private void DocumentInput_TextChanged(object sender, TextChangedEventArgs evt) {
            ResetDocuments();
        }

        private void PostalLocation_TextChanged(object sender, TextChangedEventArgs evt) {
            ResetDocuments();
        }

        /// <summary>
        /// A changed postal mode changes the postal count; UpdatePostalEmailRecipients also
        /// discards output.
        /// </summary>
        private void PostalInput_Changed(object sender, RoutedEventArgs evt) {
            UpdatePostalEmailRecipients();
        }

        /// <summary>
        /// Recipient order decides document order, so output is discarded.
        /// </summary>
        private void OrderInput_Changed(object sender, RoutedEventArgs evt) {
            ResetDocuments();
        }

        private void DoublePagedInput_Changed(object sender, RoutedEventArgs evt) {
            ResetDocuments();
        }

        private void PostalSender_TextChanged(object sender, TextChangedEventArgs evt) {
            ResetDocuments();
        }
    }
}
