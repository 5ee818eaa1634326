using System.Reflection;

namespace Elwig.Models.Dtos;

/// <summary>
/// Rows of one report, in sections, with a column per field: (member name, header, unit, width in
/// mm). A unit "kg|%" spans two sub-columns, one per unit; an empty part gives no unit label.
/// </summary>
public class DataTable<T>
{
    public string Name { get; set; }
    public string FullName { get; set; }
    public string? Subtitle { get; set; }
    public IEnumerable<(string? Title, IEnumerable<T> Rows)> Sections { get; }
    public IEnumerable<T> Rows => Sections.SelectMany(s => s.Rows);

    private readonly (string Field, string Header, string? Unit, int? Width)[] _fieldNames;
    private readonly MemberInfo[] _members;

    public IEnumerable<string> ColumnNames => _fieldNames.Select(f => f.Header);
    public IEnumerable<string?[]> ColumnUnits => _fieldNames.Select(f => f.Unit?.Split('|').Select(u => u == "" ? null : u).ToArray() ?? []);
    public IEnumerable<int> ColumnSpans => ColumnUnits.Select(u => Math.Max(1, u.Length));
    public IEnumerable<int?> ColumnWidths => _fieldNames.Select(f => f.Width);

    public DataTable(string name, string fullName, string? subtitle, IEnumerable<(string?, IEnumerable<T>)> sections, (string, string, string?, int?)[] fieldNames)
    {
        Name = name;
        FullName = fullName;
        Subtitle = subtitle;
        Sections = sections.ToList();
        _fieldNames = fieldNames;
        _members = [.. fieldNames.Select(f => typeof(T).GetMember(f.Item1, BindingFlags.Public | BindingFlags.Instance).FirstOrDefault()
            ?? throw new ArgumentException($"{typeof(T).Name} has no member {f.Item1}"))];
    }

    public DataTable(string name, string fullName, string? subtitle, IEnumerable<T> rows, (string, string, string?, int?)[] fieldNames) :
        this(name, fullName, subtitle, [((string?)null, rows)], fieldNames)
    { }

    public DataTable(string name, string fullName, IEnumerable<T> rows, (string, string, string?, int)[] fieldNames) :
        this(name, fullName, null, rows, [.. fieldNames.Select(f => (f.Item1, f.Item2, f.Item3, (int?)f.Item4))])
    { }

    public DataTable(string name, string fullName, IEnumerable<(string, IEnumerable<T>)> sections, (string, string, string?, int)[] fieldNames) :
        this(name, fullName, null, sections.Select(s => ((string?)s.Item1, s.Item2)), [.. fieldNames.Select(f => (f.Item1, f.Item2, f.Item3, (int?)f.Item4))])
    { }

    /// <summary>
    /// A table without columns of its own (FieldNames a placeholder), read only through Rows.
    /// </summary>
    public DataTable(string name, IEnumerable<T> rows, (string, string, string?)[] fieldNames) :
        this(name, name, null, [((string?)null, rows)], [])
    { }

    /// <summary>
    /// Per section its title and its rows, each row the values of the fields in column order.
    /// </summary>
    public IEnumerable<(string?, IEnumerable<IEnumerable<object?>>)> GetData() =>
        Sections.Select(s => (s.Title, s.Rows.Select(r => _members.Select(m => m switch {
            FieldInfo f => f.GetValue(r),
            PropertyInfo p => p.GetValue(r),
            _ => null,
        }))));
}
