/*
 * Builds a letterhead for one member by adding one new page and drawing only the member's address
 * on it.
 */
using Elwig.Models.Entities;
using iText.Kernel.Pdf;
using iText.Kernel.Pdf.Canvas;
using iText.Layout;

namespace Elwig.Documents;

public class Letterhead : BusinessDocument
{
	public Letterhead(Member m) : base("Briefkopf " + m.FullName, m, null, true)
	{
	}

	protected override void RenderBody(iText.Layout.Document doc, PdfDocument pdf)
	{
		PdfPage page = pdf.AddNewPage();
		var pageSize = page.GetPageSize();

		using var canvas = new Canvas(new PdfCanvas(page.NewContentStreamBefore(), page.GetResources(), pdf), pageSize);
		RenderAddress(canvas, pageSize);
	}
}
