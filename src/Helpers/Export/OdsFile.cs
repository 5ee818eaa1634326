/*
 * Writes an OpenDocument spreadsheet as a zip archive, with one table for each call to AddTable.
 * The first AddTable call, or disposal, lazily writes the fixed parts (mimetype, manifest, styles
 * and meta) and opens content.xml. Its writer then stays open in Content while each table's rows
 * are appended. AddTable emits title rows, then for each section a two-row header and data rows
 * through FormatRow, which expands array cells into stacked sub-rows and renders values through
 * FormatCell. Disposal closes content.xml, writes settings.xml from the recorded table names and
 * finalizes the archive.
 */
using System.Globalization;
using System.IO.Compression;
using System.Reflection;
using System.Security;
using Elwig.Models.Dtos;

namespace Elwig.Helpers.Export;
/// <summary>
/// Callers must dispose the instance; the archive is only complete after Dispose has written the
/// trailer.
/// </summary>
public class OdsFile : IDisposable {
    protected readonly string FileName;
    /// <summary>
    /// Opened in Create mode, so entries are written one after another and cannot be read back.
    /// </summary>
    protected readonly ZipArchive ZipArchive;
    /// <summary>
    /// Writer for content.xml. It is null before AddHeader has run and again after AddTrailer has
    /// closed it, and both methods test it to detect that state.
    /// </summary>
    protected StreamWriter? Content;
    /// <summary>
    /// Table names in insertion order, used by AddTrailer to emit one view-settings entry per
    /// table.
    /// </summary>
    private readonly List<string> _tables;

    public OdsFile(string filename) {
        FileName = filename;
        // ZipFile.Open in Create mode fails if the file already exists, so any previous file at
        // this path is removed first; File.Delete does nothing when the file is absent.
        File.Delete(filename);
        ZipArchive = ZipFile.Open(FileName, ZipArchiveMode.Create);
        _tables = new();
    }

    public void Dispose() {
        // The trailer must be written before the archive is disposed, because disposing the
        // archive writes its central directory and no entry can follow it.
        AddTrailer().GetAwaiter().GetResult();
        ZipArchive?.Dispose();
        GC.SuppressFinalize(this);
    }

    private async Task AddHeader() {
        // ODF expects the mimetype entry to come first and be stored uncompressed, so readers can
        // identify the package type from the raw bytes.
        var mt = ZipArchive.CreateEntry("mimetype", CompressionLevel.NoCompression);
        using (var writer = new StreamWriter(mt.Open(), Utils.UTF8))
            await writer.WriteAsync("application/vnd.oasis.opendocument.spreadsheet");

        // Lists the four XML parts the package holds besides the mimetype; each of them is written
        // either here or in AddTrailer.
        var mf = ZipArchive.CreateEntry("META-INF/manifest.xml");
        using (var writer = new StreamWriter(mf.Open(), Utils.UTF8))
            await writer.WriteAsync(
                """
                <?xml version="1.0" encoding="UTF-8" standalone="yes"?>
                <manifest:manifest xmlns:manifest="urn:oasis:names:tc:opendocument:xmlns:manifest:1.0" manifest:version="1.3">
                 <manifest:file-entry manifest:full-path="/" manifest:version="1.3" manifest:media-type="application/vnd.oasis.opendocument.spreadsheet"/>
                 <manifest:file-entry manifest:full-path="content.xml" manifest:media-type="text/xml"/>
                 <manifest:file-entry manifest:full-path="styles.xml" manifest:media-type="text/xml"/>
                 <manifest:file-entry manifest:full-path="meta.xml" manifest:media-type="text/xml"/>
                 <manifest:file-entry manifest:full-path="settings.xml" manifest:media-type="text/xml"/>
                </manifest:manifest>

                """);

        // All cell styles are written as automatic styles in content.xml, so this part is an empty
        // shell.
        var st = ZipArchive.CreateEntry("styles.xml");
        using (var writer = new StreamWriter(st.Open(), Utils.UTF8))
            await writer.WriteAsync(
                """
                <?xml version="1.0" encoding="UTF-8" standalone="yes"?>
                <office:document-styles xmlns:office="urn:oasis:names:tc:opendocument:xmlns:office:1.0" office:version="1.3">
                </office:document-styles>

                """);

        var me = ZipArchive.CreateEntry("meta.xml");
        using (var writer = new StreamWriter(me.Open(), Utils.UTF8)) {
            // One UTC timestamp serves as both the creation date and the modification date.
            var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ");
            await writer.WriteAsync(
                $"""
                 <?xml version="1.0" encoding="UTF-8" standalone="yes"?>
                 <office:document-meta xmlns:office="urn:oasis:names:tc:opendocument:xmlns:office:1.0" xmlns:meta="urn:oasis:names:tc:opendocument:xmlns:meta:1.0" xmlns:dc="http://purl.org/dc/elements/1.1/" office:version="1.3">
                  <office:meta>
                   <meta:generator>Elwig {App.Version}</meta:generator>
                   <meta:initial-creator>Elwig</meta:initial-creator>
                   <dc:creator>Elwig</dc:creator>
                   <meta:creation-date>{now}</meta:creation-date>
                   <dc:date>{now}</dc:date>
                  </office:meta>
                 </office:document-meta>

                 """);
        }

        // Unlike the other entries, this writer is not disposed here: it stays in Content so
        // AddTable can append tables, and AddTrailer closes it.
        var co = ZipArchive.CreateEntry("content.xml");
        Content = new StreamWriter(co.Open(), Utils.UTF8);
        await Content.WriteAsync(
            """
            <?xml version="1.0" encoding="UTF-8" standalone="yes"?>
            <office:document-content xmlns:table="urn:oasis:names:tc:opendocument:xmlns:table:1.0" xmlns:office="urn:oasis:names:tc:opendocument:xmlns:office:1.0" xmlns:text="urn:oasis:names:tc:opendocument:xmlns:text:1.0" xmlns:style="urn:oasis:names:tc:opendocument:xmlns:style:1.0" xmlns:fo="urn:oasis:names:tc:opendocument:xmlns:xsl-fo-compatible:1.0" xmlns:calcext="urn:org:documentfoundation:names:experimental:calc:xmlns:calcext:1.0" xmlns:number="urn:oasis:names:tc:opendocument:xmlns:datastyle:1.0" office:version="1.3">
             <office:automatic-styles>
              <style:default-style style:family="table-cell">
               <style:text-properties fo:language="de" fo:country="AT"/>
              </style:default-style>
              <style:style style:name="default" style:family="table-cell">
               <style:table-cell-properties style:vertical-align="top"/>
              </style:style>

            """);

        // Column width styles col1mm to col100mm; AddTable chooses one by an integer width in
        // millimetres.
        for (var i = 1; i <= 100; i++) {
        await Content.WriteAsync(
            $"""
              <style:style style:name="col{i}mm" style:family="table-column"><style:table-column-properties style:column-width="{i}mm"/></style:style>

            """);
        }

        // Named cell styles used by FormatCell and AddTable: N0 to N6 are grouped numbers with
        // that many decimals, plus date, time, datetime and boolean formats. The body is left open
        // after the spreadsheet element so tables can follow.
        await Content.WriteAsync(
            """
              <style:style style:name="header" style:family="table-cell" style:parent-style-name="default">
               <style:table-cell-properties style:text-align-source="fix" style:repeat-content="false"/>
               <style:paragraph-properties fo:text-align="center"/>
               <style:text-properties fo:font-weight="bold" style:font-weight-asian="bold" style:font-weight-complex="bold" fo:font-size="16pt"/>
              </style:style>
              <style:style style:name="subheader" style:family="table-cell" style:parent-style-name="default">
               <style:table-cell-properties style:text-align-source="fix" style:repeat-content="false"/>
               <style:paragraph-properties fo:text-align="center"/>
               <style:text-properties fo:font-weight="bold" style:font-weight-asian="bold" style:font-weight-complex="bold"/>
              </style:style>
              <style:style style:name="sectionheader" style:family="table-cell" style:parent-style-name="default">
               <style:table-cell-properties style:text-align-source="fix" style:repeat-content="false"/>
               <style:paragraph-properties fo:text-align="left"/>
               <style:text-properties fo:font-weight="bold" style:font-weight-asian="bold" style:font-weight-complex="bold" fo:font-size="14pt"/>
              </style:style>
              <style:style style:name="th" style:family="table-cell" style:parent-style-name="default">
               <style:table-cell-properties style:text-align-source="fix" style:repeat-content="false" style:vertical-align="middle" fo:wrap-option="wrap"/>
               <style:paragraph-properties fo:text-align="center"/>
               <style:text-properties fo:font-weight="bold" style:font-weight-asian="bold" style:font-weight-complex="bold"/>
              </style:style>
              <number:number-style style:name="NN0"><number:number number:decimal-places="0" number:min-decimal-places="0" number:min-integer-digits="1" number:grouping="true"/></number:number-style>
              <style:style style:name="N0" style:family="table-cell" style:parent-style-name="default" style:data-style-name="NN0"/>
              <number:number-style style:name="NN1"><number:number number:decimal-places="1" number:min-decimal-places="1" number:min-integer-digits="1" number:grouping="true"/></number:number-style>
              <style:style style:name="N1" style:family="table-cell" style:parent-style-name="default" style:data-style-name="NN1"/>
              <number:number-style style:name="NN2"><number:number number:decimal-places="2" number:min-decimal-places="2" number:min-integer-digits="1" number:grouping="true"/></number:number-style>
              <style:style style:name="N2" style:family="table-cell" style:parent-style-name="default" style:data-style-name="NN2"/>
              <number:number-style style:name="NN3"><number:number number:decimal-places="3" number:min-decimal-places="3" number:min-integer-digits="1" number:grouping="true"/></number:number-style>
              <style:style style:name="N3" style:family="table-cell" style:parent-style-name="default" style:data-style-name="NN3"/>
              <number:number-style style:name="NN4"><number:number number:decimal-places="4" number:min-decimal-places="4" number:min-integer-digits="1" number:grouping="true"/></number:number-style>
              <style:style style:name="N4" style:family="table-cell" style:parent-style-name="default" style:data-style-name="NN4"/>
              <number:number-style style:name="NN5"><number:number number:decimal-places="5" number:min-decimal-places="5" number:min-integer-digits="1" number:grouping="true"/></number:number-style>
              <style:style style:name="N5" style:family="table-cell" style:parent-style-name="default" style:data-style-name="NN5"/>
              <number:number-style style:name="NN6"><number:number number:decimal-places="6" number:min-decimal-places="6" number:min-integer-digits="1" number:grouping="true"/></number:number-style>
              <style:style style:name="N6" style:family="table-cell" style:parent-style-name="default" style:data-style-name="NN6"/>
              <number:date-style style:name="_date"><number:day number:style="long"/><number:text>.</number:text><number:month number:style="long"/><number:text>.</number:text><number:year number:style="long"/></number:date-style>
              <style:style style:name="date" style:family="table-cell" style:parent-style-name="default" style:data-style-name="_date"/>
              <number:time-style style:name="_time"><number:hours number:style="long"/><number:text>:</number:text><number:minutes number:style="long"/><number:text>:</number:text><number:seconds number:style="long"/></number:time-style>
              <style:style style:name="time" style:family="table-cell" style:parent-style-name="default" style:data-style-name="_time"/>
              <number:date-style style:name="_datetime">
               <number:day number:style="long"/><number:text>.</number:text><number:month number:style="long"/><number:text>.</number:text><number:year number:style="long"/>
               <number:text> </number:text>
               <number:hours number:style="long"/><number:text>:</number:text><number:minutes number:style="long"/><number:text>:</number:text><number:seconds number:style="long"/>
              </number:date-style>
              <style:style style:name="datetime" style:family="table-cell" style:parent-style-name="default" style:data-style-name="_datetime"/>
              <number:boolean-style style:name="_boolean"><number:boolean/></number:boolean-style>
              <style:style style:name="boolean" style:family="table-cell" style:parent-style-name="default" style:data-style-name="_boolean"/>
             </office:automatic-styles>
             <office:body>
              <office:spreadsheet>
               <table:calculation-settings table:case-sensitive="false" table:search-criteria-must-apply-to-whole-cell="true" table:use-wildcards="true" table:use-regular-expressions="false" table:automatic-find-labels="false"/>

            """);
    }

    private async Task AddTrailer() {
        // If no table was added, the header is still written here, so the package contains every
        // part the manifest lists.
        if (Content == null) await AddHeader();
        if (Content == null) return;

        await Content.WriteAsync(
            """
              </office:spreadsheet>
             </office:body>
            </office:document-content>

            """);

        // content.xml must be closed before another entry is created, because a Create-mode
        // archive writes only one entry at a time.
        Content.Close();
        Content.Dispose();
        Content = null;
        var se = ZipArchive.CreateEntry("settings.xml");
        using (var writer = new StreamWriter(se.Open(), Utils.UTF8)) {
            await writer.WriteAsync(
                """
                <?xml version="1.0" encoding="UTF-8" standalone="yes"?>
                <office:document-settings xmlns:config="urn:oasis:names:tc:opendocument:xmlns:config:1.0" xmlns:xlink="http://www.w3.org/1999/xlink" xmlns:ooo="http://openoffice.org/2004/office" xmlns:office="urn:oasis:names:tc:opendocument:xmlns:office:1.0" office:version="1.3">
                 <office:settings>
                  <config:config-item-set config:name="ooo:view-settings">
                   <config:config-item-map-indexed config:name="Views">
                    <config:config-item-map-entry>
                     <config:config-item-map-named config:name="Tables">

                """);
            // Every recorded table gets the same fixed split-view settings, keyed by the table
            // name written in AddTable.
            foreach (var t in _tables) {
            await writer.WriteAsync(
                $"""
                      <config:config-item-map-entry config:name="{t}">
                       <config:config-item config:name="VerticalSplitMode" config:type="short">2</config:config-item>
                       <config:config-item config:name="VerticalSplitPosition" config:type="int">5</config:config-item>
                       <config:config-item config:name="PositionBottom" config:type="int">5</config:config-item>
                      </config:config-item-map-entry>

                """);
            }
            await writer.WriteAsync(
                """
                     </config:config-item-map-named>
                    </config:config-item-map-entry>
                   </config:config-item-map-indexed>
                  </config:config-item-set>
                 </office:settings>
                </office:document-settings>

                """);
        }
    }

    /// <summary>
    /// Appends one DataTable as a table element: title rows, then for each section from GetData a
    /// header block and its data rows. mergeSubRowCells is passed on to FormatRow.
    /// </summary>
    public async Task AddTable<T>(DataTable<T> table, bool mergeSubRowCells = true) {
        if (Content == null) await AddHeader();
        if (Content == null) return;

        // Total number of physical columns; for example, spans [1, 3, 2] give 6. Title rows and
        // blank rows span all of them.
        var totalSpan = table.ColumnSpans.Sum();
        _tables.Add(table.Name);

        await Content.WriteAsync(
            $"""
                <table:table table:name="{table.Name}" table:default-cell-style-name="default">

            """);
        // Each logical column expands into span physical columns that share its width; for
        // example, width 30 with span 3 gives three col10mm columns. Integer division drops the
        // remainder, so width 10 over span 3 yields col3mm.
        foreach (var (span, width) in table.ColumnSpans.Zip(table.ColumnWidths)) {
            for (var i = 0; i < span; i++) {
            await Content.WriteAsync(width == null
                ? $"     <table:table-column/>\r\n"
                : $"     <table:table-column table:style-name=\"col{width / span}mm\"/>\r\n");
            }
        }
        // Title row, subtitle row and an empty spacer row, each a single cell spanning totalSpan
        // columns.
        await Content.WriteAsync(
            $"""
                 <table:table-row>
            {FormatCell(table.FullName, 1, totalSpan, "header")}
                 </table:table-row>
                 <table:table-row>
            {FormatCell(table.Subtitle, 1, totalSpan, "subheader")}
                 </table:table-row>
                 <table:table-row>
                  <table:table-cell table:number-columns-repeated="{totalSpan}"/>
                 </table:table-row>
            """);

        var first = true;
        // Each section is an optional title plus its rows; first suppresses the two blank
        // separator rows before the first section.
        foreach (var (title, secData) in table.GetData()) {
            if (!first) {
                await Content.WriteAsync(
            $"""
                 <table:table-row>
                  <table:table-cell table:number-columns-repeated="{totalSpan}"/>
                 </table:table-row>
                 <table:table-row>
                  <table:table-cell table:number-columns-repeated="{totalSpan}"/>
                 </table:table-row>
            """);
            }
            // A null title leaves out the section header row.
            if (title != null) {
                await Content.WriteAsync(
                    $"""
                         <table:table-row>
                    {FormatCell(title, 1, totalSpan, "sectionheader")}
                         </table:table-row>
                    """);
            }

            await Content.WriteAsync(
                """
                     <table:table-row>

                """
            );
            // A column with units takes one header row and shows its units beneath. A column
            // without units spans both header rows, which is why the units row emits covered cells
            // for it.
            foreach (var (headerName, span, units) in table.ColumnNames.Zip(table.ColumnSpans, table.ColumnUnits)) {
                await Content.WriteAsync(FormatCell(headerName, units.Length > 0 ? 1 : 2, span, "th"));
            }

            await Content.WriteAsync(
                """
                     </table:table-row>
                     <table:table-row>

                """
            );
            // Second header row: one "[unit]" cell per unit entry, an empty th cell for a null
            // unit, or covered cells for columns whose header already spans two rows.
            foreach (var (span, units) in table.ColumnSpans.Zip(table.ColumnUnits)) {
                if (units.Length == 0) {
                    await Content.WriteAsync(
                        $"""
                              <table:covered-table-cell table:number-columns-repeated="{span}"/>

                        """
                    );
                    continue;
                }
                foreach (var unit in units) {
                    await Content.WriteAsync(FormatCell(unit != null ? "[" + unit + "]" : null, 1, 1, "th"));
                }
            }

            await Content.WriteAsync(
                """
                     </table:table-row>

                """
            );
            // Each data row receives the column units so FormatCell can choose a number style per
            // column.
            foreach (var row in secData) {
                await FormatRow(row, table.ColumnUnits, mergeSubRowCells);
            }

            first = false;
        }
        await Content.WriteAsync(
            $"""
                </table:table>

            """);
    }

    /// <summary>
    /// Writes one logical row as one or more physical rows. rowNum is the length of the longest
    /// array among the cells, at least 1; for example, cells [5, int[3], "x"] give three rows.
    /// Array cells contribute element r to row r. Non-array cells are either repeated in every row
    /// or, with mergeSubRowCells, written once and spanning rowNum rows.
    /// </summary>
    protected async Task FormatRow(IEnumerable<object?> row, IEnumerable<string[]> colUnits, bool mergeSubRowCells) {
        // Requires AddHeader to have opened content.xml; AddTable ensures this before calling.
        if (Content == null) throw new InvalidOperationException();

        int[] sizes = row.Where(c => c is Array).Cast<Array>().Select(c => c.Length).ToArray();
        var rowNum = Math.Max(1, sizes.Length > 0 ? sizes.Max() : 0);
        for (var r = 0; r < rowNum; r++) {
            await Content.WriteAsync(
                """
                     <table:table-row>

                """
            );
            // Cells and units are paired by position, and Zip stops at the shorter sequence.
            foreach (var (data, units) in row.Zip(colUnits)) {
                if (data is Array arr) {
                    // Once an array is exhausted, its remaining rows get an empty cell repeated
                    // over as many columns as its element type occupies; for example, two for an
                    // array of (int, string) tuples.
                    await Content.WriteAsync(r < arr.Length
                        ? FormatCell(arr.GetValue(r), 1, 1, "default", false, units)
                        : $"      <table:table-cell table:number-columns-repeated=\"{GetSubCols(arr.GetType().GetElementType())}\"/>\r\n");
                    continue;
                }
                if (!mergeSubRowCells) {
                    await Content.WriteAsync(FormatCell(data, 1, 1, "default", false, units));
                    continue;
                }
                // Row 0 writes the value spanning all sub-rows. Later rows need a covered cell in
                // the same position to keep the column grid aligned.
                await Content.WriteAsync(FormatCell(data, r == 0 ? rowNum : 1, 1, "default", r > 0, units));
            }
            await Content.WriteAsync(
                """
                     </table:table-row>

                """
            );
        }
    }

    /// <summary>
    /// Number of physical columns one array element occupies: the field count of a ValueTuple type,
    /// otherwise 1. This matches how FormatCell splits tuples into cells.
    /// </summary>
    private static int GetSubCols(Type? type) {
        if (type is not null && type.IsValueType && type.Name.StartsWith("ValueTuple")) return type.GetFields().Length;
        return 1;
    }

    /// <summary>
    /// Renders one value as an XML cell line. Tuples expand to one cell per field, and null gives
    /// an empty cell. bool, DateOnly, TimeOnly, DateTime and numeric values get a typed office
    /// value, display text and a matching style. Anything else becomes escaped string paragraphs.
    /// </summary>
    protected static string FormatCell(object? data, int rowSpan = 1, int colSpan = 1, string style = "default", bool isCovered = false, string[]? units = null) {
        // Each tuple field is paired with the unit at the same index, so units needs one entry per
        // field for every field to be written.
        if (data?.GetType() is { IsValueType: true } type && type.Name.StartsWith("ValueTuple")) {
            return string.Join("", type.GetFields().Zip(units ?? []).Select(p
                => FormatCell(p.First.GetValue(data), rowSpan, colSpan, style, isCovered, [p.Second])
            ));
        }

        // props begins with a space when a style is given. The Split and Join rewrites below
        // therefore keep that leading space and replace only the style-name attribute.
        var props = (style != null ? $" table:style-name=\"{style}\"" : "") +
            (rowSpan > 1 || colSpan > 1 ? $" table:number-rows-spanned=\"{rowSpan}\" table:number-columns-spanned=\"{colSpan}\"" : "");
        var tag = isCovered ? "table:covered-table-cell" : "table:table-cell";

        string cell;
        if (data == null) {
            cell = $"<{tag}{props}/>";
        } else if (data is bool boolean) {
            // A typed value overrides the requested style with its own format; if style was null,
            // there is no style-name attribute to replace.
            props = string.Join(' ', props.Split(' ').Select(
                p => p.StartsWith("table:style-name=") ? "table:style-name=\"boolean\"" : p));
            cell = $"<{tag} office:value-type=\"boolean\" calcext:value-type=\"boolean\" office:boolean-value=\"{(boolean ? "true" : "false")}\"{props}><text:p>{(boolean ? "Ja" : "Nein")}</text:p></{tag}>";
        } else if (data is DateOnly date) {
            props = string.Join(' ', props.Split(' ').Select(
                p => p.StartsWith("table:style-name=") ? "table:style-name=\"date\"" : p));
            cell = $"<{tag} office:value-type=\"date\" calcext:value-type=\"date\" office:date-value=\"{date:yyyy-MM-dd}\"{props}><text:p>{date:dd.MM.yyyy}</text:p></{tag}>";
        } else if (data is TimeOnly time) {
            props = string.Join(' ', props.Split(' ').Select(
                p => p.StartsWith("table:style-name=") ? "table:style-name=\"time\"" : p));
            // office:time-value uses the duration form; for example, 14:05:09 becomes PT14H05M09S.
            cell = $"<{tag} office:value-type=\"time\" calcext:value-type=\"time\" office:time-value=\"{time:\\P\\THH\\Hmm\\Mss\\S}\"{props}><text:p>{time:HH:mm:ss}</text:p></{tag}>";
        } else if (data is DateTime datetime) {
            props = string.Join(' ', props.Split(' ').Select(
                p => p.StartsWith("table:style-name=") ? "table:style-name=\"datetime\"" : p));
            cell = $"<{tag} office:value-type=\"date\" calcext:value-type=\"date\" office:date-value=\"{datetime:yyyy-MM-dd\\THH:mm:ss}\"{props}><text:p>{datetime:dd.MM.yyyy HH:mm:ss}</text:p></{tag}>";
        } else if (data is decimal || data is float || data is double ||
                   data is byte || data is char || data is short || data is ushort ||
                   data is int || data is uint || data is long || data is ulong) {
            // Every numeric type is reduced to a double, which supplies the stored office:value.
            var value = double.Parse(data?.ToString() ?? "0");
            // units[0] selects the decimals for both the stored style and the display text. For
            // example, 1234.5 with "€" stores office:value 1234.5 and style N2, with text
            // formatted by N2 in the current culture. Unknown units keep the caller's style and
            // the value's own ToString text.
            if (units is not null && units.Length > 0) {
                int nStyle = -1;
                switch (units[0]) {
                    case "#":
                        nStyle = 0;
                        data = $"{value:N0}";
                        break;
                    case "%":
                        nStyle = 1;
                        data = $"{value:N1}";
                        break;
                    case "€":
                        nStyle = 2;
                        data = $"{value:N2}";
                        break;
                    case "€/kg":
                        nStyle = 4;
                        data = $"{value:N4}";
                        break;
                    case "°KMW":
                        nStyle = 1;
                        data = $"{value:N1}";
                        break;
                    case "°Oe":
                        nStyle = 0;
                        data = $"{value:N0}";
                        break;
                    case "m²":
                        nStyle = 0;
                        data = $"{value:N0}";
                        break;
                    case "kg":
                        nStyle = 0;
                        data = $"{value:N0}";
                        break;
                }
                if (nStyle >= 0) {
                    props = string.Join(' ', props.Split(' ').Select(
                        p => p.StartsWith("table:style-name=") ? $"table:style-name=\"N{nStyle}\"" : p));
                }
            }
            // office:value uses the invariant culture, so its decimal separator is always a point
            // whatever the display text shows.
            cell = $"<{tag} office:value-type=\"float\" calcext:value-type=\"float\" office:value=\"{value.ToString(CultureInfo.InvariantCulture)}\"{props}><text:p>{data}</text:p></{tag}>";
        } else {
            // Each line of a multi-line string becomes its own text:p paragraph, with XML special
            // characters escaped.
            cell = $"<{tag} office:value-type=\"string\" calcext:value-type=\"string\"{props}>" +
                   string.Join("",
                       data.ToString()?.Split('\n').Select(l => "<text:p>" + SecurityElement.Escape(l) + "</text:p>") ?? []) +
                   $"</{tag}>";
        }
        // Spanned columns are followed by covered cells; for example, colSpan 3 adds one covered
        // element repeated twice, so the next cell lands in the right column.
        return
       $"      {cell}\r\n" +
       (colSpan > 1 ? $"      <table:covered-table-cell table:number-columns-repeated=\"{colSpan - 1}\"/>\r\n" : "");
    }
}
