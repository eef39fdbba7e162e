/*
 * Wraps a DICOM UID string, trimmed of padding characters when created, and compares instances by
 * that string. Instances come only from FromText or FromUid, and ToString adds a readable name
 * when the global UID name table knows the value.
 */
using WelroVo;
using WelroVo.DicomUIDs;

internal class DicomUid
{
    private readonly string value;

    /// <summary>
    /// Trim strips padding characters from both ends, and a null text leaves the value null.
    /// </summary>
    private DicomUid(string text)
    {
        this.value = text?.Trim(DicomAttribute.PaddingTrimChars);
    }

    public uint Length()
    {
        return (uint)this.value.Length;
    }

    public static string ToText(DicomUid uid)
    {
        return uid.value;
    }

    /// <summary>
    /// Handing the UID to the string constructor relies on UID converting implicitly to string.
    /// </summary>
    public static DicomUid FromUid(UID uid)
    {
        return new DicomUid(uid);
    }

    public static DicomUid FromText(string text)
    {
        return new DicomUid(text);
    }

    public static bool Equal(DicomUid left, DicomUid right)
    {
        return left.value == right.value;
    }

    public static bool NotEqual(DicomUid left, DicomUid right)
    {
        return left.value != right.value;
    }

    public static bool EqualText(DicomUid left, string right)
    {
        return left.value == right;
    }

    public static bool NotEqualText(DicomUid left, string right)
    {
        return left.value != right;
    }

    public override bool Equals(object a)
    {
        return (a as DicomUid).value == this.value;
    }

    public override int GetHashCode()
    {
        return this.value.GetHashCode();
    }

    public static bool IsNull(DicomUid uid)
    {
        return uid == null;
    }

    public override string ToString()
    {
        // Known values print as the value followed by its name in parentheses, and others print
        // bare.
        if (DicomGlobal.uidNames.ContainsKey(this.value))
        {
            return this.value + " (" + DicomGlobal.uidNames[this.value] + ")";
        }

        return this.value;
    }
}
