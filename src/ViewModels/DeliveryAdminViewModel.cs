/*
 * Holds the state of the delivery window as bindable properties that raise change notifications.
 * Text inputs are kept as strings for the form, and typed wrappers beside them parse those strings
 * on each read and write formatted text back on each set. Invalid or empty text therefore reads as
 * null rather than throwing. Unloading folds three flags into one string value.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Elwig.Models.Entities;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;

namespace Elwig.ViewModels;

/// <summary>
/// State of the delivery window (administration and receipt): the list filters and the form of one
/// delivery part, which DeliveryService.UpdateDeliveryPart saves.
/// </summary>
public partial class DeliveryAdminViewModel : ObservableObject {
    [ObservableProperty] [NotNull] private string? _title = "Lieferungen - Elwig";
    [ObservableProperty] private string _searchQuery = "";
    [ObservableProperty] private bool _isReceipt;
    [ObservableProperty] private bool _filterTodayOnly;
    [ObservableProperty] private bool _enableAllSeasons;
    [ObservableProperty] private Member? _filterMember;
    [ObservableProperty] private string? _filterSeasonString;
    [ObservableProperty] private IEnumerable<Delivery> _deliveries = [];
    [ObservableProperty] private Delivery? _selectedDelivery;
    /// <summary>
    /// Grade mode of the wine quality statistics: 0 Oechsle, 1-4 KMW in steps of 1, 1/2, 1/5, 1/10.
    /// </summary>
    [ObservableProperty] private int _statisticsMode;

    /// <summary>
    /// Lower-cases the query and splits on spaces with empty entries removed, so repeated spaces
    /// add no empty terms and a blank query gives an empty list. The list is rebuilt on every read.
    /// </summary>
    public List<string> TextFilter => SearchQuery?.ToLower().Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList() ?? [];

    /// <summary>
    /// Text that isn't a whole number, including empty or null, reads as null; setting null writes
    /// an empty string.
    /// </summary>
    public int? FilterSeason {
        get => int.TryParse(FilterSeasonString, out var v) ? v : null;
        set => FilterSeasonString = $"{value}";
    }

    [ObservableProperty] private string? _lsNr;
    [ObservableProperty] private string? _date;
    [ObservableProperty] private string? _time;
    [ObservableProperty] private Branch? _branch;
    [ObservableProperty] private string? _mgNrString;
    [ObservableProperty] private Member? _member;
    [ObservableProperty] private string? _memberAddress;
    [ObservableProperty] private string? _comment;

    /// <summary>
    /// Same pattern as FilterSeason; the member picked in the form is stored separately in Member,
    /// and nothing here ties it to MgNr.
    /// </summary>
    public int? MgNr {
        get => int.TryParse(MgNrString, out var v) ? v : null;
        set => MgNrString = $"{value}";
    }

    [ObservableProperty] private WineVar? _wineVar;
    [ObservableProperty] private WineAttr? _wineAttr;
    [ObservableProperty] private WineCult? _wineCult;
    [ObservableProperty] private string? _gradationKmwString;
    [ObservableProperty] private WineQualLevel? _wineQualityLevel;
    [ObservableProperty] private WineOrigin? _wineOrigin;
    [ObservableProperty] private AT_Kg? _wineKg;
    [ObservableProperty] private WbRd? _wineRd;
    [ObservableProperty] private IEnumerable<object> _wineRdSource = [];
    [ObservableProperty] private ObservableCollection<Modifier> _modifiers = [];
    [ObservableProperty] private IEnumerable<Modifier> _modifiersSource = [];
    [ObservableProperty] private string? _partComment;

    /// <summary>
    /// The setter writes one decimal in the current culture's format, so 17.24 becomes "17.2".
    /// Reading that text back gives 17.2, not 17.24.
    /// </summary>
    public double? GradationKmw {
        get => double.TryParse(GradationKmwString, out var v) ? v : null;
        set => GradationKmwString = $"{value:N1}";
    }

    [ObservableProperty] private string? _weightString;
    [ObservableProperty] private int? _actualTare;
    [ObservableProperty] private bool _isNetWeight;
    [ObservableProperty] private bool _isManualWeighing;
    [ObservableProperty] private string? _scaleTerminalId;
    [ObservableProperty] private string? _weighingData;
    [ObservableProperty] private string? _manualWeighingReason;
    [ObservableProperty] private string? _lastScaleError;

    /// <summary>
    /// Only whole numbers parse, so text like "1200.5" reads as null.
    /// </summary>
    public int? Weight {
        get => int.TryParse(WeightString, out var v) ? v : null;
        set => WeightString = $"{value}";
    }

    [ObservableProperty] private bool? _isHandPicked;
    [ObservableProperty] private bool? _isContracted;
    [ObservableProperty] private bool _isUnloadingPumped;
    [ObservableProperty] private bool _isUnloadingDumper;
    [ObservableProperty] private bool _isUnloadingBox;
    [ObservableProperty] private string? _temperatureString;
    [ObservableProperty] private string? _acidString;

    /// <summary>
    /// The three unloading inputs as the one value a delivery part stores.
    /// </summary>
    public string? Unloading {
        // If more than one flag is set, the first match in the order pumped, dumper, box wins. The
        // setter sets at most one flag, and null or any other text clears all three.
        get => IsUnloadingPumped ? "pumped" : IsUnloadingDumper ? "dumper" : IsUnloadingBox ? "box" : null;
        set => (IsUnloadingPumped, IsUnloadingDumper, IsUnloadingBox) = (value == "pumped", value == "dumper", value == "box");
    }

    /// <summary>
    /// Parsed in the current culture, so the decimal separator must match it or the value reads as
    /// null.
    /// </summary>
    public double? Temperature {
        get => double.TryParse(TemperatureString, out var v) ? v : null;
        set => TemperatureString = $"{value}";
    }

    public double? Acid {
        get => double.TryParse(AcidString, out var v) ? v : null;
        set => AcidString = $"{value}";
    }
}
