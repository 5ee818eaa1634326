/*
 * Contract for disposable exporters that write item sequences to a file with a static extension,
 * either asynchronously or blocking.
 */
using Elwig.Models.Dtos;

namespace Elwig.Helpers.Export;

public interface IExporter<T> : IDisposable {
    public static abstract string FileExtension { get; }

    public Task ExportAsync(IEnumerable<T> data, IProgress<double>? progress = null);

    public void Export(IEnumerable<T> data, IProgress<double>? progress = null) => ExportAsync(data, progress).GetAwaiter().GetResult();
}
