/*
 * Routes dialogs through up to three layers: a one-shot Next* handler for that kind of dialog,
 * then the permanent Override, then a WPF MessageBox or SaveFileDialog. A Next* handler is cleared
 * right after one use, so it must be set again for each dialog it should answer, while Override
 * stays until it is reset. Override gets a kind string, the title and the text; for yes/no
 * questions any non-null result means yes. The exception helpers build the message text, with
 * extra hints for SQLite errors, before showing it as an error or a warning.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace Elwig.Services
{
    public static class InteractionService
    {
        /// <summary>
        /// While set, replaces the dialogs that have no Next* handler; the first argument names the
        /// kind. For SaveFile the result is the file name, for questions only null versus non-null
        /// matters, and for plain messages it is ignored.
        /// </summary>
        public static Func<string, string, string, string>? Override;

        /// <summary>
        /// Each is consumed by the next dialog of its kind; NextContinue serves both AskContinue
        /// and AskContinueYesNo.
        /// </summary>
        public static Action<string, string>? NextInformation;
        public static Action<string, string>? NextWarning;
        public static Action<string, string>? NextError;
        public static Func<string, string, bool>? NextContinue;
        public static Func<string, string, bool>? NextConfirmation;
        public static Func<string, string, bool>? NextQuestion;
        public static Func<string, string, string>? NextSave;

        public static void ShowInformation(string title, string text)
        {
            if (NextInformation != null)
            {
                NextInformation(title, text);
                NextInformation = null;
                return;
            }
            if (Override != null)
            {
                Override("information", title, text);
                return;
            }
            MessageBox.Show(text, title, MessageBoxButton.OK, MessageBoxImage.Information);
        }

        public static bool AskContinue(string title, string text)
        {
            if (NextContinue != null)
            {
                bool result = NextContinue(title, text);
                NextContinue = null;
                return result;
            }
            if (Override != null)
            {
                return Override("continue", title, text) != null;
            }
            // Cancel is the default button, so pressing Enter does not continue.
            return MessageBox.Show(text, title, MessageBoxButton.OKCancel, MessageBoxImage.Warning,
                MessageBoxResult.Cancel) == MessageBoxResult.OK;
        }

        /// <summary>
        /// Returns null only from the message box, on Cancel or when it is closed; the handler and
        /// Override paths give true or false.
        /// </summary>
        public static bool? AskContinueYesNo(string title, string text)
        {
            if (NextContinue != null)
            {
                bool result = NextContinue(title, text);
                NextContinue = null;
                return result;
            }
            if (Override != null)
            {
                return Override("continue", title, text) != null;
            }
            var result2 = MessageBox.Show(text, title, MessageBoxButton.YesNoCancel, MessageBoxImage.Warning,
                MessageBoxResult.Cancel);
            return result2 switch
            {
                MessageBoxResult.No => false,
                MessageBoxResult.Yes => true,
                _ => null
            };
        }

        public static bool AskConfirmation(string title, string text)
        {
            if (NextConfirmation != null)
            {
                bool result = NextConfirmation(title, text);
                NextConfirmation = null;
                return result;
            }
            if (Override != null)
            {
                return Override("confirm", title, text) != null;
            }
            return MessageBox.Show(text, title, MessageBoxButton.YesNo, MessageBoxImage.Warning,
                MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// defaultResult only picks the default button of the message box; handlers and Override
        /// ignore it.
        /// </summary>
        public static bool AskQuestion(string title, string text, bool defaultResult = false)
        {
            if (NextQuestion != null)
            {
                bool result = NextQuestion(title, text);
                NextQuestion = null;
                return result;
            }
            if (Override != null)
            {
                return Override("question", title, text) != null;
            }
            return MessageBox.Show(text, title, MessageBoxButton.YesNo, MessageBoxImage.Question,
                defaultResult ? MessageBoxResult.Yes : MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        public static void ShowWarning(string title, string text)
        {
            if (NextWarning != null)
            {
                NextWarning(title, text);
                NextWarning = null;
                return;
            }
            if (Override != null)
            {
                Override("warning", title, text);
                return;
            }
            MessageBox.Show(text, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        public static void ShowError(string title, string text)
        {
            if (NextError != null)
            {
                NextError(title, text);
                NextError = null;
                return;
            }
            if (Override != null)
            {
                Override("error", title, text);
                return;
            }
            MessageBox.Show(text, title, MessageBoxButton.OK, MessageBoxImage.Error);
        }

        public static void ShowError(string text)
        {
            ShowError("Fehler", text);
        }

        /// <summary>
        /// An information message made of runs of text, each with its own colour (null: the
        /// default) and weight. Handlers receive the runs joined as plain text.
        /// </summary>
        public static void ShowMessageLine(params (string Text, Brush? Color, bool Bold)[] runs)
        {
            // If a handler or Override is active, the runs are passed as plain text through
            // ShowInformation, which also consumes NextInformation.
            var text = string.Concat(runs.Select(r => r.Text));
            if (NextInformation != null || Override != null)
            {
                ShowInformation("Information", text);
                return;
            }
            var line = new TextBlock { Margin = new Thickness(20, 20, 20, 10), TextWrapping = TextWrapping.Wrap, MaxWidth = 500 };
            foreach (var (t, color, bold) in runs)
                line.Inlines.Add(new Run(t) { Foreground = color ?? SystemColors.ControlTextBrush, FontWeight = bold ? FontWeights.Bold : FontWeights.Normal });
            // Because it is both the default and the cancel button, OK closes the window on Enter
            // and on Escape alike.
            var ok = new Button { Content = "OK", IsDefault = true, IsCancel = true, Width = 80, Margin = new Thickness(10), HorizontalAlignment = HorizontalAlignment.Right };
            // The application's active window becomes the owner, so the dialog is centred on it;
            // with no active window it is centred on the screen.
            var owner = Application.Current?.Windows.Cast<Window>().FirstOrDefault(w => w.IsActive);
            var window = new Window
            {
                Title = "Information",
                Content = new StackPanel { Children = { line, ok } },
                SizeToContent = SizeToContent.WidthAndHeight,
                ResizeMode = ResizeMode.NoResize,
                Owner = owner,
                WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
            };
            ok.Click += (_, _) => window.Close();
            window.ShowDialog();
        }

        /// <summary>
        /// isError is passed on as crit and chooses between an error and a warning.
        /// </summary>
        public static void ShowException(Exception exc, bool showExcType = false, bool isError = true)
        {
            ShowException("Fehler", exc, showExcType, isError);
        }

        public static void ShowException(string title, Exception exc, bool showExcType = false, bool isError = true)
        {
            ShowException(title, null, exc, showExcType, isError);
        }

        public static void ShowException(string title, string? text, Exception exc,
            bool showExcType = false, bool crit = true)
        {
            // The caller's text gets a colon unless it ends in . ! or ?, then a blank line:
            // Speichern fehlgeschlagen becomes Speichern fehlgeschlagen: followed by two newlines.
            // A null text gives an empty prefix.
            text = text == null ? "" : text + (text.EndsWith('.') || text.EndsWith('!') || text.EndsWith('?') ? "" : ":") + "\n\n";
            // https://sqlite.org/rescode.html
            if ((exc.InnerException ?? exc) is Microsoft.Data.Sqlite.SqliteException exc2)
            {
                // The inner exception is checked first, so a SqliteException wrapped one level
                // deep still gets these hints. Extended codes put the sub-code above the primary
                // code 19: UNIQUE is (8 << 8) | 19 = 2067.
                const int SQLITE_BUSY = 5;
                const int SQLITE_LOCKED = 6;
                const int SQLITE_CONSTRAINT_CHECK = (1 << 8) | 19;
                const int SQLITE_CONSTRAINT_COMMITHOOK = (2 << 8) | 19;
                const int SQLITE_CONSTRAINT_FOREIGNKEY = (3 << 8) | 19;
                const int SQLITE_CONSTRAINT_NOTNULL = (5 << 8) | 19;
                const int SQLITE_CONSTRAINT_PRIMARYKEY = (6 << 8) | 19;
                const int SQLITE_CONSTRAINT_TRIGGER = (7 << 8) | 19;
                const int SQLITE_CONSTRAINT_UNIQUE = (8 << 8) | 19;
                const int SQLITE_CONSTRAINT_ROWID = (10 << 8) | 19;

                // Busy and locked errors get a hint to try again, followed by the SQLite message.
                if (exc2.SqliteErrorCode is SQLITE_BUSY or SQLITE_LOCKED)
                {
                    text += "Die Datenbank wurde gerade von einem anderen Gerät/Prozess verwendet. Bitte noch einmal versuchen!\n\n" + exc2.Message;
                }
                else if (exc2.SqliteErrorCode == 19)
                {
                    // Other constraint sub-codes get no hint, but the SQLite message is always
                    // appended.
                    switch (exc2.SqliteExtendedErrorCode)
                    {
                        case SQLITE_CONSTRAINT_UNIQUE or SQLITE_CONSTRAINT_PRIMARYKEY or SQLITE_CONSTRAINT_ROWID:
                            text += "Dieser Datensatz existiert bereits!\n\n";
                            break;
                        case SQLITE_CONSTRAINT_FOREIGNKEY or SQLITE_CONSTRAINT_NOTNULL or SQLITE_CONSTRAINT_CHECK or SQLITE_CONSTRAINT_COMMITHOOK or SQLITE_CONSTRAINT_TRIGGER:
                            text += "Der Datensatz ist inkonsistent!\n\n";
                            break;
                    }
                    text += exc2.Message;
                }
                else
                {
                    // Other SQLite errors are shown like any exception, using the outer
                    // exception's message and type.
                    text += exc.Message + (showExcType ? " (" + exc.GetType().Name + ")" : "");
                    if (exc.InnerException != null) text += "\n\n" + exc.InnerException.Message;
                }
            }
            else
            {
                text += exc.Message + (showExcType ? " (" + exc.GetType().Name + ")" : "");
                if (exc.InnerException != null) text += "\n\n" + exc.InnerException.Message;
            }
            if (crit) ShowError(title, text);
            else ShowWarning(title, text);
        }

        public static void ShowDbException(string title, Exception exc)
        {
            ShowException(title, "Der Eintrag konnte nicht in der Datenbank aktualisiert werden!", exc);
        }

        /// <summary>
        /// Has no one-shot handler: Override decides alone, otherwise a Yes/No error box with No as
        /// the default answers.
        /// </summary>
        public static bool AskException(string title, string? text, Exception exc)
        {
            text = text == null ? "" : text + (text.EndsWith('.') || text.EndsWith('!') || text.EndsWith('?') ? "" : ":") + "\n\n";
            text += exc.Message;
            if (exc.InnerException != null) text += "\n\n" + exc.InnerException.Message;
            if (Override != null)
            {
                return Override("error", title, text) != null;
            }
            return MessageBox.Show(text, title, MessageBoxButton.YesNo, MessageBoxImage.Error, MessageBoxResult.No) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// Keyed by the extension without a leading dot, as passed to SaveFile; an unknown key
        /// gives an empty dialog filter.
        /// </summary>
        public static readonly Dictionary<string, string> ExtensionFilters = new()
        {
            { "pdf", "PDF-Datei (*.pdf)|*.pdf" },
            { "ods", "OpenDocument Format Spreadsheet (*.ods)|*.ods" },
            { "vcf", "vCard-Datei (*.vcf)|*.vcf" },
            { "xml", "EBICS-Datei (*.xml)|*.xml" },
            { "csv", "CSV-Datei (*.csv)|*.csv" },
            { "sql.zip", "Komprimierte SQL-Datei (*.sql.zip)|*.sql.zip" },
            { "elwig.zip", "Elwig-Export-Datei (*.elwig.zip)|*.elwig.zip" },
        };

        /// <summary>
        /// Returns the chosen path, or null when the dialog is cancelled. A handler or Override
        /// gets the suggested name with its extension, and its result is returned unchanged.
        /// </summary>
        public static string? SaveFile(string title, string defaultFileName, string extension)
        {
            if (NextSave != null)
            {
                string result2 = NextSave(title, defaultFileName + "." + extension);
                NextSave = null;
                return result2;
            }
            if (Override != null)
            {
                return Override("save", title, defaultFileName + "." + extension);
            }
            var dlg = new SaveFileDialog
            {
                FileName = defaultFileName + "." + extension,
                DefaultExt = extension,
                Filter = ExtensionFilters.GetValueOrDefault(extension, ""),
                Title = title + " speichern unter - Elwig",
                AddExtension = !extension.Contains('.'),
            };
            var result = dlg.ShowDialog();
            return result == true ? dlg.FileName : null;
        }
    }
}
