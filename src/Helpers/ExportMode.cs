/*
 * Ways a result can be output, from on-screen display to upload.
 */
namespace Elwig.Helpers;

public enum ExportMode {
    Show, SaveList, SavePdf, Print, Email, Vcf, Export, Upload,
}
