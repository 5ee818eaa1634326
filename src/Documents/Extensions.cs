/*
 * Converts millimetre sizes and positions into iText points by multiplying each argument by
 * MM_TO_PT and passing it to the matching setter. Block-element helpers return the element so
 * calls can be chained. The Document margin helpers return nothing. AddCells appends cells to a
 * table in order.
 */
using iText.Kernel.Geom;
using iText.Layout;
using iText.Layout.Element;
using iText.Layout.Properties;

namespace Elwig.Documents;

public static class Extensions
{
	/// <summary>
	/// Points per millimetre: 72 pt per inch divided by 25.4 mm per inch, so 10 mm is about 28.35
	/// pt.
	/// </summary>
	private const float MM_TO_PT = 2.8346457f;

	/// <summary>
	/// Top is a distance down from the page top, but iText measures y up from the bottom. The y
	/// passed is the page top minus the offset: 842 pt − 20 mm × 2.835 ≈ 785.3 pt. With no height
	/// set, the element's bottom edge is placed there.
	/// </summary>
	public static T SetFixedPositionMM<T>(this BlockElement<T> element, float left, float top, float width,
		Rectangle pageSize) where T : IElement
	{
		element.SetVerticalAlignment(VerticalAlignment.BOTTOM);
		return element.SetFixedPosition(left * MM_TO_PT, pageSize.GetTop() - top * MM_TO_PT,
			width * MM_TO_PT);
	}

	/// <summary>
	/// Subtracts top plus height so the element's top edge sits top mm below the page top. For
	/// example, top 10 and height 5 put its bottom 15 mm (≈ 42.5 pt) down.
	/// </summary>
	public static T SetFixedPositionMM<T>(this BlockElement<T> element, float left, float top, float width,
		float height, Rectangle pageSize) where T : IElement
	{
		element.SetHeight(height * MM_TO_PT);
		return element.SetFixedPosition(left * MM_TO_PT,
			pageSize.GetTop() - (top + height) * MM_TO_PT, width * MM_TO_PT);
	}

	/// <summary>
	/// Here bottom is measured up from the page bottom, so no page size is needed.
	/// </summary>
	public static T SetFixedPositionMM<T>(this ElementPropertyContainer<T> element, float left, float bottom,
		float width) where T : IPropertyContainer
	{
		return element.SetFixedPosition(left * MM_TO_PT, bottom * MM_TO_PT, width * MM_TO_PT);
	}

	public static T SetHeightMM<T>(this BlockElement<T> element, float height) where T : IElement
	{
		return element.SetHeight(height * MM_TO_PT);
	}

	public static T SetPaddingTopMM<T>(this BlockElement<T> element, float top) where T : IElement
	{
		return element.SetPaddingTop(top * MM_TO_PT);
	}

	public static T SetPaddingRightMM<T>(this BlockElement<T> element, float right) where T : IElement
	{
		return element.SetPaddingRight(right * MM_TO_PT);
	}

	public static T SetPaddingBottomMM<T>(this BlockElement<T> element, float bottom) where T : IElement
	{
		return element.SetPaddingBottom(bottom * MM_TO_PT);
	}


	public static T SetPaddingLeftMM<T>(this BlockElement<T> element, float left) where T : IElement
	{
		return element.SetPaddingLeft(left * MM_TO_PT);
	}

	public static T SetPaddingsMM<T>(this BlockElement<T> element, float top, float right, float bottom,
		float left) where T : IElement
	{
		return element.SetPaddings(top * MM_TO_PT, right * MM_TO_PT,
			bottom * MM_TO_PT, left * MM_TO_PT);
	}

	public static T SetMarginTopMM<T>(this BlockElement<T> element, float top) where T : IElement
	{
		return element.SetMarginTop(top * MM_TO_PT);
	}

	public static T SetMarginRightMM<T>(this BlockElement<T> element, float right) where T : IElement
	{
		return element.SetMarginRight(right * MM_TO_PT);
	}

	public static T SetMarginBottomMM<T>(this BlockElement<T> element, float bottom) where T : IElement
	{
		return element.SetMarginBottom(bottom * MM_TO_PT);
	}


	public static T SetMarginLeftMM<T>(this BlockElement<T> element, float left) where T : IElement
	{
		return element.SetMarginLeft(left * MM_TO_PT);
	}

	public static T SetMarginsMM<T>(this BlockElement<T> element, float top, float right, float bottom,
		float left) where T : IElement
	{
		return element.SetMargins(top * MM_TO_PT, right * MM_TO_PT,
			bottom * MM_TO_PT, left * MM_TO_PT);
	}

	/// <summary>
	/// These change the document in place and cannot be chained.
	/// </summary>
	public static void SetTopMarginMM(this iText.Layout.Document element, float top)
	{
		element.SetTopMargin(top * MM_TO_PT);
	}

	public static void SetRightMarginMM(this iText.Layout.Document element, float right)
	{
		element.SetRightMargin(right * MM_TO_PT);
	}

	public static void SetBottomMarginMM(this iText.Layout.Document element, float bottom)
	{
		element.SetBottomMargin(bottom * MM_TO_PT);
	}


	public static void SetLeftMarginMM(this iText.Layout.Document element, float left)
	{
		element.SetLeftMargin(left * MM_TO_PT);
	}

	public static void SetMarginsMM(this iText.Layout.Document element, float top, float right, float bottom, float left)
	{
		element.SetMargins(top * MM_TO_PT, right * MM_TO_PT, bottom * MM_TO_PT,
			left * MM_TO_PT);
	}

	/// <summary>
	/// Cells are added in argument order, and an empty call leaves the table unchanged.
	/// </summary>
	public static Table AddCells(this Table table, params Cell[] cells)
	{
		foreach (Cell cell in cells)
		{
			table.AddCell(cell);
		}

		return table;
	}
}
