/*
 * Formats floats and doubles as invariant-culture text, falling back to the plain invariant form
 * when the format string is empty or rejected. ValidationCollector either gathers validation
 * exceptions into error and warning lists or throws each one at once when ThrowOnError is set.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security;
using System.Security.Cryptography;
using WelroVo;
using WelroVo.Enums;

namespace WelroVo
{
	internal static partial class DicomUtilities
	{
		private sealed partial class PointYExtractor
		{
			internal float GetY(PointF point)
			{
				return point.Y;
			}
		}
	}

	internal static class InvariantFormatExtensions
	{
		/// <summary>
		/// A null or empty format, or one whose formatting throws, yields the plain invariant form,
		/// so callers get text instead of an exception.
		/// </summary>
		public static string ToInvariantString(this float value, string format)
		{
			try
			{
				if (string.IsNullOrEmpty(format))
				{
					return value.ToString(NumberFormatInfo.InvariantInfo);
				}
				return value.ToString(format, NumberFormatInfo.InvariantInfo);
			}
			catch
			{
				return value.ToString(NumberFormatInfo.InvariantInfo);
			}
		}

		public static string ToInvariantString(this double value, string format)
		{
			try
			{
				if (string.IsNullOrEmpty(format))
				{
					return value.ToString(NumberFormatInfo.InvariantInfo);
				}
				return value.ToString(format, NumberFormatInfo.InvariantInfo);
			}
			catch
			{
				return value.ToString(NumberFormatInfo.InvariantInfo);
			}
		}
	}

	internal class ValidationCollector
	{
		internal bool ThrowOnError;

		internal ValidationTypes TypeFilter;

		internal ValidationOptions Options;

		internal List<DicomValidationException> Errors = new List<DicomValidationException>();

		internal List<DicomValidationException> Warnings = new List<DicomValidationException>();

		/// <summary>
		/// TypeFilter keeps its default here, and the other constructor leaves Options at its
		/// default.
		/// </summary>
		internal ValidationCollector(bool throwOnError, ValidationOptions options)
		{
			ThrowOnError = throwOnError;
			Options = options;
		}

		internal ValidationCollector(bool throwOnError, ValidationTypes typeFilter)
		{
			ThrowOnError = throwOnError;
			TypeFilter = typeFilter;
		}

		/// <summary>
		/// When ThrowOnError is set, the first error is thrown and is not recorded.
		/// </summary>
		internal void AddError(DicomValidationException exception)
		{
			if (ThrowOnError)
			{
				throw exception;
			}
			Errors.Add(exception);
		}

		/// <summary>
		/// Warnings are thrown like errors when ThrowOnError is set, so a warning also stops the
		/// caller.
		/// </summary>
		internal void AddWarning(DicomValidationException exception)
		{
			if (ThrowOnError)
			{
				throw exception;
			}
			Warnings.Add(exception);
		}
	}
}
