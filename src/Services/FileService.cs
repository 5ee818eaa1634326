using Elwig.Helpers;
using Elwig.Helpers.Export;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Elwig.Services;

/// <summary>
/// Files the user chooses to save a list to.
/// </summary>
public static class FileService {

    public static string BrowserDocumentsFolder => Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);

    /// <summary>
    /// The save dialog; null when it is cancelled.
    /// </summary>
    public static FileInfo? AskSaveFile(string title, string defaultFileName, string filter, string initialFolder) {
        var dlg = new SaveFileDialog {
            Title = $"{title} - Elwig",
            FileName = defaultFileName,
            Filter = filter,
            InitialDirectory = initialFolder,
        };
        return dlg.ShowDialog() == true ? new FileInfo(dlg.FileName) : null;
    }

    /// <summary>
    /// Opens the file for writing and closes it again: the exception when it can't be opened
    /// (e.g. held open by another program), else null. A file that doesn't exist yet is not made.
    /// </summary>
    public static Exception? OpenFile(FileInfo file) {
        try {
            if (File.Exists(file.FullName)) {
                using var stream = file.Open(FileMode.Open, FileAccess.Write, FileShare.None);
            }
            return null;
        } catch (Exception exc) when (exc is IOException or UnauthorizedAccessException) {
            return exc;
        }
    }

    public static bool IsWritable(FileInfo file) => OpenFile(file) == null;

    /// <summary>
    /// The file name without its folder and extension; null for no path.
    /// </summary>
    public static string? GetFilenameOrNull(string? path) => string.IsNullOrEmpty(path) ? null : Path.GetFileNameWithoutExtension(path);

    /// <summary>
    /// A header of the column titles, then one line a row of the mapped values.
    /// </summary>
    public static async Task WriteCsvTo<T>(string path, IEnumerable<T> rows, (string Title, Func<T, object?> Value)[] mapping) {
        using var csv = new CsvSimple(path, ';', Utils.UTF8);
        await csv.ExportAsync([mapping.Select(m => m.Title), .. rows.Select(r => mapping.Select(m => m.Value(r)))]);
    }
}
