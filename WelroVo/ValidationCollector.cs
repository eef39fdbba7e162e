/*
 * Collects validation errors: in strict mode Report throws the first error at once, otherwise
 * every reported error is kept in Errors.
 */
using System.Collections.Generic;
using WelroVo;
using WelroVo.Enums;

internal class ValidationCollector
{
	internal bool Strict;

	internal ValidationTypes ValidationType;

	internal List<DicomValidationException> Errors = new List<DicomValidationException>();

	internal ValidationCollector(bool strict, ValidationTypes validationType)
	{
		this.Strict = strict;
		this.ValidationType = validationType;
	}

	internal void Report(DicomValidationException error)
	{
		if (this.Strict)
		{
			throw error;
		}

		this.Errors.Add(error);
	}
}
