/*
 * Collects DICOM validation errors: depending on the mode set at construction, Report either
 * throws each error immediately or appends it to Errors for later inspection.
 */
using System.Collections.Generic;
using WelroVo;
using WelroVo.Enums;

internal class ValidationErrorCollector
{
	internal List<DicomValidationException> Errors = new List<DicomValidationException>();

	internal bool ThrowOnError;

	internal ValidationTypes ValidationKind;

	internal ValidationErrorCollector(bool throwOnError, ValidationTypes validationKind)
	{
		this.ThrowOnError = throwOnError;
		this.ValidationKind = validationKind;
	}

	internal void Report(DicomValidationException error)
	{
		if (this.ThrowOnError)
		{
			throw error;
		}
		this.Errors.Add(error);
	}
}
