/*
 * Holds a table of element definitions, read once from an embedded resource, and answers VR, VM
 * and description queries by group and element. Each query first maps certain even groups onto a
 * base group, then calls CDictionary.Find. For odd groups with a data set, Find tries the private
 * list by creator string before the main table. When nothing matches, each query falls back to a
 * default chosen from the group's parity and the element number. The add and remove methods change
 * shared static tables that every later lookup sees.
 */
using WelroVo.Enums;
using WelroVo.Internal;

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;

namespace WelroVo {
    internal static class CDataDict {
        private static CDictionary Dictionary {
            get {
                return dictionary;
            }
        }

        /// <summary>
        /// Runs once, before first use. Any failure, including a null result (code 705), is logged
        /// and rethrown, so the type initializer fails and later uses of the class throw
        /// TypeInitializationException.
        /// </summary>
        static CDataDict() {
            try {
                DataContractSerializer serializer = new DataContractSerializer(typeof(CDictionary));
                MemoryStream ms = new MemoryStream(Resources2.GetDataDictionary());
                dictionary = (CDictionary)serializer.ReadObject(ms);
                if (Dictionary == null)
                    throw new DicomException((ErrorContext)null, 705);
            }
            catch (Exception e) {
                Logger.LogMessage(null, LogLevel.L_ERROR, e.Message);
                throw e;
            }
        }

        public static DicomDataSet MakeDictionary() {
            var result = new DicomDataSet();
            // Every entry gets a null value. Items added through AddPrivateElement live in a
            // separate list and are not included.
            foreach (var item in Dictionary) {
                result.Add(item.group, item.element, null);
            }
            return result;
        }

        public static void RemoveElement(UInt16 g, UInt16 e) {
            // With a null data set this check consults only the main table, and an absent key is
            // skipped.
            if (Dictionary.Find(g, e, null) != null) {
                Dictionary.Remove(ImageUtilities.PackUInt(g, e));
            }
        }

        public static void AddElement(UInt16 g, UInt16 e, String vr, String vm, String desc) {
            var item = new CDictItem(g, e, vr, vm, desc);
            // KeyedCollection throws ArgumentException for a second item with the same packed
            // group and element.
            Dictionary.Add(item);
        }

        public static void AddPrivateElement(UInt16 g, UInt16 e, String vr, String vm, String desc, String creator) {
            var item = new CPrivateDictItem(g, e, vr, vm, desc, creator);
            // Duplicates are kept. Find returns the first matching item in insertion order.
            PrivateDictionary.Add(item);
        }

        internal static UInt16 ModifiedGroup(UInt16 g) {
            byte groupHigh = (byte)(g >> 8);
            // Even groups whose high byte is 0x50 or 0x60 and whose low byte is at most 30 share
            // one entry. 0x6002 and 0x601E map to 0x6000, while 0x6020 (low byte 32) and odd
            // 0x6001 stay unchanged.
            if ((groupHigh == 0x50 || groupHigh == 0x60) && (g & 1) == 0 && (g & 255) <= 30) {
                return (UInt16)(g & 0xff00);
            }
            return g;
        }

        public static CVRType FindVR(Keyword keyword, DicomDataSet ds) {
            // The keyword holds the group in its high 16 bits and the element in its low 16. For
            // example, 0x00100010 gives group 0x0010 and element 0x0010.
            var group = (UInt16)((UInt32)keyword >> 16);
            var element = (UInt16)((UInt32)keyword & 0xffff);
            return FindVR(group, element, ds);
        }

        public static CVRType FindVR(UInt16 g, UInt16 e, DicomDataSet ds) {
            var di = Dictionary.Find(ModifiedGroup(g), e, ds);
            if (di != null) {
                return di.ValueRepresentation;
            }
            // The fallback order matters. A creator slot such as (0x0009,0x0010) gets LO before
            // the element-zero rule, which gives UL to elements like (0x0008,0x0000). Anything
            // else is UN.
            if (isPrivateCreator(g, e)) {
                return CVRType.LO;
            }
            if (e == 0) {
                return CVRType.UL;
            }
            return CVRType.UN;
        }

        public static String FindDescription(UInt16 g, UInt16 e, DicomDataSet ds) {
            var di = Dictionary.Find(ModifiedGroup(g), e, ds);
            if (di != null) {
                return di.title;
            }
            // This test admits odd-group elements 0 to 255, a wider range than isPrivateCreator,
            // which starts at 16.
            if ((g & 1) == 1 && e <= 255) {
                return "Private Creator";
            }
            return "Unknown Element";
        }

        public static String FindVM(Keyword keyword, DicomDataSet ds) {
            var group = (UInt16)((UInt32)keyword >> 16);
            var element = (UInt16)((UInt32)keyword & 0xffff);
            return FindVM(group, element, ds);
        }

        public static String FindVM(UInt16 g, UInt16 e, DicomDataSet ds) {
            var di = Dictionary.Find(ModifiedGroup(g), e, ds);
            if (di != null) {
                return di.vm;
            }
            if (isPrivateCreator(g, e)) {
                return "1";
            }
            // Unmatched elements outside the creator range get an unbounded multiplicity.
            return "1-n";
        }

        /// <summary>
        /// True only for an odd group with an element from 16 to 255 (0x10 to 0xFF).
        /// </summary>
        private static Boolean isPrivateCreator(Int32 group, Int32 element) {
            if ((group & 1) != 1) {
                return false;
            }
            if (element < 16) {
                return false;
            }
            return element <= 255;
        }

        private static readonly CDictionary dictionary;

        private static readonly List<CPrivateDictItem> PrivateDictionary = new List<CPrivateDictItem>();

        /// <summary>
        /// The contract names di, g, e, t, vm and vr1 are what the deserializer matches in the
        /// embedded resource, so renaming them changes what is read.
        /// </summary>
        [DataContract(Name = "di")]
        internal class CDictItem {
            public CDictItem(UInt16 g, UInt16 e, String r, String m, String t) {
                this.group = g;
                this.element = e;
                // The VR string goes through CVRType's explicit conversion from String.
                this.ValueRepresentation = (CVRType)r;
                this.vm = m;
                this.title = t;
            }

            [DataMember(Name = "g")]
            public UInt16 group;

            [DataMember(Name = "e")]
            public UInt16 element;

            [DataMember(Name = "t")]
            public String title;

            [DataMember]
            public String vm;

            [DataMember(Name = "vr1")]
            public CVRType ValueRepresentation;
        }

        internal class CPrivateDictItem : CDictItem {
            public CPrivateDictItem(UInt16 g, UInt16 e, String r, String m, String t, String pc) : base(g, e, r, m, t) {
                PrivateCreator = pc;
            }

            /// <summary>
            /// Compared with == against the data set's creator string, so the match is exact and
            /// case-sensitive.
            /// </summary>
            public String PrivateCreator;
        }

        [CollectionDataContract]
        internal class CDictionary : KeyedCollection<UInt32, CDictItem> {
            /// <summary>
            /// RemoveElement and Find pack keys the same way, so all three must agree.
            /// </summary>
            protected override UInt32 GetKeyForItem(CDictItem item) {
                return ImageUtilities.PackUInt(item.group, item.element);
            }

            public CDictItem Find(UInt16 g, UInt16 e, DicomDataSet ds) {
                if (g % 2 == 1 && ds != null) {
                    // The creator is read from element (g, high byte of e). For (0x0029,0x1005) it
                    // reads (0x0029,0x0010), then matches private items by group, by low byte 0x05
                    // and by creator.
                    var creator = ds[g, e >> 8].String;
                    if (!String.IsNullOrEmpty(creator)) {
                        var d = PrivateDictionary.Where(da =>
                            da.group == g && (da.element == (e & 255)) && da.PrivateCreator == creator)
                            .FirstOrDefault();
                        if (d != null) {
                            return d;
                        }
                    }
                }
                // Lookups without a data set, and odd-group lookups with no private match, fall
                // through to the main table.
                var key = ImageUtilities.PackUInt(g, e);
                if (this.Contains(key)) {
                    return this[key];
                }
                return null;
            }
        }
    }
}
