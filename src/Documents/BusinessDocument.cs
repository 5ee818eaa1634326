using Elwig.Models;
using Elwig.Models.Entities;
using iText.Kernel.Geom;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Layout;
using iText.Layout.Properties;
using System;
using System.Linq;

namespace Elwig.Documents;

/// <summary>
/// A letter to a member: the address in the window of the envelope (with the sender above it,
/// when IncludeSender), place and date, and the text from 100 mm below the top of the first page.
/// </summary>
public abstract class BusinessDocument : Document
{
    public Member Member;
    public string? Location;
    public bool IncludeSender = false;
    public DateOnly Date = DateOnly.FromDateTime(DateTime.Today);

    /// <summary>Where the letter goes: the given address, or else (useMemberAddress) the member's, or else the member's billing address if there is one, or else the member's.</summary>
    private readonly IAddress Recipient;

    /// <summary>The printed address as one line.</summary>
    public string? Address => string.Join(", ", AddressLines.Skip(1));

    public BusinessDocument(string title, Member m, IAddress? address = null, bool useMemberAddress = false) : base(title)
    {
        Member = m;
        Recipient = address ?? (useMemberAddress ? m : (IAddress?)m.BillingAddress ?? m);
    }

    protected string[] AddressLines
    {
        get
        {
            var plz = Recipient.PostalDest.AtPlz;
            return new[] {
                Recipient.FullName,
                Recipient == Member && Member.ForTheAttentionOf != null ? $"z. H. {Member.ForTheAttentionOf}" : null,
                Recipient.Address,
                plz != null ? $"{plz.Plz} {plz.Ort.Name}" : null,
            }.Where(l => l != null).ToArray()!;
        }
    }

    /// <summary>The address window (DIN 5008), drawn on the first page, then head, place and date.</summary>
    protected override void RenderBody(iText.Layout.Document doc, PdfDocument pdf)
    {
        // The first page's text starts below the address window; later pages use the full page.
        doc.SetTopMarginMM(100);
        var page = pdf.AddNewPage();
        doc.SetTopMarginMM(25);
        using (var canvas = new Canvas(new PdfCanvas(page), page.GetPageSize()))
            RenderAddress(canvas, page.GetPageSize());
        base.RenderBody(doc, pdf);
        doc.Add(new KernedParagraph($"{(string.IsNullOrWhiteSpace(Location) ? "" : Location + ", am ")}{Date:dd.MM.yyyy}", 10)
            .SetTextAlignment(TextAlignment.RIGHT).SetFixedPositionMM(25, 90, 165, PageSize.A4));
    }

    protected void RenderAddress(Canvas canvas, Rectangle pageSize)
    {
        if (IncludeSender)
        {
            canvas.Add(new KernedParagraph($"{Client.Sender1}, {Client.Sender2}", 7).SetFont(NF)
                .SetFixedPositionMM(25, 45, 85, 5, pageSize));
        }
        var p = new KernedParagraph(12).SetFont(NF);
        p.Add(new iText.Layout.Element.Text(string.Join("\n", AddressLines)));
        canvas.Add(p.SetFixedPositionMM(25, 52, 85, 33, pageSize));
    }
}
