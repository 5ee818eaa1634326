/*
 * Holds the bindable state of a member-administration screen. CommunityToolkit.Mvvm source
 * generators turn each [ObservableProperty] field or partial property into a public property that
 * raises change notifications. Numeric inputs are stored as strings so text boxes can hold any
 * text, and int? wrappers parse them on demand. The status tooltips stay null until Init runs, so
 * Init must be called before anything binds to or fills them. PhoneNr is a small nested observable
 * type with value equality for the member's phone entries.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Elwig.Models.Entities;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Elwig.ViewModels {
    public partial class MemberAdminViewModel : ObservableObject {
        [ObservableProperty]
        private string title;

        /// <summary>
        /// Plain auto-properties, so setting them raises no change notification, unlike the
        /// generated properties around them.
        /// </summary>
        public int? TransferPredecessorAreaCmts { get; set; }
        public int? CancelAreaCmts { get; set; }

        public ObservableCollection<KeyValuePair<string, string>> PhoneNrTypes { get; set; }
        public partial class PhoneNr : ObservableObject {
            [ObservableProperty] private int type;
            [ObservableProperty] private string number;
            [ObservableProperty] private string comment;

            /// <summary>
            /// A missing type becomes -1. Assigning the backing fields directly sets the initial
            /// values without raising PropertyChanged.
            /// </summary>
            public PhoneNr(int? type = null, string number = null, string comment = null) {
                this.type = type ?? -1;
                this.number = number;
                this.comment = comment;
            }

            /// <summary>
            /// Two entries are equal only when type, number and comment all match, so collection
            /// operations such as Contains or SequenceEqual compare phone entries by content rather
            /// than by reference.
            /// </summary>
            public override bool Equals(object obj) {
                return obj is PhoneNr p && Type == p.Type && Number == p.Number && Comment == p.Comment;
            }

            /// <summary>
            /// Combines the same three values Equals compares, keeping equal entries on equal
            /// hashes; a null number or comment contributes 0.
            /// </summary>
            public override int GetHashCode() {
                return Type ^ (Number?.GetHashCode() ?? 0) ^ (Comment?.GetHashCode() ?? 0);
            }
        }

        [ObservableProperty]
        private string searchQuery;
        /// <summary>
        /// Lowercases the query and splits it on spaces, dropping empty pieces, so "  Meier  Wien "
        /// yields ["meier", "wien"] and a null query yields an empty list. The list is rebuilt on
        /// every access and raises no notification of its own when SearchQuery changes.
        /// </summary>
        public List<string> TextFilter => (SearchQuery?.ToLower().Split(' ', StringSplitOptions.RemoveEmptyEntries) ?? Array.Empty<string>()).ToList();

        [ObservableProperty]
        private bool showOnlyActiveMembers;

        [ObservableProperty]
        private Member selectedMember;

        [ObservableProperty]
        private IEnumerable<Member> members;

        /// <summary>
        /// Creates fresh ToolTip instances. The setters are private, so this class is the only
        /// place they can be assigned, and each assignment raises a change notification. Calling
        /// Init again replaces the tooltips already in place.
        /// </summary>
        public void Init() {
            StatusMembersToolTip = new ToolTip();
            StatusBusinessSharesToolTip = new ToolTip();
            StatusDeliveriesLastSeasonToolTip = new ToolTip();
            StatusDeliveriesThisSeasonToolTip = new ToolTip();
            StatusAreaCommitmentToolTip = new ToolTip();
        }

        /// <summary>
        /// The form has nine slots each for e-mail addresses and phone numbers.
        /// </summary>
        public MemberAdminViewModel() {
            EmailAddresses = [.. Enumerable.Repeat<string>(null, 9)];
            PhoneNrs = [.. Enumerable.Range(0, 9).Select(_ => new PhoneNr())];
            PhoneNrTypes = [new("landline", "Tel.-Nr."), new("mobile", "Mobiltel.-Nr."), new("fax", "Fax-Nr.")];
        }

        [ObservableProperty]
        private bool isMemberSelected;

        [ObservableProperty]
        private bool isMemberSelectedOrCreating;

        [ObservableProperty]
        private bool memberHasEmail;

        [ObservableProperty]
        private bool memberCanSendEmail;

        [ObservableProperty]
        private bool enableMemberReferenceButton;

        [ObservableProperty]
        private bool enableSearchInputs;

        [ObservableProperty]
        private IEnumerable<bool> memberHasDeliveries;

        /// <summary>
        /// Three independent flags for the list order; nothing in this class keeps exactly one of
        /// them set.
        /// </summary>
        [ObservableProperty]
        private bool memberListOrderByMgNr;

        [ObservableProperty]
        private bool memberListOrderByName;

        [ObservableProperty]
        private bool memberListOrderByOrt;

        [ObservableProperty]
        private string mgNrString;
        /// <summary>
        /// Text that int.TryParse rejects, such as "12a" or an empty string, reads as null. Setting
        /// null writes an empty string, because interpolating a null int? produces "".
        /// </summary>
        public int? MgNr {
            get => int.TryParse(MgNrString, out var x) ? x : null;
            set => MgNrString = $"{value}";
        }

        [ObservableProperty]
        private string predecessorMgNrString;
        /// <summary>
        /// Follows the same string-backed parse pattern as MgNr.
        /// </summary>
        public int? PredecessorMgNr {
            get => int.TryParse(PredecessorMgNrString, out var x) ? x : null;
            set => PredecessorMgNrString = $"{value}";
        }

        [ObservableProperty]
        private bool isJuridicalPerson = false;

        [ObservableProperty] private string prefix;
        [ObservableProperty] private string givenName;
        [ObservableProperty] private string name;
        [ObservableProperty] private string suffix;

        public ObservableCollection<string> EmailAddresses { get; private set; }
        public ObservableCollection<PhoneNr> PhoneNrs { get; private set; }

        [ObservableProperty]
        private string forTheAttentionOf;

        [ObservableProperty] private string birthday;
        [ObservableProperty] private string age;
        [ObservableProperty] private bool isDeceased;

        [ObservableProperty] private string address;

        [ObservableProperty]
        private string plzString;
        /// <summary>
        /// Parsing drops leading zeros, so "0123" reads as 123, and writing that value back stores
        /// "123". The wrapper does not update Ort or OrtSource.
        /// </summary>
        public int? Plz {
            get => int.TryParse(PlzString, out var x) ? x : null;
            set => PlzString = $"{value}";
        }

        [ObservableProperty]
        private AT_PlzDest ort;

        [ObservableProperty]
        private IEnumerable<AT_PlzDest> ortSource;

        [ObservableProperty] private string billingName;
        [ObservableProperty] private string billingAddress;

        [ObservableProperty]
        private string billingPlzString;
        /// <summary>
        /// Works like Plz but for the billing address, and stays independent of BillingOrt.
        /// </summary>
        public int? BillingPlz {
            get => int.TryParse(BillingPlzString, out var x) ? x : null;
            set => BillingPlzString = $"{value}";
        }

        [ObservableProperty]
        private AT_PlzDest billingOrt;

        [ObservableProperty]
        private IEnumerable<AT_PlzDest> billingOrtSource;

        [ObservableProperty] private string iban;
        [ObservableProperty] private string bic;
        [ObservableProperty] private string ustIdNr;
        [ObservableProperty] private string lfbisNr;
        [ObservableProperty] private string organicOperatorId;
        [ObservableProperty] private string organicAuthorityCode;
        [ObservableProperty] private bool isAccounting = false;
        [ObservableProperty] private bool isOrganic = false;
        [ObservableProperty] private string organicState;
        [ObservableProperty] private string organicDetails;

        [ObservableProperty] private Brush organicColor;
        [ObservableProperty] private string organicToolTip;

        [ObservableProperty]
        private string entryDate;

        [ObservableProperty]
        private string exitDate;

        [ObservableProperty]
        private string businessShares1String;
        /// <summary>
        /// int.TryParse accepts surrounding whitespace and a sign, so " -2 " reads as -2. No range
        /// check happens here.
        /// </summary>
        public int? BusinessShares1 {
            get => int.TryParse(BusinessShares1String, out var x) ? x : null;
            set => BusinessShares1String = $"{value}";
        }

        [ObservableProperty]
        private string businessShares2String;
        /// <summary>
        /// Uses the same string-backed pattern as BusinessShares1.
        /// </summary>
        public int? BusinessShares2 {
            get => int.TryParse(BusinessShares2String, out var x) ? x : null;
            set => BusinessShares2String = $"{value}";
        }

        [ObservableProperty]
        private string businessShares3String;
        /// <summary>
        /// Uses the same string-backed pattern as BusinessShares1.
        /// </summary>
        public int? BusinessShares3 {
            get => int.TryParse(BusinessShares3String, out var x) ? x : null;
            set => BusinessShares3String = $"{value}";
        }

        [ObservableProperty] private string accountingNr;
        [ObservableProperty] private bool isActive;
        [ObservableProperty] private bool isFullDelivery;
        [ObservableProperty] private bool isOfficer;

        [ObservableProperty] private Branch branch;
        [ObservableProperty] private IEnumerable<Branch> branchSource;
        [ObservableProperty] private AT_Kg defaultKg;
        [ObservableProperty] private IEnumerable<AT_Kg> defaultKgSource;

        [ObservableProperty] private string comment;
        [ObservableProperty] private bool contactViaPost;
        [ObservableProperty] private bool contactViaEmail;

        [ObservableProperty] private string createdAt;
        [ObservableProperty] private string modifiedAt;
        [ObservableProperty] private string modifiedAtShort;

        [ObservableProperty] private string exportedAt;
        [ObservableProperty] private string importedAt;

        [ObservableProperty] private string statusMembers;
        /// <summary>
        /// Generated partial properties with a private setter. They are null until Init assigns
        /// them.
        /// </summary>
        [ObservableProperty] public partial ToolTip StatusMembersToolTip { get; private set; }
        [ObservableProperty] public partial ToolTip StatusBusinessSharesToolTip { get; private set; }
        [ObservableProperty] private TextBlock statusBusinessShares;

        [ObservableProperty] private string statusDeliveriesLastSeason;
        [ObservableProperty] private string statusDeliveriesLastSeasonInfo;
        [ObservableProperty] public partial ToolTip StatusDeliveriesLastSeasonToolTip { get; private set; }

        [ObservableProperty] private string statusDeliveriesThisSeason;
        [ObservableProperty] private string statusDeliveriesThisSeasonInfo;
        [ObservableProperty] public partial ToolTip StatusDeliveriesThisSeasonToolTip { get; private set; }

        [ObservableProperty] private string statusAreaCommitment;
        [ObservableProperty] public partial ToolTip StatusAreaCommitmentToolTip { get; private set; }
        [ObservableProperty] private string statusAreaCommitmentInfo;

        /// <summary>
        /// Each of these defaults to Visibility.Visible, the enum's zero value, until explicitly
        /// set.
        /// </summary>
        [ObservableProperty] private Visibility controlButtonsVisibility;
        [ObservableProperty] private Visibility editingButtonsVisibility;
        [ObservableProperty] private Visibility personalNameVisibility;
        [ObservableProperty] private Visibility juridicalNameVisibility;
    }
}
