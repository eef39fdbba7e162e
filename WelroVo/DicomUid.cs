using WelroVo;

/// <summary>
/// Represents a Dicom UID.
/// </summary>
/// <exclude/>
internal class DicomUid
{
    /// <summary>
    /// Comparisons on this value are ordinal string equality; no trimming or normalising is done.
    /// </summary>
    private string value;

    private DicomUid(string text)
    {
        value = text;
    }

    public static string ToText(DicomUid uid)
    {
        return uid.value;
    }

    public static DicomUid FromText(string text)
    {
        return new DicomUid(text);
    }

    public uint Length()
    {
        return (uint)value.Length;
    }

    /// <summary>
    /// The static comparison helpers read left.value directly, so a null left argument throws
    /// NullReferenceException.
    /// </summary>
    public static bool IsEqual(DicomUid left, DicomUid right)
    {
        return left.value == right.value;
    }

    public static bool IsNotEqual(DicomUid left, DicomUid right)
    {
        return left.value != right.value;
    }

    public static bool IsEqualToText(DicomUid left, string right)
    {
        return left.value == right;
    }

    public static bool IsNotEqualToText(DicomUid left, string right)
    {
        return left.value != right;
    }

    public override bool Equals(object obj)
    {
        DicomUid other = obj as DicomUid;
        return other != null && other.value == this.value;
    }

    public override int GetHashCode()
    {
        return value.GetHashCode();
    }

    public static bool IsNull(DicomUid uid)
    {
        // Calls the static object.Equals, so this is true when uid is null.
        return Equals(uid, null);
    }

    public override string ToString()
    {
        // When the UID has an entry in DicomGlobal.LookupTable, that entry is added in brackets after the
        // UID. Otherwise only the raw UID is returned.
        if (DicomGlobal.LookupTable.ContainsKey(value))
        {
            return value + " (" + DicomGlobal.LookupTable[value] + ")";
        }

        return value;
    }
}
