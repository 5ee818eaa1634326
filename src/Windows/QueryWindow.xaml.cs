/*
 * Runs SQL text typed by the user against the application database and either shows the result in
 * a grid or writes it to a CSV file. The Enter and query-button paths and the save paths all read
 * QueryInput.Text and go through ExecuteQuery. ExecuteQuery opens its own connection on each call
 * and buffers every row in memory before returning. Display rebuilds the grid columns from the
 * result schema each time. Save asks for a filename first, then runs the query and the export on a
 * worker task.
 */
using Elwig.Helpers;
using Elwig.Helpers.Export;
using Elwig.Models.Entities;
using Elwig.Services;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.CodeDom.Compiler;
using System.Data.Common;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;

namespace Elwig.Windows
{
    public partial class QueryWindow : Window
    {
        /// <summary>
        /// Created lazily on first access and cached, so every binding gets the same command
        /// instance.
        /// </summary>
        public ICommand EnterCommand => _enterCommand ??= new ActionCommand(async () => await DisplayQuery());
        private ICommand _enterCommand = null!;

        public ICommand SaveCommand => _saveCommand ??= new ActionCommand(async () => await SaveQuery());
        private ICommand _saveCommand = null!;

        public QueryWindow()
        {
            InitializeComponent();
        }

        private async void QueryButton_Click(object sender, RoutedEventArgs evt) => await DisplayQuery();
        private async void SaveButton_Click(object sender, RoutedEventArgs evt) => await SaveQuery();

        private async Task DisplayQuery()
        {
            try
            {
                Mouse.OverrideCursor = Cursors.Wait;
                // The cursor is also reset in the catch block, because an exception here skips the
                // next line and would leave the wait cursor on.
                await DisplayQuery(QueryInput.Text);
                Mouse.OverrideCursor = null;
            }
            catch (Exception ex)
            {
                Mouse.OverrideCursor = null;
                InteractionService.ShowException("Fehler beim Ausführen", ex, false, true);
            }
        }

        private async Task SaveQuery() => await SaveQuery(QueryInput.Text);

        private static async Task<(IList<DbColumn> header, IEnumerable<object[]> rows)> ExecuteQuery(string sqlQuery)
        {
            var rows = new List<object[]>();
            using var cnx = await AppDbContext.ConnectAsync();
            using var cmd = cnx.CreateCommand();
            cmd.CommandText = sqlQuery;
            using var reader = await cmd.ExecuteReaderAsync();
            // The schema is read before any row, so the header is known even when the query
            // returns no rows.
            var header = await reader.GetColumnSchemaAsync();
            while (await reader.ReadAsync())
            {
                var row = new object[reader.FieldCount];
                // Values are filled in column order, so position i in each array matches header[i]
                // and the "[i]" bindings built in DisplayQuery.
                reader.GetValues(row);
                rows.Add(row);
            }
            return (header, rows);
        }

        private async Task DisplayQuery(string sqlQuery)
        {
            var (header, rows) = await ExecuteQuery(sqlQuery);

            var numberStyle = new Style
            {
                Setters =
                {
                    new Setter(TextBlock.TextAlignmentProperty, TextAlignment.Right),
                },
            };


            DataList.Columns.Clear();
            for (var i = 0; i < header.Count; i++)
            {
                var col = header[i];
                DataList.Columns.Add(new DataGridTextColumn
                {
                    Header = col.ColumnName.Replace("_", "__"),
                    Binding = new System.Windows.Data.Binding(string.Format("[{0}]", i)),
                    CellStyle = (col.DataTypeName == "INTEGER" || col.DataTypeName == "REAL") ? numberStyle : null,
                });
            }
            DataList.ItemsSource = rows;
        }

        private static async Task SaveQuery(string sqlQuery)
        {
            var filename = InteractionService.SaveFile("Datenbank Abfrage", "Abfrage", "csv");
            // Null means the dialog was cancelled, and no query runs.
            if (filename == null) return;

            Mouse.OverrideCursor = Cursors.Wait;
            await Task.Run(async () =>
            {
                try
                {
                    var (header, rows) = await ExecuteQuery(sqlQuery);
                    using var csv = new CsvSimple(filename, ';', Utils.UTF8BOM);
                    // The column names become the first CSV line, followed by the data rows,
                    // separated by semicolons.
                    await csv.ExportAsync(rows.Prepend(header.Select(h => h.ColumnName).ToArray()));
                }
                catch (Exception ex)
                {
                    // Errors are handled inside the task, so the awaited task completes and the
                    // cursor reset below is still reached.
                    InteractionService.ShowException("Fehler beim Ausführen", ex, false, true);
                }
            });
            Mouse.OverrideCursor = null;
        }
    }
}
