/*
 * Holds the state of an area-commitment admin form: search and filter inputs, editable fields,
 * selection lists and status texts. The toolkit generates change-notifying properties from the
 * underscore fields. The typed numeric properties store nothing themselves; they parse or write
 * the matching string field on every access, so the string fields remain the only stored state.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using Elwig.Models.Entities;

namespace Elwig.ViewModels;

public partial class AreaCmtAdminViewModel : ObservableObject
{
    [ObservableProperty] [NotNull] private string? _title = "Flächenbindungen - Elwig";
    [ObservableProperty] private string _searchQuery = "";
    [ObservableProperty] private bool _filterOnlyActive;

    /// <summary>
    /// Numbers are kept as strings so any typed text, even partial or non-numeric text, can be held
    /// while editing.
    /// </summary>
    [ObservableProperty] private string? _filterSeasonString;
    [ObservableProperty] private string? _fbNrString;
    [ObservableProperty] private string? _mgNrString;
    [ObservableProperty] private string? _yearFromString;
    [ObservableProperty] private string? _yearToString;
    [ObservableProperty] private string? _period;
    [ObservableProperty] private AreaCmtType _areaCmtType;
    [ObservableProperty] private object? _wineCultObj;
    [ObservableProperty] private string? _comment;
    [ObservableProperty] private AT_Kg? _kg;
    [ObservableProperty] private object? _rdObj;
    [ObservableProperty] private string? _gstNr;
    [ObservableProperty] private string? _areaString;

    [ObservableProperty] private IEnumerable<AreaCmtType> _areaCmtTypeSource = [];
    [ObservableProperty] private IEnumerable<object> _wineCultSource = [];
    [ObservableProperty] private IEnumerable<AT_Kg> _kgSource = [];
    [ObservableProperty] private IEnumerable<object?> _rdSource = [];

    [ObservableProperty] [NotNull]
    private string? _statusAreaCommitments = "-";
    [ObservableProperty] [NotNull]
    private string? _statusContracts = "-";
    [ObservableProperty] [NotNull]
    private string? _statusArea = "-";
    [ObservableProperty] private System.Windows.Controls.Grid? _statusAreaToolTip;

    /// <summary>
    /// The constructor sets nothing, so callers must supply this in an object initializer.
    /// </summary>
    public required Member FilterMember { get; set; }

    public List<string> TextFilter
    {
        // Lowercases the query, splits it on single spaces and drops empty pieces, so "  Foo bar"
        // gives ["foo", "bar"].
        get => SearchQuery?.ToLower().Split(' ').ToList().FindAll(e => e.Length > 0) ?? [];
        set => SearchQuery = string.Join(' ', value.Where(e => e.Length > 0));
    }

    public int? FilterSeason
    {
        // A null, empty or non-numeric string gives null instead of throwing; the other numeric
        // properties below work the same way.
        get => int.TryParse(FilterSeasonString, out var v) ? v : null;
        // Setting null writes "", which the getter reads back as null.
        set => FilterSeasonString = $"{value}";
    }

    public int? FbNr
    {
        get => int.TryParse(FbNrString, out var v) ? v : null;
        set => FbNrString = $"{value}";
    }

    public int? MgNr
    {
        get => int.TryParse(MgNrString, out var v) ? v : null;
        set => MgNrString = $"{value}";
    }

    public int? YearFrom
    {
        get => int.TryParse(YearFromString, out var v) ? v : null;
        set => YearFromString = $"{value}";
    }

    public int? YearTo
    {
        get => int.TryParse(YearToString, out var v) ? v : null;
        set => YearToString = $"{value}";
    }

    public WineCult? WineCult
    {
        get => WineCultObj as WineCult;
        // Null falls back to the first entry of the source, or to null if the source is empty; any
        // selected object that isn't a WineCult reads as null.
        set => WineCultObj = value ?? WineCultSource.FirstOrDefault();
    }

    public WbRd? Rd
    {
        get => RdObj as WbRd;
        // RdSource holds nullable entries, so the fallback itself may be null.
        set => RdObj = value ?? RdSource.FirstOrDefault();
    }

    public int? Area
    {
        get => int.TryParse(AreaString, out var v) ? v : null;
        set => AreaString = $"{value}";
    }

    public AreaCmtAdminViewModel() {}
}
