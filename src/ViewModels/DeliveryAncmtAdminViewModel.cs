/*
 * Holds the bindable state of the announcement admin screen as observable fields, which the
 * toolkit's source generator turns into public properties that raise change notifications for the
 * view. Numeric entries are kept as strings bound to text inputs, and parsing properties over them
 * yield null for empty or non-numeric text. Init has to run before the weight tooltip is read,
 * because it is the only place that assigns it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Elwig.Helpers;
using Elwig.Helpers.Export;
using Elwig.Models.Dtos;
using Elwig.Models.Entities;
using ScottPlot;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace Elwig.ViewModels;

public partial class DeliveryAncmtAdminViewModel : ObservableObject {
	[ObservableProperty]
	private string title = "Anmeldungen - Elwig";

	[ObservableProperty]
	private string searchQuery = "";

	/// <summary>
	/// Lowercases and splits on spaces, dropping empty pieces, so "  Welsch  Riesling" gives
	/// ["welsch", "riesling"]; a null query gives an empty list.
	/// </summary>
	public List<string> TextFilter => SearchQuery?.ToLower().Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList() ?? [];

	[ObservableProperty]
	private IEnumerable<DeliveryAncmt> deliveryAncmts = [];

	[ObservableProperty]
	private bool filterOnlyUpcoming;

	[ObservableProperty]
	private bool filterFromAllSchedules;

	[ObservableProperty]
	private string? filterSeasonString;

	/// <summary>
	/// Text such as "12a" or "" reads as null, and setting null stores an empty string because
	/// interpolating null yields nothing. This property raises no change notification of its own.
	/// </summary>
	public int? FilterSeason {
		get => int.TryParse(FilterSeasonString, out int season) ? season : null;
		set => FilterSeasonString = $"{value}";
	}

	public void Init() {
		StatusWeightToolTip = new ToolTip();
	}

	[ObservableProperty]
	private DeliveryAncmt? selectedDeliveryAncmt;

	[ObservableProperty]
	private DeliverySchedule? selectedDeliverySchedule;

	[ObservableProperty]
	private IEnumerable<DeliverySchedule> deliverySchedules = [];

	[ObservableProperty]
	private bool enableSearchInputs = true;

	[ObservableProperty]
	private string? mgNrString;

	/// <summary>
	/// Follows the same parse rule as FilterSeason, so a partly typed member number reads as null.
	/// </summary>
	public int? MgNr {
		get => int.TryParse(MgNrString, out int id) ? id : null;
		set => MgNrString = $"{value}";
	}

	[ObservableProperty]
	private Member? member;

	[ObservableProperty]
	private IEnumerable<Member> memberSource = [];

	[ObservableProperty]
	private string? memberAddress;

	[ObservableProperty]
	private DeliverySchedule? deliverySchedule;

	[ObservableProperty]
	private IEnumerable<DeliverySchedule> deliveryScheduleSource = [];

	[ObservableProperty]
	private string? sortId;

	[ObservableProperty]
	private WineVar? wineVariety;

	[ObservableProperty]
	private IEnumerable<WineVar> wineVarietySource = [];

	[ObservableProperty]
	private string? weightString;

	public int? Weight {
		get => int.TryParse(WeightString, out int weight) ? weight : null;
		set => WeightString = $"{value}";
	}

	[ObservableProperty]
	private string statusAncmts = "-";

	[ObservableProperty]
	private string statusWeight = "-";

	[ObservableProperty]
	private string statusAncmtCreated = "-";

	[ObservableProperty]
	private string statusAncmtModified = "-";

	/// <summary>
	/// Holds the ToolTip from Init or the Grid the window builds from the weight data.
	/// </summary>
	[ObservableProperty]
	public partial object? StatusWeightToolTip { get; set; }

	/// <summary>
	/// Starts as Visible, the enum's zero value. The editing buttons start Hidden, which keeps
	/// their layout space, unlike Collapsed.
	/// </summary>
	[ObservableProperty]
	private Visibility controlButtonsVisibility;

	[ObservableProperty]
	private Visibility editingButtonsVisibility = Visibility.Hidden;
}
