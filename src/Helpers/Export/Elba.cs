/*
 * A banking exporter uses the CSV writer with the default separator and declares its own "elba"
 * file extension. The `new` keyword hides the base class's static FileExtension.
 */
using Elwig.Models.Dtos;
using System;

namespace Elwig.Helpers.Export;

public class Elba : Csv<Transaction>, IBankingExporter
{
	public new static string FileExtension => "elba";

	public Elba(string filename) : base(filename) { }

	public override string FormatRow(Transaction row)
	{
		throw new NotImplementedException();
	}
}
