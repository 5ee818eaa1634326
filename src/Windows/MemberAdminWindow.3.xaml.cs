/*
 * Creates every control of the member administration window in code and subscribes each one to its
 * event handler at creation time. The public properties hold the controls. The static Create
 * helpers each build one control and attach the handlers they are given. InitializeComponent calls
 * those helpers once per property, so it has to run before any code reads a control or expects a
 * handler to fire. Most input kinds share one handler across all their instances, so those
 * handlers tell the controls apart only by the sender argument.
 */
using System.Windows;
using System.Windows.Controls;

namespace Elwig.Windows {

	public partial class MemberAdminWindow : AdministrationWindow {

		/// <summary>
		/// Each property starts as null! so it can be declared non-nullable. InitializeComponent
		/// assigns every one of them, and reading one before that call gives null.
		/// </summary>
		public MenuItem Menu_Contact_Email { get; set; } = null!;
		public MenuItem Menu_Contact_Letterhead { get; set; } = null!;
		public MenuItem Menu_MemberDataSheet_Show { get; set; } = null!;
		public MenuItem Menu_MemberDataSheet_SavePdf { get; set; } = null!;
		public MenuItem Menu_MemberDataSheet_Print { get; set; } = null!;
		public MenuItem Menu_MemberDataSheet_Email { get; set; } = null!;
		/// <summary>
		/// The delivery confirmation, credit note, list and business shares entries are created
		/// without a click handler. Only their Show, SavePdf, Print, Email and similar siblings
		/// react to clicks.
		/// </summary>
		public MenuItem Menu_DeliveryConfirmation { get; set; } = null!;
		public MenuItem Menu_DeliveryConfirmation_Show { get; set; } = null!;
		public MenuItem Menu_DeliveryConfirmation_SavePdf { get; set; } = null!;
		public MenuItem Menu_DeliveryConfirmation_Print { get; set; } = null!;
		public MenuItem Menu_DeliveryConfirmation_Email { get; set; } = null!;
		public MenuItem Menu_CreditNote { get; set; } = null!;
		public MenuItem Menu_CreditNote_Show { get; set; } = null!;
		public MenuItem Menu_CreditNote_SavePdf { get; set; } = null!;
		public MenuItem Menu_CreditNote_Print { get; set; } = null!;
		public MenuItem Menu_CreditNote_Email { get; set; } = null!;
		public MenuItem Menu_List { get; set; } = null!;
		public MenuItem Menu_List_SaveActive { get; set; } = null!;
		public MenuItem Menu_List_ShowActive { get; set; } = null!;
		public MenuItem Menu_List_SavePdfActive { get; set; } = null!;
		public MenuItem Menu_List_PrintActive { get; set; } = null!;
		public MenuItem Menu_List_SaveFilters { get; set; } = null!;
		public MenuItem Menu_List_ShowFilters { get; set; } = null!;
		public MenuItem Menu_List_SavePdfFilters { get; set; } = null!;
		public MenuItem Menu_List_PrintFilters { get; set; } = null!;
		public MenuItem Menu_List_SaveAll { get; set; } = null!;
		public MenuItem Menu_List_ShowAll { get; set; } = null!;
		public MenuItem Menu_List_SavePdfAll { get; set; } = null!;
		public MenuItem Menu_List_PrintAll { get; set; } = null!;
		/// <summary>
		/// All three ordering entries are wired to Menu_List_Order_Click. That handler receives the
		/// clicked MenuItem as sender, and that is the only thing that separates them.
		/// </summary>
		public MenuItem Menu_List_OrderMgNr { get; set; } = null!;
		public MenuItem Menu_List_OrderName { get; set; } = null!;
		public MenuItem Menu_List_OrderOrt { get; set; } = null!;
		public MenuItem Menu_BusinessShares { get; set; } = null!;
		public MenuItem Menu_BusinessShares_SavePending { get; set; } = null!;
		public MenuItem Menu_Export_ExportSelected { get; set; } = null!;
		public MenuItem Menu_Export_UploadSelected { get; set; } = null!;
		public MenuItem Menu_Export_ExportFilters { get; set; } = null!;
		public MenuItem Menu_Export_UploadFilters { get; set; } = null!;
		public MenuItem Menu_Export_ExportAll { get; set; } = null!;
		public MenuItem Menu_Export_UploadAll { get; set; } = null!;
		public MenuItem Menu_Contacts_Selected { get; set; } = null!;
		public MenuItem Menu_Contacts_Filters { get; set; } = null!;
		public MenuItem Menu_Contacts_All { get; set; } = null!;
		public TextBox SearchInput { get; set; } = null!;
		public CheckBox ActiveMemberInput { get; set; } = null!;
		/// <summary>
		/// MemberList is built with new rather than a helper, because no helper returns a DataGrid.
		/// Its SelectionChanged subscription is therefore written out by hand in
		/// InitializeComponent.
		/// </summary>
		public DataGrid MemberList { get; set; } = null!;
		public Button NewMemberButton { get; set; } = null!;
		public Button EditMemberButton { get; set; } = null!;
		public Button DeleteMemberButton { get; set; } = null!;
		public Button SaveButton { get; set; } = null!;
		public Button ResetButton { get; set; } = null!;
		public Button CancelButton { get; set; } = null!;
		public TextBox MgNrInput { get; set; } = null!;
		public CheckBox JuridicalPersonInput { get; set; } = null!;
		public TextBox PredecessorMgNrInput { get; set; } = null!;
		public Button MemberReferenceButton { get; set; } = null!;
		public TextBox PrefixInput { get; set; } = null!;
		public TextBox GivenNameInput { get; set; } = null!;
		public TextBox NameInput { get; set; } = null!;
		public TextBox AttnInput { get; set; } = null!;
		public TextBox SuffixInput { get; set; } = null!;
		/// <summary>
		/// Labels and TextBlocks such as BirthdayLabel, Age and LastModified are created with no
		/// handler at all. Nothing here reacts to them.
		/// </summary>
		public Label BirthdayLabel { get; set; } = null!;
		public TextBox BirthdayInput { get; set; } = null!;
		public TextBlock Age { get; set; } = null!;
		public CheckBox DeceasedInput { get; set; } = null!;
		public TextBox AddressInput { get; set; } = null!;
		public TextBox PlzInput { get; set; } = null!;
		public ComboBox OrtInput { get; set; } = null!;
		/// <summary>
		/// All nine email boxes share EmailAddressInput_TextChanged and
		/// EmailAddressInput_LostFocus. Any rule for one address applies to the other eight unless
		/// the handler checks the sender.
		/// </summary>
		public Label EmailAddress1Label { get; set; } = null!;
		public TextBox EmailAddress1Input { get; set; } = null!;
		public Label EmailAddress2Label { get; set; } = null!;
		public TextBox EmailAddress2Input { get; set; } = null!;
		public Label EmailAddress3Label { get; set; } = null!;
		public TextBox EmailAddress3Input { get; set; } = null!;
		public Label EmailAddress4Label { get; set; } = null!;
		public TextBox EmailAddress4Input { get; set; } = null!;
		public Label EmailAddress5Label { get; set; } = null!;
		public TextBox EmailAddress5Input { get; set; } = null!;
		public Label EmailAddress6Label { get; set; } = null!;
		public TextBox EmailAddress6Input { get; set; } = null!;
		public Label EmailAddress7Label { get; set; } = null!;
		public TextBox EmailAddress7Input { get; set; } = null!;
		public Label EmailAddress8Label { get; set; } = null!;
		public TextBox EmailAddress8Input { get; set; } = null!;
		public Label EmailAddress9Label { get; set; } = null!;
		public TextBox EmailAddress9Input { get; set; } = null!;
		/// <summary>
		/// The phone type combo boxes get no SelectionChanged handler. Changing only a type
		/// therefore triggers nothing wired in this method, while the number boxes get their own
		/// TextChanged and LostFocus handlers.
		/// </summary>
		public ComboBox PhoneNr1TypeInput { get; set; } = null!;
		public TextBox PhoneNr1Input { get; set; } = null!;
		public TextBox PhoneNr1CommentInput { get; set; } = null!;
		public ComboBox PhoneNr2TypeInput { get; set; } = null!;
		public TextBox PhoneNr2Input { get; set; } = null!;
		public TextBox PhoneNr2CommentInput { get; set; } = null!;
		public ComboBox PhoneNr3TypeInput { get; set; } = null!;
		public TextBox PhoneNr3Input { get; set; } = null!;
		public TextBox PhoneNr3CommentInput { get; set; } = null!;
		public ComboBox PhoneNr4TypeInput { get; set; } = null!;
		public TextBox PhoneNr4Input { get; set; } = null!;
		public TextBox PhoneNr4CommentInput { get; set; } = null!;
		public ComboBox PhoneNr5TypeInput { get; set; } = null!;
		public TextBox PhoneNr5Input { get; set; } = null!;
		public TextBox PhoneNr5CommentInput { get; set; } = null!;
		public ComboBox PhoneNr6TypeInput { get; set; } = null!;
		public TextBox PhoneNr6Input { get; set; } = null!;
		public TextBox PhoneNr6CommentInput { get; set; } = null!;
		public ComboBox PhoneNr7TypeInput { get; set; } = null!;
		public TextBox PhoneNr7Input { get; set; } = null!;
		public TextBox PhoneNr7CommentInput { get; set; } = null!;
		public ComboBox PhoneNr8TypeInput { get; set; } = null!;
		public TextBox PhoneNr8Input { get; set; } = null!;
		public TextBox PhoneNr8CommentInput { get; set; } = null!;
		public ComboBox PhoneNr9TypeInput { get; set; } = null!;
		public TextBox PhoneNr9Input { get; set; } = null!;
		public TextBox PhoneNr9CommentInput { get; set; } = null!;
		public TextBox IbanInput { get; set; } = null!;
		public TextBox BicInput { get; set; } = null!;
		public TextBox LfbisNrInput { get; set; } = null!;
		public TextBox UstIdNrInput { get; set; } = null!;
		public CheckBox OrganicInput { get; set; } = null!;
		public CheckBox AccountingInput { get; set; } = null!;
		public TextBox OrganicAuthorityCodeInput { get; set; } = null!;
		public TextBox OrganicOperatorIdInput { get; set; } = null!;
		/// <summary>
		/// The billing address inputs reuse the same address, postcode and place handlers as the
		/// main address. A change to those handlers affects both groups.
		/// </summary>
		public TextBox BillingNameInput { get; set; } = null!;
		public TextBox BillingAddressInput { get; set; } = null!;
		public TextBox BillingPlzInput { get; set; } = null!;
		public ComboBox BillingOrtInput { get; set; } = null!;
		public TextBox EntryDateInput { get; set; } = null!;
		public TextBox ExitDateInput { get; set; } = null!;
		public TextBox AccountingNrInput { get; set; } = null!;
		public Label BusinessSharesLabel { get; set; } = null!;
		/// <summary>
		/// The three share inputs use IntegerInput_TextChanged and get no LostFocus handler. Unlike
		/// the date or postcode inputs, nothing runs when they lose focus.
		/// </summary>
		public TextBox BusinessShares1Input { get; set; } = null!;
		public TextBox BusinessShares2Input { get; set; } = null!;
		public TextBox BusinessShares3Input { get; set; } = null!;
		public Button BusinessSharesButton { get; set; } = null!;
		public CheckBox ActiveInput { get; set; } = null!;
		public CheckBox FullDeliveryInput { get; set; } = null!;
		public CheckBox OfficerInput { get; set; } = null!;
		public Button OrganicTracesButton { get; set; } = null!;
		public Button OrganicEasyCertButton { get; set; } = null!;
		public Button OrganicBiocButton { get; set; } = null!;
		/// <summary>
		/// BranchInput and DefaultKgInput are created with no SelectionChanged handler, so picking
		/// an entry in them raises nothing wired here.
		/// </summary>
		public ComboBox BranchInput { get; set; } = null!;
		public ComboBox DefaultKgInput { get; set; } = null!;
		public Button KgDetailsButton { get; set; } = null!;
		public TextBox CommentInput { get; set; } = null!;
		public CheckBox ContactPostalInput { get; set; } = null!;
		public CheckBox ContactEmailInput { get; set; } = null!;
		public TextBlock LastModified { get; set; } = null!;
		public Button DeliveryButton { get; set; } = null!;
		public Button AreaCommitmentButton { get; set; } = null!;

		/// <summary>
		/// The handler is optional. When it is null the item is returned with Click left
		/// unsubscribed, which is how the parent menu entries are built.
		/// </summary>
		private static MenuItem CreateMenuItem(RoutedEventHandler? click = null) {
			var item = new MenuItem();
			if (click != null) item.Click += click;
			return item;
		}

		/// <summary>
		/// The handler is required and is always subscribed, so every button made here reacts to
		/// Click.
		/// </summary>
		private static Button CreateButton(RoutedEventHandler click) {
			var button = new Button();
			button.Click += click;
			return button;
		}

		/// <summary>
		/// TextChanged is always subscribed, and LostFocus only when a second handler is passed.
		/// For example, CreateTextBox(TextBox_TextChanged) yields a box with no LostFocus reaction.
		/// </summary>
		private static TextBox CreateTextBox(TextChangedEventHandler changed, RoutedEventHandler? lostFocus = null) {
			var input = new TextBox();
			input.TextChanged += changed;
			if (lostFocus != null) input.LostFocus += lostFocus;
			return input;
		}

		/// <summary>
		/// The same handler is added to both Checked and Unchecked, so it runs on every toggle and
		/// has to read IsChecked to learn the new state. The Indeterminate event is not subscribed.
		/// </summary>
		private static CheckBox CreateCheckBox(RoutedEventHandler changed) {
			var input = new CheckBox();
			input.Checked += changed;
			input.Unchecked += changed;
			return input;
		}

		/// <summary>
		/// The handler is optional. Without one, the combo box raises no handler from this code
		/// when its selection changes.
		/// </summary>
		private static ComboBox CreateComboBox(SelectionChangedEventHandler? changed = null) {
			var input = new ComboBox();
			if (changed != null) input.SelectionChanged += changed;
			return input;
		}

		/// <summary>
		/// Handlers are attached as each control is created, before any text, selection or check
		/// state is given. Any value assigned later, including initial data loaded into the form,
		/// will already raise these handlers. Controls are created in declaration order, and no
		/// handler here reads another control during creation.
		/// </summary>
		private void InitializeComponent() {
			Menu_Contact_Email = CreateMenuItem(Menu_Contact_Email_Click);
			Menu_Contact_Letterhead = CreateMenuItem(Menu_Contact_Letterhead_Click);
			Menu_MemberDataSheet_Show = CreateMenuItem(Menu_MemberDataSheet_Show_Click);
			Menu_MemberDataSheet_SavePdf = CreateMenuItem(Menu_MemberDataSheet_SavePdf_Click);
			Menu_MemberDataSheet_Print = CreateMenuItem(Menu_MemberDataSheet_Print_Click);
			Menu_MemberDataSheet_Email = CreateMenuItem(Menu_MemberDataSheet_Email_Click);
			Menu_DeliveryConfirmation = CreateMenuItem();
			Menu_DeliveryConfirmation_Show = CreateMenuItem(Menu_DeliveryConfirmation_Show_Click);
			Menu_DeliveryConfirmation_SavePdf = CreateMenuItem(Menu_DeliveryConfirmation_SavePdf_Click);
			Menu_DeliveryConfirmation_Print = CreateMenuItem(Menu_DeliveryConfirmation_Print_Click);
			Menu_DeliveryConfirmation_Email = CreateMenuItem(Menu_DeliveryConfirmation_Email_Click);
			Menu_CreditNote = CreateMenuItem();
			Menu_CreditNote_Show = CreateMenuItem(Menu_CreditNote_Show_Click);
			Menu_CreditNote_SavePdf = CreateMenuItem(Menu_CreditNote_SavePdf_Click);
			Menu_CreditNote_Print = CreateMenuItem(Menu_CreditNote_Print_Click);
			Menu_CreditNote_Email = CreateMenuItem(Menu_CreditNote_Email_Click);
			Menu_List = CreateMenuItem();
			Menu_List_SaveActive = CreateMenuItem(Menu_List_SaveActive_Click);
			Menu_List_ShowActive = CreateMenuItem(Menu_List_ShowActive_Click);
			Menu_List_SavePdfActive = CreateMenuItem(Menu_List_SavePdfActive_Click);
			Menu_List_PrintActive = CreateMenuItem(Menu_List_PrintActive_Click);
			Menu_List_SaveFilters = CreateMenuItem(Menu_List_SaveFilters_Click);
			Menu_List_ShowFilters = CreateMenuItem(Menu_List_ShowFilters_Click);
			Menu_List_SavePdfFilters = CreateMenuItem(Menu_List_SavePdfFilters_Click);
			Menu_List_PrintFilters = CreateMenuItem(Menu_List_PrintFilters_Click);
			Menu_List_SaveAll = CreateMenuItem(Menu_List_SaveAll_Click);
			Menu_List_ShowAll = CreateMenuItem(Menu_List_ShowAll_Click);
			Menu_List_SavePdfAll = CreateMenuItem(Menu_List_SavePdfAll_Click);
			Menu_List_PrintAll = CreateMenuItem(Menu_List_PrintAll_Click);
			Menu_List_OrderMgNr = CreateMenuItem(Menu_List_Order_Click);
			Menu_List_OrderName = CreateMenuItem(Menu_List_Order_Click);
			Menu_List_OrderOrt = CreateMenuItem(Menu_List_Order_Click);
			Menu_BusinessShares = CreateMenuItem();
			Menu_BusinessShares_SavePending = CreateMenuItem(Menu_BusinessShares_SavePending_Click);
			Menu_Export_ExportSelected = CreateMenuItem(Menu_Export_ExportSelected_Click);
			Menu_Export_UploadSelected = CreateMenuItem(Menu_Export_UploadSelected_Click);
			Menu_Export_ExportFilters = CreateMenuItem(Menu_Export_ExportFilters_Click);
			Menu_Export_UploadFilters = CreateMenuItem(Menu_Export_UploadFilters_Click);
			Menu_Export_ExportAll = CreateMenuItem(Menu_Export_ExportAll_Click);
			Menu_Export_UploadAll = CreateMenuItem(Menu_Export_UploadAll_Click);
			Menu_Contacts_Selected = CreateMenuItem(Menu_Contacts_Selected_Click);
			Menu_Contacts_Filters = CreateMenuItem(Menu_Contacts_Filters_Click);
			Menu_Contacts_All = CreateMenuItem(Menu_Contacts_All_Click);

			SearchInput = CreateTextBox(SearchInput_TextChanged);
			ActiveMemberInput = CreateCheckBox(ActiveMemberInput_Changed);
			MemberList = new DataGrid();
			MemberList.SelectionChanged += MemberList_SelectionChanged;
			NewMemberButton = CreateButton(NewMemberButton_Click);
			EditMemberButton = CreateButton(EditMemberButton_Click);
			DeleteMemberButton = CreateButton(DeleteMemberButton_Click);
			SaveButton = CreateButton(SaveButton_Click);
			ResetButton = CreateButton(ResetButton_Click);
			CancelButton = CreateButton(CancelButton_Click);

			MgNrInput = CreateTextBox(MgNrInput_TextChanged, MgNrInput_LostFocus);
			JuridicalPersonInput = CreateCheckBox(JuridicalPersonInput_Changed);
			PredecessorMgNrInput = CreateTextBox(PredecessorMgNrInput_TextChanged, PredecessorMgNrInput_LostFocus);
			MemberReferenceButton = CreateButton(MemberReferenceButton_Click);
			PrefixInput = CreateTextBox(TextBox_TextChanged);
			GivenNameInput = CreateTextBox(TextBox_TextChanged);
			NameInput = CreateTextBox(TextBox_TextChanged);
			AttnInput = CreateTextBox(TextBox_TextChanged);
			SuffixInput = CreateTextBox(TextBox_TextChanged);
			BirthdayLabel = new Label();
			BirthdayInput = CreateTextBox(PartialDateInput_TextChanged, PartialDateInput_LostFocus);
			Age = new TextBlock();
			DeceasedInput = CreateCheckBox(CheckBox_Changed);
			AddressInput = CreateTextBox(AddressInput_TextChanged);
			PlzInput = CreateTextBox(PlzInput_TextChanged, PlzInput_LostFocus);
			OrtInput = CreateComboBox(OrtInput_SelectionChanged);

			EmailAddress1Label = new Label();
			EmailAddress1Input = CreateTextBox(EmailAddressInput_TextChanged, EmailAddressInput_LostFocus);
			EmailAddress2Label = new Label();
			EmailAddress2Input = CreateTextBox(EmailAddressInput_TextChanged, EmailAddressInput_LostFocus);
			EmailAddress3Label = new Label();
			EmailAddress3Input = CreateTextBox(EmailAddressInput_TextChanged, EmailAddressInput_LostFocus);
			EmailAddress4Label = new Label();
			EmailAddress4Input = CreateTextBox(EmailAddressInput_TextChanged, EmailAddressInput_LostFocus);
			EmailAddress5Label = new Label();
			EmailAddress5Input = CreateTextBox(EmailAddressInput_TextChanged, EmailAddressInput_LostFocus);
			EmailAddress6Label = new Label();
			EmailAddress6Input = CreateTextBox(EmailAddressInput_TextChanged, EmailAddressInput_LostFocus);
			EmailAddress7Label = new Label();
			EmailAddress7Input = CreateTextBox(EmailAddressInput_TextChanged, EmailAddressInput_LostFocus);
			EmailAddress8Label = new Label();
			EmailAddress8Input = CreateTextBox(EmailAddressInput_TextChanged, EmailAddressInput_LostFocus);
			EmailAddress9Label = new Label();
			EmailAddress9Input = CreateTextBox(EmailAddressInput_TextChanged, EmailAddressInput_LostFocus);

			PhoneNr1TypeInput = CreateComboBox();
			PhoneNr1Input = CreateTextBox(PhoneNrInput_TextChanged, PhoneNrInput_LostFocus);
			PhoneNr1CommentInput = CreateTextBox(TextBox_TextChanged);
			PhoneNr2TypeInput = CreateComboBox();
			PhoneNr2Input = CreateTextBox(PhoneNrInput_TextChanged, PhoneNrInput_LostFocus);
			PhoneNr2CommentInput = CreateTextBox(TextBox_TextChanged);
			PhoneNr3TypeInput = CreateComboBox();
			PhoneNr3Input = CreateTextBox(PhoneNrInput_TextChanged, PhoneNrInput_LostFocus);
			PhoneNr3CommentInput = CreateTextBox(TextBox_TextChanged);
			PhoneNr4TypeInput = CreateComboBox();
			PhoneNr4Input = CreateTextBox(PhoneNrInput_TextChanged, PhoneNrInput_LostFocus);
			PhoneNr4CommentInput = CreateTextBox(TextBox_TextChanged);
			PhoneNr5TypeInput = CreateComboBox();
			PhoneNr5Input = CreateTextBox(PhoneNrInput_TextChanged, PhoneNrInput_LostFocus);
			PhoneNr5CommentInput = CreateTextBox(TextBox_TextChanged);
			PhoneNr6TypeInput = CreateComboBox();
			PhoneNr6Input = CreateTextBox(PhoneNrInput_TextChanged, PhoneNrInput_LostFocus);
			PhoneNr6CommentInput = CreateTextBox(TextBox_TextChanged);
			PhoneNr7TypeInput = CreateComboBox();
			PhoneNr7Input = CreateTextBox(PhoneNrInput_TextChanged, PhoneNrInput_LostFocus);
			PhoneNr7CommentInput = CreateTextBox(TextBox_TextChanged);
			PhoneNr8TypeInput = CreateComboBox();
			PhoneNr8Input = CreateTextBox(PhoneNrInput_TextChanged, PhoneNrInput_LostFocus);
			PhoneNr8CommentInput = CreateTextBox(TextBox_TextChanged);
			PhoneNr9TypeInput = CreateComboBox();
			PhoneNr9Input = CreateTextBox(PhoneNrInput_TextChanged, PhoneNrInput_LostFocus);
			PhoneNr9CommentInput = CreateTextBox(TextBox_TextChanged);

			IbanInput = CreateTextBox(IbanInput_TextChanged, IbanInput_LostFocus);
			BicInput = CreateTextBox(BicInput_TextChanged, BicInput_LostFocus);
			LfbisNrInput = CreateTextBox(LfbisNrInput_TextChanged, LfbisNrInput_LostFocus);
			UstIdNrInput = CreateTextBox(UstIdNrInput_TextChanged, UstIdNrInput_LostFocus);
			OrganicInput = CreateCheckBox(OrganicInput_Changed);
			AccountingInput = CreateCheckBox(CheckBox_Changed);
			OrganicAuthorityCodeInput = CreateTextBox(OrganicAuthorityCodeInput_TextChanged, OrganicAuthorityCodeInput_LostFocus);
			OrganicOperatorIdInput = CreateTextBox(OrganicOperatorIdInput_TextChanged, OrganicOperatorIdInput_LostFocus);

			BillingNameInput = CreateTextBox(TextBox_TextChanged);
			BillingAddressInput = CreateTextBox(AddressInput_TextChanged);
			BillingPlzInput = CreateTextBox(PlzInput_TextChanged, PlzInput_LostFocus);
			BillingOrtInput = CreateComboBox(OrtInput_SelectionChanged);

			EntryDateInput = CreateTextBox(DateInput_TextChanged, DateInput_LostFocus);
			ExitDateInput = CreateTextBox(DateInput_TextChanged, DateInput_LostFocus);
			AccountingNrInput = CreateTextBox(TextBox_TextChanged);
			BusinessSharesLabel = new Label();
			BusinessShares1Input = CreateTextBox(IntegerInput_TextChanged);
			BusinessShares2Input = CreateTextBox(IntegerInput_TextChanged);
			BusinessShares3Input = CreateTextBox(IntegerInput_TextChanged);
			BusinessSharesButton = CreateButton(BusinessSharesButton_Click);
			ActiveInput = CreateCheckBox(ActiveInput_Changed);
			FullDeliveryInput = CreateCheckBox(CheckBox_Changed);
			OfficerInput = CreateCheckBox(CheckBox_Changed);
			OrganicTracesButton = CreateButton(OrganicTracesButton_Click);
			OrganicEasyCertButton = CreateButton(OrganicEasyCertButton_Click);
			OrganicBiocButton = CreateButton(OrganicBiocButton_Click);
			BranchInput = CreateComboBox();
			DefaultKgInput = CreateComboBox();
			KgDetailsButton = CreateButton(KgDetailsButton_Click);
			CommentInput = CreateTextBox(TextBox_TextChanged);
			ContactPostalInput = CreateCheckBox(CheckBox_Changed);
			ContactEmailInput = CreateCheckBox(ContactEmailInput_Changed);
			LastModified = new TextBlock();
			DeliveryButton = CreateButton(DeliveryButton_Click);
			AreaCommitmentButton = CreateButton(AreaCommitmentButton_Click);
		}
	}

}
