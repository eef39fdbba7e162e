/// <summary>
/// Holds a UID string trimmed of DicomAttribute.TrimChars, built from a string or a DicomUIDs.UID.
/// Static helpers, Equals and GetHashCode all compare by that trimmed value, and ToString adds a
/// description from the global lookup table.
/// </summary>
internal class UidString
{
	/// <summary>
	/// Already trimmed, or null when constructed from null.
	/// </summary>
	private readonly string value;

	[System.Runtime.CompilerServices.SpecialName]
	public uint Length()
	{
		return (uint)value.Length;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public static string ToStringValue(UidString uid)
	{
		return uid.value;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public static UidString FromUid(WelroVo.DicomUIDs.UID uid)
	{
		return new UidString((string)uid);
	}

	[System.Runtime.CompilerServices.SpecialName]
	public static UidString FromString(string text)
	{
		return new UidString(text);
	}

	/// <summary>
	/// Compares ordinally, and both arguments must be non-null because each is dereferenced.
	/// </summary>
	[System.Runtime.CompilerServices.SpecialName]
	public static bool IsSameAs(UidString left, UidString right)
	{
		return left.value == right.value;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public static bool IsDifferentFrom(UidString left, UidString right)
	{
		return left.value != right.value;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public static bool MatchesString(UidString left, string right)
	{
		return left.value == right;
	}

	[System.Runtime.CompilerServices.SpecialName]
	public static bool DiffersFromString(UidString left, string right)
	{
		return left.value != right;
	}

	private UidString(string text)
	{
		// Trimming once here lets every comparison treat values that differ only in leading or
		// trailing TrimChars as equal.
		value = ((text != null) ? text.Trim(WelroVo.DicomAttribute.TrimChars) : null);
	}

	public override bool Equals(object obj)
	{
		return obj is UidString other && other.value == value;
	}

	public override int GetHashCode()
	{
		// A null value hashes to 0, which stays consistent with Equals treating two null-valued
		// instances as equal.
		return value != null ? value.GetHashCode() : 0;
	}

	public static bool IsNull(UidString uid)
	{
		// This is true only for a null reference, because object.Equals returns false when just
		// one side is null.
		return object.Equals(uid, null);
	}

	public override string ToString()
	{
		// A UID found in the table is shown with its entry in parentheses, and any other UID is
		// shown bare.
		if (WelroVo.DicomGlobal.LookupTable.ContainsKey(value))
		{
			return value + " (" + WelroVo.DicomGlobal.LookupTable[value] + ")";
		}
		return value;
	}
}
