/*
 * Holds a shared tag dictionary and answers VR, VM and description lookups for group/element
 * pairs. The static constructor fills it once by deserializing the bytes from
 * DataDictionaryResources.GetDataDictionary. A separate private-tag list starts empty and is
 * filled only through AddPrivateElement. Each lookup first folds repeating groups through
 * ModifiedGroup, then calls CDictionary.Find. Find tries the private list for odd groups when a
 * dataset supplies a creator, then falls back to the keyed public entries. When nothing matches,
 * each lookup returns a default chosen from the shape of the tag.
 */
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.Serialization;
using System;
using System.Collections.ObjectModel;
using WelroVo.Enums;

namespace WelroVo
{
    internal static class CDataDict
        {
        /// <summary>
        /// The short DataMember names must match the serialized resource, so renaming them stops
        /// existing data from loading into these fields.
        /// </summary>
        [DataContract(Name = "di")]
        internal class CDictItem
            {
            [DataMember(Name ="g")]
            public ushort group;
            [DataMember(Name = "e")]
            public ushort element;
            [DataMember(Name = "vr1")]
            public CVRType Vr;
            [DataMember]
            public string vm;
            [DataMember(Name = "t")]
            public string title;

            public CDictItem(ushort g, ushort e, string r, string m, string t)
                {
                group = g;
                element = e;
                // Relies on the explicit string-to-CVRType conversion that CVRType defines.
                Vr = (CVRType)r;
                vm = m;
                title = t;
                }
            }

        internal class CPrivateDictItem: CDictItem
            {
            /// <summary>
            /// Compared by exact string equality against the creator value read from the dataset
            /// during Find.
            /// </summary>
            public string PrivateCreator;

            public CPrivateDictItem(ushort g, ushort e, string r, string m, string t, string pc)
                : base(g, e, r, m, t)
                {  
                PrivateCreator = pc;
                }

            }

        [CollectionDataContract]
        internal class CDictionary : KeyedCollection<uint, CDictItem>
            {
            protected override uint GetKeyForItem(CDictItem item)
                {
                // Packs group into the high 16 bits, e.g. (0x0010, 0x0020) gives 0x00100020; a
                // second item with the same key makes Add throw ArgumentException.
                return (((uint)item.group << 16) | item.element);
                }

            public CDictItem Find(ushort g, ushort e, DicomDataSet ds)
                {
                CDictItem result;

                // For odd groups the creator sits in the block's reservation slot: for element
                // 0x1010 it reads element 0x10, then matches private items whose stored element
                // equals the low byte 0x10.
                if (ds != null && g % 2 == 1)
                    {
                    string pc = ds[g, e >> 8].String;

                    if (!string.IsNullOrEmpty(pc))
                        {
                        result = CDataDict.PrivateDictionary.Where(d => d.group == g && d.element == (e & 0xFF)&&pc==d.PrivateCreator).FirstOrDefault();

                        if (result != null)
                            return result;
                        }
                    }

                // The same key layout as GetKeyForItem, so public lookups and removals agree on
                // keys.
                uint k = (uint)((uint)g << 16) | e;

                if (Contains(k))
                    return this[k];

                return null;
                }
           }

        static readonly List<CPrivateDictItem> PrivateDictionary;

        static readonly CDictionary loadedDictionary;

        /// <summary>
        /// Any exception here is logged and rethrown, which leaves the whole class unusable for the
        /// rest of the process.
        /// </summary>
        static CDataDict()
        {
            PrivateDictionary = new List<CPrivateDictItem>();

            try
            {
                System.Runtime.Serialization.DataContractSerializer serializer = new System.Runtime.Serialization.DataContractSerializer(typeof(CDictionary));
                System.IO.MemoryStream stream = new System.IO.MemoryStream(DataDictionaryResources.GetDataDictionary());
                loadedDictionary = (CDictionary)serializer.ReadObject(stream);

                if (Dictionary == null)
                    throw new DicomException((DicomErrorSource)null, 705);
            }
            catch (Exception exc)
            {
                LogWriter.LogMessage(null, WelroVo.Enums.LogLevel.L_ERROR, exc.Message);
                throw exc;
            }
        }

        static CDictionary Dictionary
            {
            get
                {
                return loadedDictionary;              
                }
            }

        /// <summary>
        /// Adds one element with a null value per public entry; private entries are not included.
        /// </summary>
        public static DicomDataSet MakeDictionary()
            {
            DicomDataSet result = new DicomDataSet();

            foreach (var item in Dictionary)
                result.Add((int)item.group, (int)item.element,null);
                    
            return result;
            }

       
        /// <summary>
        /// Passing a null dataset skips the private search, so only public entries are removed, and
        /// no group folding is applied.
        /// </summary>
        public static void RemoveElement(ushort g, ushort e)
            {
            if (Dictionary.Find(g, e, null) != null)
                Dictionary.Remove(((uint)g << 16) | e);
            }

        public static void RemovePrivateElement(ushort g, byte e, string creator)
            {
            var item = CDataDict.PrivateDictionary.Where(d => d.group == g && d.element == e && d.PrivateCreator == creator).FirstOrDefault();
            if(item!=null)
                PrivateDictionary.Remove(item); 
            }

        public static void AddElement(ushort g, ushort e, string vr, string vm, string desc)
            {
            CDictItem item = new CDictItem(g, e, vr, vm, desc);
            Dictionary.Add(item);
            }


        /// <summary>
        /// Only the low element byte is stored; duplicates are accepted and Find returns the first
        /// match.
        /// </summary>
        public static void AddPrivateElement(ushort g, byte e, string vr, string vm, string desc, string creator)
            {
            CPrivateDictItem item = new CPrivateDictItem(g, e, vr, vm, desc, creator);
            PrivateDictionary.Add(item);
            }

        /// <summary>
        /// Folds even groups 0x5000–0x501E and 0x6000–0x601E onto their base, e.g. 0x6002 becomes
        /// 0x6000, while 0x6001 (odd) and 0x6020 stay unchanged.
        /// </summary>
        internal static ushort ModifiedGroup(ushort g)
            {
            byte grouphigh = (byte)(g >> 8);

            if (grouphigh == 0x50 || grouphigh == 0x60)
                {
                if ((g & 1) == 0 && (g & 0xff) <= 0x1e)
                    return (ushort)(g & 0xff00);
                }

            return g;
            }

        public static CVRType FindVR(Keyword keyword, DicomDataSet ds)
            {
            // The keyword value carries the group in its high 16 bits and the element in its low
            // 16 bits.
            ushort g = (ushort)((uint)keyword >> 16);
            ushort e = (ushort)keyword;

            return FindVR(g, e, ds);
            }

        public static CVRType FindVR(ushort g, ushort e, DicomDataSet ds)
            {
            CDictItem item = Dictionary.Find(ModifiedGroup(g), e, ds);

            if (item != null)
                return item.Vr;

            // These fallbacks test the raw group, not the folded one used by Find.
            if (isPrivateCreator(g, e))
                return CVRType.VR_LO;

            // Element 0x0000 of any unlisted group gets UL; everything else unlisted gets UN.
            if (e == 0x0000)
                return CVRType.VR_UL;

            return CVRType.VR_UN;
            }


        public static string FindDescription(ushort g, ushort e, DicomDataSet ds)
            {
            CDictItem item = Dictionary.Find(ModifiedGroup(g), e, ds);

            if (item != null)
                return item.title;

            // This accepts elements 0x00–0xFF, a wider range than isPrivateCreator, which starts
            // at 0x10.
            if ((g & 0x01) == 1 && e <= 0x00FF)
                return @"Private Creator";

            return "Unknown Element";
            }

        public static string FindVM(Keyword keyword, DicomDataSet ds)
            {
            ushort g = (ushort)((uint)keyword >> 16);
            ushort e = (ushort)keyword;

            return FindVM(g, e, ds);
            }
        public static string FindVM(ushort g, ushort e, DicomDataSet ds)
            {
            CDictItem item = Dictionary.Find(ModifiedGroup(g), e, ds);

            if (item != null)
                return item.vm;

            // Creator slots get a single value; any other unlisted tag defaults to "1-n".
            if (isPrivateCreator(g, e))
                return "1";

            return "1-n";
            }

        /// <summary>
        /// True only for an odd group with element 0x10–0xFF, e.g. (0x0029, 0x0010) is true, while
        /// (0x0029, 0x0005) and (0x0029, 0x1010) are false.
        /// </summary>
        static bool isPrivateCreator(int group, int element)
            {
            if ((group & 0x01) == 1 && element >= 0x10)
                return element <= 0xFF;

            return false;
            }

        }// class
    }
