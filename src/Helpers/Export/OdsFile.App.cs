namespace Elwig.Helpers.Export;

// Kept apart from OdsFile.cs: the one member that names App.
public partial class OdsFile {
    static partial void ReadVersion(ref string? version) => version = App.Version.ToString();
}
