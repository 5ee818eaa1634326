using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace Elwig.Tests;

/// <summary>
/// Extensions.CompareBuffers calls memcmp from msvcrt.dll (Windows); in tests on Linux the same
/// function comes from the C library.
/// </summary>
internal static class MsvcrtOnLinux {
    [ModuleInitializer]
    internal static void Init() {
        if (OperatingSystem.IsWindows()) return;
        NativeLibrary.SetDllImportResolver(typeof(Elwig.Helpers.Extensions).Assembly, (name, asm, path) =>
            name == "msvcrt.dll" ? NativeLibrary.Load("libc.so.6") : IntPtr.Zero);
    }
}
