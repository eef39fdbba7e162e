using System.Collections.Generic;

using WelroVo;

/// <summary>
/// Data dictionary of DICOM elements, giving the VR, multiplicity and name of each known tag.
/// </summary>
internal partial class TagDictionary
{
    static List<ExtendedTagEntry> extendedEntries;
    static TagRegistry registry;

    static TagRegistry Registry
    {
        get
        {
            return registry;
        }
    }

    /// <summary> Creates a data set holding an empty element for every entry in the dictionary. </summary>
    static public
        DicomDataSet
        CreateDataSet()
    {
        DicomDataSet dataSet = new DicomDataSet();
        foreach (TagEntry entry in Registry)
        {
            // Each element is added with a null value, giving one empty element per dictionary
            // entry.
            dataSet.Add((int)entry.Group, (int)entry.Element, null);
        }
        return dataSet;
    }

    /// <summary> Removes the specified element from the dictionary, if present. </summary>
    static public
        void
        RemoveEntry(ushort group, ushort element)
    {
        // Remove runs only when the tag is already known, so removing an absent tag does nothing.
        if (Registry.ResolveEntry(group, element, null) != null)
        {
            Registry.Remove(DicomUtilities.MakeTag(group, element));
        }
    }

    /// <summary> Adds an element definition to the dictionary. </summary>
    static public
        void
        AddEntry(ushort group, ushort element, string vr, string multiplicity, string name)
    {
        TagEntry entry;
        entry = new TagEntry(group, element, vr, multiplicity, name);
        Registry.Add(entry);
    }

    /// <summary> Registers additional element information. </summary>
    static public
        void
        AddExtendedEntry(ushort group, ushort element, string vr, string multiplicity, string name, string privateCreator)
    {
        ExtendedTagEntry entry;
        entry = new ExtendedTagEntry(group, element, vr, multiplicity, name, privateCreator);
        extendedEntries.Add(entry);
    }

    /// <summary>
    /// Maps a repeating group (50xx or 60xx) to its base group number
    /// </summary>
    internal static
        ushort
        MaskGroup(ushort group)
    {
        byte high = (byte)(group >> 8);
        // Only even groups 50xx or 60xx with a low byte of 0 to 30 (0x1E) fold to their base
        // group. For example, 0x6002 becomes 0x6000, while 0x6020 (low byte 32) and the odd 0x6001
        // stay unchanged.
        if ((high == 0x50 || high == 0x60) && (group & 1) == 0 && (group & 0xFF) <= 30)
        {
            return (ushort)(group & 0xFF00);
        }
        return group;
    }

    /// <summary>
    /// Returns the VR of the specified element
    /// </summary>
    static public
        ValueRepresentation
        ResolveEntry(ushort group, ushort element, DicomDataSet dataSet)
    {
        TagEntry entry;
        // The group is masked before lookup, so every repeat of an overlay or curve group shares
        // one dictionary entry.
        entry = Registry.ResolveEntry(MaskGroup(group), element, dataSet);
        if (entry != null)
        {
            return entry.Vr;
        }
        // Fallbacks apply only when no entry is found: private creator elements get LO, group
        // length (element 0) gets UL, and anything else gets UN.
        if (IsPrivateCreator(group, element))
        {
            return ValueRepresentation.Create((ushort)0x4C4F);   // "LO"
        }
        if (element == 0)
        {
            return ValueRepresentation.Create((ushort)0x554C);   // "UL"
        }
        return ValueRepresentation.Create((ushort)0x554E);       // "UN"
    }

    static public
        string
        GetElementName(ushort group, ushort element, DicomDataSet dataSet)
    {
        TagEntry entry;
        entry = Registry.ResolveEntry(MaskGroup(group), element, dataSet);
        if (entry != null)
        {
            return entry.Description;
        }
        // This matches any odd group with an element up to 0xFF, including 0x00 to 0x0F, which
        // IsPrivateCreator excludes.
        if ((group & 1) == 1 && element <= 255)
        {
            return "Private Creator";
        }
        return "Unknown Element";
    }

    static public
        string
        GetMultiplicity(ushort group, ushort element, DicomDataSet dataSet)
    {
        TagEntry entry;
        entry = Registry.ResolveEntry(MaskGroup(group), element, dataSet);
        if (entry != null)
        {
            return entry.ValueMultiplicity;
        }
        // A private creator holds one value, and any other unknown element accepts any count.
        if (IsPrivateCreator(group, element))
        {
            return "1";
        }
        return "1-n";
    }

    /// <summary>
    /// Determines whether the element is a private creator element.
    /// </summary>
    static
        bool IsPrivateCreator(int group, int element)
    {
        // A private creator needs an odd group and an element from 0x10 to 0xFF inclusive.
        if ((group & 1) != 1)
        {
            return false;
        }
        if (element < 16)
        {
            return false;
        }
        return element <= 255;
    }

    static TagDictionary()
    {
        // Both collections are created before the loaders run, which fill the registry.
        extendedEntries = new List<ExtendedTagEntry>();
        registry = new TagRegistry();
        LoadEntries(registry);
        LoadMoreEntries(registry);
    }
}
