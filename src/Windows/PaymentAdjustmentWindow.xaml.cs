/*
 * Loads the season's entries from payment_custom into a dictionary keyed by member number. It then
 * lists every active member, plus any other member who has an entry, sorted by name, given name
 * and number. Edits change only the in-memory Rows, and the total below the grid is recomputed
 * after each cell edit. Saving first checks every amount. Then, in one transaction, it replaces
 * all entries of the year with one row for each member whose amount parses and is not zero.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Elwig.Helpers;
using Elwig.Services;
using Microsoft.EntityFrameworkCore;

namespace Elwig.Windows;

/// <summary>
/// The per-member custom surcharges and deductions of a season (table payment_custom, amounts in
/// cents like the credit columns), which BillingVariant.Commit deducts as custom_mod when a
/// variant considers custom modifiers. Lists the active members and those with an entry.
/// </summary>
public partial class PaymentAdjustmentWindow : Window
{
    public class AdjustmentRow
    {
        public int MgNr { get; set; }
        public string Name { get; set; } = "";
        public string Amount { get; set; } = "";
        public string? Comment { get; set; }
    }

    private class CustomRow
    {
        public int MgNr { get; set; }
        public long Amount { get; set; }
        public string? Comment { get; set; }
    }

    public readonly int Year;
    private List<AdjustmentRow> Rows = [];

    public PaymentAdjustmentWindow(int year)
    {
        Year = year;
        InitializeComponent();
        Title = $"Anpassungen - Saison {year} - Elwig";
        Loaded += async (_, _) => await Load();
    }

    private async Task Load()
    {
        using var ctx = new AppDbContext();
        var custom = await ctx.Database.SqlQuery<CustomRow>($"SELECT mgnr AS MgNr, amount AS Amount, comment AS Comment FROM payment_custom WHERE year = {Year}")
            .ToDictionaryAsync(c => c.MgNr);
        var mgnrs = custom.Keys.ToList();
        // Members with an entry are listed even when inactive. Saving deletes the whole year and
        // re-inserts only listed rows, so an entry left out here would be lost.
        var members = await ctx.Members.Where(m => m.IsActive || mgnrs.Contains(m.MgNr))
            .OrderBy(m => m.Name).ThenBy(m => m.GivenName).ThenBy(m => m.MgNr).ToListAsync();
        // Members without an entry get an empty amount. Stored values are shown with two decimals
        // through DecFromDb(2).
        Rows = members.Select(m => new AdjustmentRow
        {
            MgNr = m.MgNr,
            Name = m.AdministrativeName,
            Amount = custom.TryGetValue(m.MgNr, out var c) ? $"{c.Amount.DecFromDb(2):N2}" : "",
            Comment = custom.GetValueOrDefault(m.MgNr)?.Comment,
        }).ToList();
        AdjustmentList.ItemsSource = Rows;
        UpdateSum();
    }

    /// <summary>
    /// Removes the group separator from Utils before parsing with the current culture, so text in
    /// the N2 format shown by Load parses back. Empty or malformed text gives false.
    /// </summary>
    private static bool TryParse(string text, out decimal d) =>
        decimal.TryParse(text.Replace(Utils.GroupSeparator, ""), NumberStyles.Number, CultureInfo.CurrentCulture, out d);

    private void UpdateSum()
    {
        // Empty or malformed amounts count as 0, so the total stays usable while an edit is half
        // typed.
        var sum = Rows.Sum(r => TryParse(r.Amount, out var d) ? d : 0);
        SumText.Text = $"Summe: {sum:N2} €";
    }

    private void AdjustmentList_CellEditEnding(object? sender, DataGridCellEditEndingEventArgs evt)
    {
        SaveButton.IsEnabled = true;
        // The edited value reaches the row only after this event.
        Dispatcher.BeginInvoke(UpdateSum);
    }

    private async void SaveButton_Click(object sender, RoutedEventArgs evt)
    {
        // Commits a pending edit first, so that a value still in an open cell is in Rows before it
        // is checked and stored.
        AdjustmentList.CommitEdit(DataGridEditingUnit.Row, true);
        // Blank amounts are allowed and mean no entry. Only non-blank text that fails to parse
        // blocks the save.
        var invalid = Rows.Where(r => r.Amount.Trim().Length > 0 && !TryParse(r.Amount, out _)).ToList();
        if (invalid.Count > 0)
        {
            InteractionService.ShowWarning("Anpassungen speichern", $"Ungültiger Betrag bei MgNr. {string.Join(", ", invalid.Select(r => r.MgNr))}!");
            return;
        }
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            using var ctx = new AppDbContext();
            using var tx = await ctx.Database.BeginTransactionAsync();
            // Deleting first means a member whose amount was cleared loses the entry. If an insert
            // fails, the transaction is disposed without commit and the old rows remain.
            await ctx.Database.ExecuteSqlAsync($"DELETE FROM payment_custom WHERE year = {Year}");
            foreach (var r in Rows)
            {
                // An amount of zero is not stored, so typing 0 removes the entry just as clearing
                // it does.
                if (!TryParse(r.Amount, out var amount) || amount == 0) continue;
                var value = amount.DecToDb(2);
                var comment = string.IsNullOrWhiteSpace(r.Comment) ? null : r.Comment.Trim();
                // The interpolated values reach the database as parameters. A blank comment is
                // stored as NULL.
                await ctx.Database.ExecuteSqlAsync($"INSERT INTO payment_custom (year, mgnr, amount, comment) VALUES ({Year}, {r.MgNr}, {value}, {comment})");
            }
            await tx.CommitAsync();
            App.HintContextChange();
            SaveButton.IsEnabled = false;
        }
        catch (Exception ex)
        {
            InteractionService.ShowDbException("Anpassungen speichern", ex);
        }
        // Runs after both success and a reported error, so the wait cursor never stays.
        Mouse.OverrideCursor = null;
    }

    private void CloseButton_Click(object sender, RoutedEventArgs evt)
    {
        Close();
    }
}
