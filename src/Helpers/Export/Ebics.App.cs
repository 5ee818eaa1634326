namespace Elwig.Helpers.Export;

// Kept apart from Ebics.cs: the one member that names App (the client is the debtor).
public partial class Ebics {
    public Ebics(Models.Entities.PaymentVar v, string filename, int version, AddressMode mode) :
        this(v, filename, version, mode, (App.Client.NameFull, App.Client.Iban ?? "", App.Client.Bic)) { }
}
