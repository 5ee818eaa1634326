/*
 * A CSV exporter writes an optional header line, then one line per item, each formatted by a
 * subclass through FormatRow. It reports progress from 0 to 100 as it goes. The file is opened and
 * overwritten in the constructor and released only on Dispose.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace Elwig.Helpers.Export;

public abstract class Csv<T> : IExporter<T>
{
	public static string FileExtension => "csv";

	private readonly StreamWriter _writer;
	protected readonly char Separator;
	protected string? Header;

	public Csv(string filename, char separator = ';') : this(filename, separator, Utils.UTF8) { }

	public Csv(string filename, char separator, Encoding encoding)
	{
		_writer = new StreamWriter(filename, false, encoding);
		Separator = separator;
	}

	public void Dispose()
	{
		GC.SuppressFinalize(this);
		_writer.Dispose();
	}

	public ValueTask DisposeAsync()
	{
		GC.SuppressFinalize(this);
		return _writer.DisposeAsync();
	}

	public async Task ExportAsync(IEnumerable<T> data, IProgress<double>? progress = null)
	{
		progress?.Report(0);
		// The header and the final flush count as steps too. With 3 rows there are 5 steps, and
		// each reported line adds 20%.
		int count = data.Count() + 2, i = 0;
		if (Header != null)
			await _writer.WriteLineAsync(Header);
		progress?.Report(100.0 * ++i / count);
		foreach (var row in data) {
			await _writer.WriteLineAsync(FormatRow(row));
			progress?.Report(100.0 * ++i / count);
		}
		await _writer.FlushAsync();
		progress?.Report(100);
	}

	public void Export(IEnumerable<T> data, IProgress<double>? progress = null)
	{
		// Blocks the calling thread until the async export finishes.
		ExportAsync(data, progress).GetAwaiter().GetResult();
	}

	public abstract string FormatRow(T row);

	/// <summary>
	/// Joins the cells with the separator, and a null cell becomes an empty field.
	/// </summary>
	public string FormatRow(IEnumerable row) => string.Join(Separator, row.Cast<object?>());
}
