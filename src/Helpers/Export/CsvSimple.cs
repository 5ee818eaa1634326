using System.Collections;
using System.Text;

namespace Elwig.Helpers.Export;

/// <summary>
/// Rows of plain values (e.g. the result of a query), one line each.
/// </summary>
public class CsvSimple(string filename, char separator, Encoding encoding) : Csv<IEnumerable<object?>>(filename, separator, encoding) {
    public override string FormatRow(IEnumerable<object?> row) => FormatRow((IEnumerable)row);
}
