namespace Elwig.Helpers;

public sealed class TempFile : IDisposable
{
    /// <summary>
    /// Path to the temporary file.
    /// </summary>
    public string? FilePath { get; private set; }

    /// <summary>
    /// Name of the temporary file.
    /// </summary>
    public string FileName => Path.GetFileName(FilePath)!;

    /// <summary>
    /// Reference count: starts at 1 in the constructor and the file is deleted when it returns to
    /// 0.
    /// </summary>
    private int Usages = 0;

    /// <summary>
    /// Creates a temporary file without extension.
    /// </summary>
    public TempFile() : this((string?)null) { }

    /// <summary>
    /// Creates a temporary file with `ext` extension.
    /// </summary>
    public TempFile(string? ext) : this(App.TempPath, ext) { }

    /// <summary>
    /// Creates a temporary file with `ext` extension.
    /// </summary>
    public TempFile(string dir, string? ext)
    {
        // The dot is removed from the random name so that only the given extension ends up on the
        // file.
        FilePath = Path.Combine(dir, Path.GetRandomFileName().Replace(".", "") + (ext != null ? "." + ext : ""));
        Usages++;

        Create();
    }

    /// <summary>
    /// Deletes the temporary file.
    /// </summary>
    ~TempFile()
    {
        Delete();
    }

    /// <summary>
    /// Deletes the temporary file.
    /// </summary>
    public void Dispose()
    {
        // Extra Dispose calls drive the count below zero and never delete again; the finalizer
        // still deletes if the count was never balanced.
        if (--Usages == 0) {
            Delete();
            GC.SuppressFinalize(this);
        }
    }

    /// <summary>
    /// Creates a new reference to this temporary file.
    /// Call `Dispose` a second time after to decrement the reference counter.
    /// </summary>
    /// <returns>The same `TempFile` object (`this`).</returns>
    public TempFile NewReference() => (++Usages, this).Item2;

    /// <summary>
    /// Creates a single 0-byte file.
    /// </summary>
    private void Create()
    {
        using var _ = File.Create(FilePath!);
    }

    /// <summary>
    /// Delete the file.
    /// </summary>
    private void Delete()
    {
        // Guards against a second delete once either Dispose or the finalizer has run.
        if (FilePath == null) return;
        File.Delete(FilePath);
        FilePath = null;
    }
}
