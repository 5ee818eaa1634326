using System.Runtime.CompilerServices;

namespace Elwig.Helpers;

/// <summary>
/// The reads of App in AppDbContext, kept apart so that the rest of the context runs without App
/// (tests set AppDbContext.DatabaseFileOverride instead).
/// </summary>
public partial class AppDbContext
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    static partial void ReadConfigDatabaseFile(ref string? path) => path = App.Config.DatabaseFile;

    [MethodImpl(MethodImplOptions.NoInlining)]
    static partial void ReadOwnZwstId(ref string? zwstid) => zwstid = App.ZwstId;
}
