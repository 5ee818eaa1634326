/*
 * Checks that CsvSimple writes one separator-joined line per row in the given encoding. A null
 * cell becomes an empty field, numbers print as plain digits, and the file starts with the UTF-8
 * byte order mark.
 */
using System.Text;

using Elwig.Helpers;
using Elwig.Helpers.Export;
using Elwig.Models.Dtos;

namespace Elwig.Tests.Export;

public class SpreadsheetTest : IDisposable
{
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"elwig-test-{Guid.NewGuid():N}");

    public void Dispose() => File.Delete(_file);

    [Fact]
    public async Task CsvSimple_OneLinePerRow_WithTheGivenSeparatorAndEncoding()
    {
        // The using block disposes the writer before the file is read back, so everything it
        // buffered is on disk when the bytes are checked.
        using (var csv = new CsvSimple(_file, ';', Utils.UTF8BOM))
            await csv.ExportAsync([new object?[] { "mgnr", "name", "kg" }, new object?[] { 1, "Müller", null }, new object?[] { 2, "Huber", 1500 }]);
        var bytes = await File.ReadAllBytesAsync(_file);
        Assert.Equal([0xEF, 0xBB, 0xBF], bytes[..3]);
        Assert.Equal(["mgnr;name;kg", "1;Müller;", "2;Huber;1500"], Encoding.UTF8.GetString(bytes[3..]).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }
}
