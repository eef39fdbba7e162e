/*
 * Part of TagDictionary holding the definitions of private tags in group 0x6E15, the entry types
 * and the keyed registry that looks them up. Each TagEntry parses its VR string when built, and
 * the registry keys entries by the tag made from group and element. ResolveEntry first tries, for
 * odd groups, extended entries matched by the private creator string read from the data set, then
 * falls back to an exact tag lookup, returning null if nothing matches.
 */
using WelroVo;
using System.Collections.ObjectModel;
using System.Linq;

internal partial class TagDictionary
{
	/// <summary>
	/// KeyedCollection.Add throws on a duplicate key, so each group/element pair may be registered
	/// only once in a given registry.
	/// </summary>
	private static void AddLabelAttributes(TagDictionary.TagRegistry registry)
	{
		// The creator sits at element 0x007A, and the elements below use 0x7A as their high byte;
		// ResolveEntry relies on this, since 0x7A0E >> 8 is 0x7A.
		registry.Add(new TagDictionary.TagEntry(0x6E15, 0x007A, "LO", "1", "Addition Label Attributes Private Creator"));
		registry.Add(new TagDictionary.TagEntry(0x6E15, 0x7A00, "LO", "1", "Font Name"));
		registry.Add(new TagDictionary.TagEntry(0x6E15, 0x7A01, "US", "1", "Font Size"));
		registry.Add(new TagDictionary.TagEntry(0x6E15, 0x7A02, "US", "1", "RotateTextWithImage"));
		registry.Add(new TagDictionary.TagEntry(0x6E15, 0x7A03, "US", "1", "AutoSize"));
		registry.Add(new TagDictionary.TagEntry(0x6E15, 0x7A04, "US", "1", "ShowTextBox"));
		registry.Add(new TagDictionary.TagEntry(0x6E15, 0x7A05, "US", "1", "ScaleFontSize"));
		registry.Add(new TagDictionary.TagEntry(0x6E15, 0x7A06, "US", "1", "ScaleWithCell"));
		registry.Add(new TagDictionary.TagEntry(0x6E15, 0x7A07, "US", "1", "Display Area Size X"));
		registry.Add(new TagDictionary.TagEntry(0x6E15, 0x7A08, "US", "1", "Display Area Size Y"));
		registry.Add(new TagDictionary.TagEntry(0x6E15, 0x7A09, "US", "1", "Label Type"));
		registry.Add(new TagDictionary.TagEntry(0x6E15, 0x7A0A, "US", "1", "Label Left"));
		registry.Add(new TagDictionary.TagEntry(0x6E15, 0x7A0B, "US", "1", "Label Top"));
		registry.Add(new TagDictionary.TagEntry(0x6E15, 0x7A0C, "US", "1", "Label Width"));
		registry.Add(new TagDictionary.TagEntry(0x6E15, 0x7A0D, "US", "1", "Label Height"));
		registry.Add(new TagDictionary.TagEntry(0x6E15, 0x7A0E, "LO", "1", "Label Original Text"));
		registry.Add(new TagDictionary.TagEntry(0x6E15, 0x7A0F, "US", "1", "Label Alignment"));
		registry.Add(new TagDictionary.TagEntry(0x6E15, 0x7A10, "US", "1", "Label Line Style"));
		registry.Add(new TagDictionary.TagEntry(0x6E15, 0x7A11, "US", "1", "Label Line Width"));
		registry.Add(new TagDictionary.TagEntry(0x6E15, 0x7A14, "LT", "1", "Label Tag"));
		registry.Add(new TagDictionary.TagEntry(0x6E15, 0x7A15, "US", "1", "Shadow"));
		registry.Add(new TagDictionary.TagEntry(0x6E15, 0x7A16, "SL", "1", "Shadow Colour(ARGB)"));
		registry.Add(new TagDictionary.TagEntry(0x6E15, 0x7A18, "SL", "1", "Text Colour (ARGB)"));
		registry.Add(new TagDictionary.TagEntry(0x6E15, 0x7A19, "SL", "1", "Brush Colour (ARGB)"));
		registry.Add(new TagDictionary.TagEntry(0x6E15, 0x7A1A, "SL", "1", "Line Colour (ARGB)"));
		registry.Add(new TagDictionary.TagEntry(0x6E15, 0x7A1B, "US", "1", "RotateAlignmentWithImage"));
	}
	private class TagEntry
	{
		public ushort Group;
		public ushort Element;
		public ValueRepresentation Vr;
		public string ValueMultiplicity;
		public string Description;
		public TagEntry(ushort group, ushort element, string vr, string multiplicity, string description)
		{
			this.Group = group;
			this.Element = element;
			this.Vr = ValueRepresentation.Parse(vr);
			this.ValueMultiplicity = multiplicity;
			this.Description = description;
		}
	}
	/// <summary>
	/// Creator is compared against the creator string found in the data set, and Element here is
	/// matched against only the low byte of the looked-up element.
	/// </summary>
	private class ExtendedTagEntry : TagDictionary.TagEntry
	{
		public string Creator;
		public ExtendedTagEntry(ushort group, ushort element, string vr, string multiplicity, string description, string creator) : base(group, element, vr, multiplicity, description)
		{
			this.Creator = creator;
		}
	}
	private class TagRegistry : KeyedCollection<uint, TagDictionary.TagEntry>
	{
		protected override uint GetKeyForItem(TagDictionary.TagEntry item)
		{
			// Two entries with the same group and element produce the same key.
			return DicomUtilities.MakeTag(item.Group, item.Element);
		}
		public TagDictionary.TagEntry ResolveEntry(ushort group, ushort element, DicomDataSet dataSet)
		{
			// Only odd groups take the creator path; 0x6E15 is odd, while a null data set skips
			// it.
			if (group % 2 == 1 && dataSet != null)
			{
				// For element 0x7A0E this reads the value at (group, 0x7A), the slot holding the
				// creator string.
				string creator = dataSet[group, element >> 8].String;
				if (!string.IsNullOrEmpty(creator))
				{
					// Element is compared with element & 255, e.g. 0x0E for 0x7A0E; the first
					// matching extended entry wins.
					TagDictionary.ExtendedTagEntry match = TagDictionary.extendedEntries.Where(entry => entry.Group == group && entry.Element == (element & 255) && entry.Creator == creator).FirstOrDefault();
					if (match != null)
					{
						return match;
					}
				}
			}
			// Reached for even groups, a null data set, an empty creator or no extended match.
			uint key = DicomUtilities.MakeTag(group, element);
			if (this.Contains(key))
			{
				return base[key];
			}
			return null;
		}
	}
}
