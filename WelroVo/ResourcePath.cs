/*
 * Holds a name and a size limit, and builds a resource path under that name only for pixel data or
 * for raw data longer than the limit.
 */
using WelroVo;
using WelroVo.Enums;

internal class ResourcePath
{
    private string name;
    private int size;

    public ResourcePath(string name, int size)
    {
        Name = name;
        Size = size;
    }

    public string Name
    {
        get { return name; }
        set { name = value; }
    }

    public int Size
    {
        get { return size; }
        set { size = value; }
    }

    public virtual string BuildPath(SequencePath path)
    {
        if (path.TargetAttribute.KeywordCode == Keyword.PixelData)
            return Name + path.Format("/{1}/{2}/{3}", "/{0:X8}/{1}", "/{0:X8}");

        if (path.TargetAttribute.RawData != null && path.TargetAttribute.RawData.Length > Size)
            return Name + path.Format("/{1}/{2}/{3}", "/{0:X8}/{1}", "/{0:X8}");

        // Null signals that no resource path applies.
        return null;
    }
}
