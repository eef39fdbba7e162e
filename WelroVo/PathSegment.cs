/*
 * Pairs a name with an index and builds a path string, prefixed by that name, from a SequencePath.
 */
using System;
using WelroVo.Enums;

internal class PathSegment
{
    private string name;

    private int index;
    public PathSegment(string name, int index)
    {
        Name = name;
        Index = index;
    }

    public string Name
    {
        get { return name; }
        set { name = value; }
    }

    public int Index
    {
        get { return index; }
        set { index = value; }
    }

    /// <summary>
    /// Pixel data always yields a path; other attributes yield one only when their RawData is
    /// longer than Index, otherwise null.
    /// </summary>
    public virtual string BuildPath(WelroVo.SequencePath path)
    {
        if (path.TargetAttribute.KeywordCode == Keyword.PixelData)
        {
            return Name + path.Format("/{1}/{2}/{3}", "/{0:X8}/{1}", "/{0:X8}");
        }
        if (path.TargetAttribute.RawData != null && path.TargetAttribute.RawData.Length > Index)
        {
            return Name + path.Format("/{1}/{2}/{3}", "/{0:X8}/{1}", "/{0:X8}");
        }
        return null;
    }
}
