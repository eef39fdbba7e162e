/*
 * Records validation errors and warnings, or throws each one at once when ThrowOnError is true, in
 * which case the Errors and Warnings lists stay empty. Callers build it with options and
 * optionally validation types, then report each problem through AddError or AddWarning.
 */
#region Using directives

#endregion

using System.Collections.Generic;
using WelroVo;
using WelroVo.Enums;

internal class ValidationContext
{
    internal bool ThrowOnError;
	internal ValidationTypes Types;
	internal WelroVo.ValidationOptions Options;

	internal List<DicomValidationException> Errors = new List<DicomValidationException>();
	internal List<DicomValidationException> Warnings = new List<DicomValidationException>();

    /// <summary>
    /// Types keeps its default value with this constructor.
    /// </summary>
    internal ValidationContext(bool ThrowOnError, WelroVo.ValidationOptions options)
    {
        this.ThrowOnError = ThrowOnError;
        this.Options = options;
    }
	internal ValidationContext(bool ThrowOnError, ValidationTypes validationType, WelroVo.ValidationOptions options)
	{
        this.ThrowOnError = ThrowOnError;
		this.Types = validationType;
		this.Options = options;
	}
	internal void AddError(DicomValidationException dicomValidationException)
	{
		if ( ThrowOnError)
		{
			throw dicomValidationException;
		}
		else
		{
			Errors.Add(dicomValidationException);
		}
	}
	internal void AddWarning(DicomValidationException dicomValidationException)
	{
		// In throw mode a warning throws just like an error.
		if ( ThrowOnError )
		{
			throw dicomValidationException;
		}
		else
		{
			Warnings.Add(dicomValidationException);
		}

	}

}
