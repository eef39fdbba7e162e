/*
 * Keeps a static table of standard attributes, loaded from an embedded resource by data-contract
 * deserialization and keyed by group and element packed into one uint, plus a list of private
 * entries matched by group, element low byte and private creator. The FindVR, FindVM and
 * FindDescription lookups first fold repeating groups through ModifiedGroup, then call
 * CDictionary.Find, which tries the private list for odd groups before the keyed table, and fall
 * back to defaults when nothing matches. InitializeDictionary must run before any lookup or edit,
 * because the table field stays null until then.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Collections.ObjectModel;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
	internal static class CDataDict
	{
		[DataContract(Name = "di")]
		internal class CDictItem
		{
			public CDictItem(ushort g, ushort e, string r, string m, string t)
			{
				group = g;
				element = e;
				ValueRepresentation = (CVRType)r;
				vm = m;
				title = t;
			}

			[DataMember(Name = "g")]
			public ushort group;
			[DataMember(Name = "e")]
			public ushort element;
			[DataMember(Name = "vr1")]
			public CVRType ValueRepresentation;
			[DataMember]
			public string vm;
			[DataMember(Name = "t")]
			public string title;
		}

		internal class CPrivateDictItem : CDictItem
		{
			public CPrivateDictItem(ushort g, ushort e, string r, string m, string t, string pc) :
				base(g, e, r, m, t)
			{
				PrivateCreator = pc;
			}

			public string PrivateCreator;
		}

		[CollectionDataContract]
		internal class CDictionary : KeyedCollection<uint, CDictItem>
		{
			protected override uint GetKeyForItem(CDictItem item)
			{
				return DicomHelpers.CombineWords(item.group, item.element);
			}

			/// <summary>
			/// For an odd group with a dataset, the creator is read from the element's high byte.
			/// For example, (0x0029,0x1010) reads (0x0029,0x0010) and looks for a private entry
			/// with element 0x10. If no private entry matches, the full element is looked up in the
			/// keyed table.
			/// </summary>
			public CDictItem Find(ushort g, ushort e, DicomDataSet ds)
			{
				uint key = 0;
				string cr = null;
				CPrivateDictItem pi = null;

				if ((g % 2) == 1 && ds != null)
				{
					// For private groups, lookup private creator
					cr = ds[g, (ushort)(e >> 8)].String;
					// With an empty creator, the private list is searched only when the registry
					// value is above zero, and then any creator matches.
					if (!string.IsNullOrEmpty(cr) || DicomGlobal.GetRegWord("DontRequirePrivateCreator", 0) > 0)
					{
						// Private entries hold the element's low byte; with a creator value, its
						// creator must match too.
						pi = PrivateDictionary.Where(d => d.group == g && d.element == (e & 0xFF) && (string.IsNullOrEmpty(cr) || d.PrivateCreator == cr)).FirstOrDefault();
						if (pi != null)
							return pi;
					}
				}

				key = DicomHelpers.CombineWords(g, e);
				return Contains(key) ? base[key] : null;
			}
		}

		static CDataDict()
		{
			PrivateDictionary = new List<CPrivateDictItem>();
		}

		private static readonly List<CPrivateDictItem> PrivateDictionary;
		private static CDictionary dictionary;

		private static CDictionary Dictionary
		{
			get { return dictionary; }
			set { dictionary = value; }
		}

		/// <summary>
		/// Builds a dataset holding every known tag with a null value. Private entries are added
		/// with their stored low-byte element numbers.
		/// </summary>
		public static DicomDataSet MakeDictionary(bool includePrivateAttributes)
		{
			DicomDataSet ds = new DicomDataSet();

			foreach (CDictItem p in Dictionary)
				ds.Add(p.group, p.element, null);

			if (includePrivateAttributes)
				foreach (CPrivateDictItem p in PrivateDictionary)
					ds.Add(p.group, p.element, null);
		
			return ds;
		}


		internal static void InitializeDictionary()
		{
			try
			{
                DataContractSerializer serializer = new DataContractSerializer(typeof(CDictionary)); 
                MemoryStream stream = new MemoryStream(DictionaryResources.DataDictionary);
                Dictionary = (CDictionary)serializer.ReadObject(stream);
                // An empty or missing table is reported as error 705, then logged and rethrown
                // like any other load failure.
                if (Dictionary == null || !Dictionary.Any())
                    throw new DicomException(null, 705);

            }
            catch (Exception ex)
			{
                Logger.LogMessage(null, LogLevel.L_ERROR, ex.Message);
				throw;
			}
		}

		public static void RemoveElement(ushort g, ushort e)
		{
			// Passing no dataset skips the private lookup, so only the keyed table is checked.
			if (Dictionary.Find(g, e, null) == null)
				return;

			uint key = DicomHelpers.CombineWords(g, e);

			if (!Dictionary.Contains(key))
				return;

			lock (Dictionary)
			{
				Dictionary.Remove(key);
			}
		}

		public static void RemovePrivateElement(ushort g, byte e, string creator)
		{
			CPrivateDictItem pi = PrivateDictionary.Where(d => d.group == g && d.element == e && d.PrivateCreator == creator).FirstOrDefault();

			if (pi == null)
				return;

			PrivateDictionary.Remove(pi);
		}

		public static void AddElement(ushort g, ushort e, string vr, string vm, string desc)
		{
			CPrivateDictItem p;
			// Odd groups go to the private list, with the description doubling as the creator.
			if (g % 2 != 0)
			{
				p = new CPrivateDictItem(g, e, vr, vm, desc, desc);
				if (PrivateDictionary.Contains(p))
					return;
				lock (PrivateDictionary)
				{
					PrivateDictionary.Add(p);
				}
				return;
			}

			var d = new CDataDict.CDictItem(g, e, vr, vm, desc);
			if (Dictionary.Contains(DicomHelpers.CombineWords(d.group, d.element)))
				return;
			lock (Dictionary)
			{
				Dictionary.Add(d);
			}
		}

		public static void AddPrivateElement(ushort g, byte e, string vr, string vm, string desc, string creator)
		{
			CPrivateDictItem p = new CPrivateDictItem(g, e, vr, vm, desc, creator);
			// This adds without checking for an existing entry. Find and RemovePrivateElement act
			// on the first match.
			PrivateDictionary.Add(p);
		}

		internal static ushort ModifiedGroup(ushort g)
		{
			byte hi;

			// Only the repeating groups 50xx and 60xx are folded
			hi = (byte)(g >> 8);
			// 0x6002 becomes 0x6000, while 0x6001 (odd) and 0x6020 (low byte 32, above 30) come
			// back unchanged.
			if (hi != 0x50 && hi != 0x60)
				return g;

			if ((g & 1) != 0)
				return g;

			if ((g & 0xFF) > 30)
				return g;

			return (ushort)(g & 0xFF00);
		}

		public static CVRType FindVR(Keyword keyword, DicomDataSet ds)
		{
			// The keyword packs the group in its high 16 bits and the element in its low 16 bits.
			// For example, 0x00100010 gives group 0x0010 and element 0x0010.
			ushort g = (ushort)((uint)keyword >> 16);
			ushort e = (ushort)((uint)keyword);
			return FindVR(g, e, ds);
		}

		public static CVRType FindVR(ushort g, ushort e, DicomDataSet ds)
		{
			CDictItem item = Dictionary.Find(ModifiedGroup(g), e, ds);

			if (item != null)
				return item.ValueRepresentation;

			if (isPrivateCreator(g, e))
				return CVRType.LO;

			// Element 0 is a group length and is given UL. Any other unknown tag is given UN.
			return e == 0 ? CVRType.UL : CVRType.UN;
		}

		public static string FindDescription(ushort g, ushort e, DicomDataSet ds)
		{
			CDictItem item = Dictionary.Find(ModifiedGroup(g), e, ds);
			if (item != null)
				return item.title;

			// Unlike isPrivateCreator, this also counts elements 0x00 to 0x0F in odd groups.
			if ((g & 1) == 1 && e <= 0xFF)
				return "Private Creator";

			return "Unknown Element";
		}

		public static string FindVM(Keyword keyword, DicomDataSet ds)
		{
			ushort g = (ushort)((uint)keyword >> 16);
			ushort e = (ushort)((uint)keyword);
			return FindVM(g, e, ds);
		}

		public static string FindVM(ushort g, ushort e, DicomDataSet ds)
		{
			CDictItem item = Dictionary.Find(ModifiedGroup(g), e, ds);
			if (item != null)
				return item.vm;

			if (isPrivateCreator(g, e))
				return "1";

			return "1-n";
		}

		public static CDictItem FindGE(string title, DicomDataSet ds)
		{
			// The dataset is not used. Only the keyed table is searched, by exact title, and the
			// first match is returned.
			return Dictionary.FirstOrDefault(x => x.title.Equals(title));
		}
    
		private static bool isPrivateCreator(int group, int element)
		{
			// Private creator slots are elements 0x10 to 0xFF of an odd group.
			if ((group & 1) == 1 && element >= 0x10 && element <= 0xFF)
				return true;
			return false;
		}
	}
}
