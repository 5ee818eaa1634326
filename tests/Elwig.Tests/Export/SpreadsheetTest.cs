using System.IO.Compression;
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
        using (var csv = new CsvSimple(_file, ';', Utils.UTF8BOM))
            await csv.ExportAsync([new object?[] { "mgnr", "name", "kg" }, new object?[] { 1, "Müller", null }, new object?[] { 2, "Huber", 1500 }]);
        var bytes = await File.ReadAllBytesAsync(_file);
        Assert.Equal([0xEF, 0xBB, 0xBF], bytes[..3]);
        Assert.Equal(["mgnr;name;kg", "1;Müller;", "2;Huber;1500"], Encoding.UTF8.GetString(bytes[3..]).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }

    public record Row(int MgNr, string Name, (int Kg, double Pct) Share);

    [Fact]
    public async Task OdsFile_IsAZipWithTheValuesInContentXml()
    {
        var table = new DataTable<Row>("Lieferungen", "Lieferungen 2024", "alle Mitglieder",
            [new Row(1, "Anna & Karl", (1234, 56.7)), new Row(2, "Huber", (800, 43.3))],
            [("MgNr", "MgNr.", null, 12), ("Name", "Name", null, 40), ("Share", "Anteil", "kg|%", 30)]);
        using (var ods = new OdsFile(_file))
            await ods.AddTable(table);

        using var zip = ZipFile.OpenRead(_file);
        Assert.Equal("mimetype", zip.Entries[0].FullName);
        using (var r = new StreamReader(zip.Entries[0].Open()))
            Assert.Equal("application/vnd.oasis.opendocument.spreadsheet", await r.ReadToEndAsync());
        string content;
        using (var r = new StreamReader(zip.GetEntry("content.xml")!.Open()))
            content = await r.ReadToEndAsync();
        var doc = System.Xml.Linq.XDocument.Parse(content);
        Assert.Contains("table:name=\"Lieferungen\"", content);
        Assert.Contains("<text:p>Anna &amp; Karl</text:p>", content);
        Assert.Contains("office:value=\"1234\"", content);
        Assert.Contains("office:value=\"56.7\"", content);
        Assert.Contains("office:value=\"800\"", content);
        Assert.Contains("<text:p>[kg]</text:p>", content);
        Assert.NotNull(zip.GetEntry("settings.xml"));
        Assert.NotNull(doc.Root);
    }
}
