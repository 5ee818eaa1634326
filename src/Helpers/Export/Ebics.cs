/*
 * Writes SEPA credit-transfer XML by filling string templates directly into a file. The
 * constructor creates or overwrites the file. ExportAsync then writes a group header and one
 * payment block with the transaction count and control sum, one transfer element per transaction,
 * and the closing tags, and flushes. Dispose closes the file, so it follows ExportAsync.
 */
using Elwig.Models.Dtos;
using Elwig.Models.Entities;
using System.Security;
using System.Text;

namespace Elwig.Helpers.Export;

/// <summary>
/// SEPA credit transfer (ISO 20022 pain.001.001.0{version}) of the credits of a payment variant,
/// for upload through EBICS. The debtor is the client (the cooperative); with AddressMode.Full the
/// postal address of every creditor (member) is written too.
/// </summary>
public partial class Ebics : IBankingExporter {

    /// <summary>
    /// None omits the creditor's postal address; Full adds it.
    /// </summary>
    public enum AddressMode { None = 0, Full = 1 }

    public static string FileExtension => "xml";

    private readonly StreamWriter _writer;
    private readonly PaymentVar _variant;
    private readonly int _version;
    private readonly AddressMode _mode;
    private readonly (string Name, string Iban, string? Bic) _debtor;

    public Ebics(PaymentVar v, string filename, int version, AddressMode mode, (string Name, string Iban, string? Bic) debtor) {
        // Overwrites an existing file; the encoding writes UTF-8 without a byte-order mark.
        _writer = new StreamWriter(filename, false, new UTF8Encoding(false));
        _variant = v;
        _version = version;
        _mode = mode;
        _debtor = debtor;
    }

    public void Dispose() {
        GC.SuppressFinalize(this);
        _writer.Dispose();
    }

    public async Task ExportAsync(IEnumerable<Transaction> data, IProgress<double>? progress = null) {
        progress?.Report(0);
        var txs = data.ToList();
        // Schema versions 4 and above name the bank identifier element BICFI; older ones name it
        // BIC.
        var bic = _version >= 4 ? "BICFI" : "BIC";
        // The same id serves as message id and payment information id.
        var msgId = $"ELWIG-{_variant.Year}-{_variant.AvNr}-{DateTime.Now:yyyyMMddHHmmss}";
        // Summed in whole cents, each amount truncated, then formatted; amounts 10.50 and 3.25
        // give 1050 + 325 = 1375 cents.
        var sum = Transaction.FormatAmountCent(txs.Sum(t => (long)(t.Amount * 100)));
        // Without a transfer date on the variant, execution is requested for today.
        var date = _variant.TransferDate ?? DateOnly.FromDateTime(DateTime.Today);
        await _writer.WriteAsync($"""
            <?xml version="1.0" encoding="UTF-8"?>
            <Document xmlns="urn:iso:std:iso:20022:tech:xsd:pain.001.001.{_version:00}" xmlns:xsi="http://www.w3.org/2001/XMLSchema-instance">
            <CstmrCdtTrfInitn>
            <GrpHdr><MsgId>{msgId}</MsgId><CreDtTm>{DateTime.Now:yyyy-MM-ddTHH:mm:ss}</CreDtTm><NbOfTxs>{txs.Count}</NbOfTxs><CtrlSum>{sum}</CtrlSum><InitgPty><Nm>{Esc(_debtor.Name)}</Nm></InitgPty></GrpHdr>
            <PmtInf>
            <PmtInfId>{msgId}</PmtInfId><PmtMtd>TRF</PmtMtd><BtchBookg>true</BtchBookg><NbOfTxs>{txs.Count}</NbOfTxs><CtrlSum>{sum}</CtrlSum>
            <PmtTpInf><SvcLvl><Cd>SEPA</Cd></SvcLvl></PmtTpInf><ReqdExctnDt>{date:yyyy-MM-dd}</ReqdExctnDt>
            <Dbtr><Nm>{Esc(_debtor.Name)}</Nm></Dbtr>
            <DbtrAcct><Id><IBAN>{_debtor.Iban.Replace(" ", "")}</IBAN></Id></DbtrAcct>
            <DbtrAgt><FinInstnId>{(_debtor.Bic != null ? $"<{bic}>{_debtor.Bic}</{bic}>" : "<Othr><Id>NOTPROVIDED</Id></Othr>")}</FinInstnId></DbtrAgt>
            <ChrgBr>SLEV</ChrgBr>

            """);
        int i = 0;
        foreach (var t in txs) {
            var m = t.Member;
            // The postal code and town stay empty when the member's postal destination has no
            // AtPlz; the country is always AT.
            var addr = _mode == AddressMode.Full
                ? $"<PstlAdr><StrtNm>{Esc(m.Address)}</StrtNm><PstCd>{m.PostalDest.AtPlz?.Plz}</PstCd><TwnNm>{Esc(m.PostalDest.AtPlz?.Ort.Name ?? "")}</TwnNm><Ctry>AT</Ctry></PstlAdr>"
                : "";
            await _writer.WriteAsync($"""
                <CdtTrfTxInf>
                <PmtId><EndToEndId>{_variant.Year}-{_variant.AvNr}-{t.Nr}</EndToEndId></PmtId>
                <Amt><InstdAmt Ccy="{t.Currency}">{Transaction.FormatAmount(t.Amount)}</InstdAmt></Amt>
                {(m.Bic != null ? $"<CdtrAgt><FinInstnId><{bic}>{m.Bic}</{bic}></FinInstnId></CdtrAgt>" : "")}
                <Cdtr><Nm>{Esc(m.AdministrativeName)}</Nm>{addr}</Cdtr>
                <CdtrAcct><Id><IBAN>{m.Iban!.Replace(" ", "")}</IBAN></Id></CdtrAcct>
                <RmtInf><Ustrd>{Esc($"{_variant.Name} {_variant.Year} Nr. {t.Nr} Mitglied {m.MgNr}")}</Ustrd></RmtInf>
                </CdtTrfTxInf>

                """);
            // With 4 transactions this reports 25, 50, 75 and 100; an empty list skips the loop
            // and reports only 0 and 100.
            progress?.Report(100.0 * ++i / txs.Count);
        }
        await _writer.WriteAsync("</PmtInf>\n</CstmrCdtTrfInitn>\n</Document>\n");
        await _writer.FlushAsync();
        progress?.Report(100);
    }

    /// <summary>
    /// Replaces XML special characters such as &amp;, &lt; and quotes in names and remittance text
    /// with entities.
    /// </summary>
    private static string Esc(string s) => SecurityElement.Escape(s);
}
