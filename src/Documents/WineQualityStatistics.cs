/*
 * Builds a PDF report of delivered quantities grouped by wine quality level. Each section of Data
 * becomes one bordered table whose four columns follow the groups in QualIds. Each column holds a
 * nested table of grade rows (grade, count, kilograms), topped by its quality name. Below the
 * columns sits a row of per-group totals and then a section-wide total. Averages are always
 * weighted by weight.
 */
using Elwig.Helpers;
using Elwig.Models.Dtos;
using iText.Kernel.Colors;
using iText.Kernel.Pdf;
using iText.Layout.Borders;
using iText.Layout.Element;
using iText.Layout.Properties;
using System.Collections.Generic;
using System.Linq;

namespace Elwig.Documents {
  public class WineQualityStatistics: Document {
    public static string Name => "Qualitätsstatistik";

    /// <summary>
    /// Each inner array is one report column. Both RSW and LDW share the second column, and their
    /// rows and totals are merged there.
    /// </summary>
    public readonly string[][] QualIds = [[ "WEI" ], [ "RSW", "LDW" ], [ "QUW" ], [ "KAB" ]];
    public readonly Dictionary<string, string> QualityLevels = new() {
      ["WEI"] = "Wein",
      ["RSW"] = "Rebsortenwein",
      ["LDW"] = "Landwein",
      ["QUW"] = "Qualitätswein",
      ["KAB"] = "Kabinett",
    };

    public string Filter;
    public WineQualityStatisticsData Data;
    public bool UseOe => Data.UseOe;

    public WineQualityStatistics(string filter, WineQualityStatisticsData data) : base($"{Name} {filter}") {
      Filter = filter;
      Data = data;
    }

    protected override void RenderBody(iText.Layout.Document doc, PdfDocument pdf) {
      base.RenderBody(doc, pdf);

      doc.Add(new KernedParagraph(Name, 24).SetTextAlignment(TextAlignment.CENTER).SetFont(BF).SetMarginBottomMM(2));
      doc.Add(new KernedParagraph(Filter, 14).SetTextAlignment(TextAlignment.CENTER).SetFont(BF).SetMarginBottomMM(10));

      foreach (var sec in Data.Sections)
        doc.Add(NewQualitySectionTable(sec).SetMarginBottomMM(5));
    }

    protected Table NewQualityColumnTable(string[] qualIds, WineQualityStatisticsData.QualitySection sec) {
      // These column widths match NewQualitySumTable, so the totals line up under the rows. The
      // header shows units, and the first one switches between °Oe and °KMW.
      var table = new Table(ColsMM(9.5, 10, 19.5))
        .SetWidth(UnitValue.CreatePercentValue(100)).SetFixedLayout().SetBorderCollapse(BorderCollapsePropertyValue.COLLAPSE)
        .AddCell(NewCell(new KernedParagraph(UseOe ? "[°Oe]" : "[°KMW]", 8).SetTextAlignment(TextAlignment.CENTER).SetFont(IF))
          .SetPaddingsMM(1, 1, 1, 2))
        .AddCell(NewCell(new KernedParagraph("[#]", 8).SetTextAlignment(TextAlignment.CENTER).SetFont(IF))
          .SetPaddingsMM(1, 1, 1, 1))
        .AddCell(NewCell(new KernedParagraph("[kg]", 8).SetTextAlignment(TextAlignment.CENTER).SetFont(IF))
          .SetPaddingsMM(1, 2, 1, 1))
        .SetMarginsMM(1, 0, 1, 0);
      foreach (var q in qualIds) {
        // Ids that are missing from QualityLevels are printed as the raw id. A missing id in
        // sec.Data gives an empty list, so only the heading appears.
        table.AddCell(NewCell(new KernedParagraph(QualityLevels.GetValueOrDefault(q, q), 10).SetFont(BI).SetTextAlignment(TextAlignment.CENTER), 1, 3)
          .SetPaddingsMM(2, 0, 2, 0));
        foreach (var (kmw, deg, num, weight) in sec.Data.GetValueOrDefault(q, [])) {
          // The row prints the first tuple value as-is, in Oe or KMW format. The totals instead
          // average Deg and convert it with Utils.KmwToOe.
          table.AddCell(NewCell(new KernedParagraph(UseOe ? $"{kmw:N0}" : $"{kmw:N1}", 10).SetTextAlignment(TextAlignment.CENTER))
            .SetPaddingsMM(0, 0, 0, 2));
          table.AddCell(NewCell(new KernedParagraph($"{num:N0}", 10).SetTextAlignment(TextAlignment.RIGHT))
            .SetPaddingsMM(0, 0, 0, 0));
          table.AddCell(NewCell(new KernedParagraph($"{weight:N0}", 10).SetTextAlignment(TextAlignment.RIGHT))
            .SetPaddingsMM(0, 2, 0, 0));
        }
      }
      return table;
    }

    protected Table NewQualitySumTable(double kmw, int num, int weight) {
      return new Table(ColsMM(9.5, 10, 19.5))
        .SetWidth(UnitValue.CreatePercentValue(100)).SetFixedLayout()
        .SetBorderCollapse(BorderCollapsePropertyValue.COLLAPSE)
        .AddCell(NewCell(new KernedParagraph(weight == 0 ? "-" : UseOe ? $"{Utils.KmwToOe(kmw):N0}" : $"{kmw:N1}", 10).SetTextAlignment(TextAlignment.CENTER).SetFont(BF))
          .SetPaddingsMM(0, 0, 0, 2))
        .AddCell(NewCell(new KernedParagraph($"{num:N0}", 10).SetTextAlignment(TextAlignment.RIGHT).SetFont(BF))
          .SetPaddingsMM(0, 0, 0, 0))
        .AddCell(NewCell(new KernedParagraph($"{weight:N0}", 10).SetTextAlignment(TextAlignment.RIGHT).SetFont(BF))
          .SetPaddingsMM(0, 2, 0, 0))
        .SetMarginsMM(1, 0, 1, 0);
    }

    protected Table NewQualitySectionTable(WineQualityStatisticsData.QualitySection sec) {
      var table = new Table(4)
        .SetWidth(UnitValue.CreatePercentValue(100)).SetFixedLayout().SetBorderCollapse(BorderCollapsePropertyValue.COLLAPSE)
        .SetBorder(new SolidBorder(0.5f))
        .SetKeepTogether(true);

      // The header and total rows are tinted by section type: R is reddish, W is greenish, and any
      // other type is grey.
      var bgColor = sec.Type == "R" ? new DeviceRgb(255, 192, 192) : sec.Type == "W" ? new DeviceRgb(192, 255, 192) : new DeviceRgb(224, 224, 224);
      table.AddCell(NewCell(new KernedParagraph(sec.Name, 14).SetFont(BF), 1, 4)
        .SetPaddingsMM(1, 2, 1, 2)
        .SetBackgroundColor(bgColor));

      foreach (var quals in QualIds)
        table.AddCell(NewCell()
          .SetPadding(0)
          .Add(NewQualityColumnTable(quals, sec))
          .SetBorder(new SolidBorder(0.5f)));

      foreach (var quals in QualIds) {
        // The lists of every id in the group are collected so that merged groups such as RSW and
        // LDW sum as one.
        var data = quals.Select(q => sec.Data.GetValueOrDefault(q, [])).ToArray();
        var num = data.Sum(q => q.Sum(kv => kv.Num));
        var weight = data.Sum(q => q.Sum(kv => kv.Weight));
        // This is a weight-weighted mean. For example, 1000 kg at 17.0 and 3000 kg at 19.0 give
        // (17000 + 57000) / 4000 = 18.5.
        var kmw = data.Sum(q => q.Sum(kv => kv.Deg * kv.Weight)) / weight;
        table.AddCell(NewCell()
          .SetPaddingsMM(0.5f, 0, 0.5f, 0)
          .Add(NewQualitySumTable(kmw, num, weight))
          .SetBorder(new SolidBorder(0.5f)));
      }

      {
        // The section total runs over all ids in sec.Data, including any ids that are not listed
        // in QualIds.
        var num = sec.Data.Values.Sum(q => q.Sum(kv => kv.Num));
        var weight = sec.Data.Values.Sum(q => q.Sum(kv => kv.Weight));
        var kmw = sec.Data.Values.Sum(q => q.Sum(kv => kv.Deg * kv.Weight)) / weight;
        // An empty cell spans the first three columns, which places the section total under the
        // fourth column.
        table.AddCell(NewCell(null, 1, 3).SetBackgroundColor(bgColor));
        table.AddCell(NewCell()
          .SetBackgroundColor(bgColor)
          .Add(NewQualitySumTable(kmw, num, weight))
          .SetPadding(0));
      }

      return table;
    }
  }
}
