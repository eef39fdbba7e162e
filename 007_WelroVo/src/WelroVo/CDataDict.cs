/*
 * Keeps a process-wide tag dictionary of group, element, VR, VM and title entries, deserialized
 * once in the static constructor, plus a separate list of private entries matched by creator
 * string. VR, VM and description lookups fold repeating groups with ModifiedGroup, then call
 * CDictionary.Find, which tries the private list first for odd groups when a dataset is supplied.
 * When nothing matches, each lookup returns fixed defaults. The add and remove methods change this
 * shared static state for every caller.
 */
namespace WelroVo {
   using System;
   using System.Collections.Generic;
   using System.Collections.ObjectModel;
   using System.IO;
   using System.Linq;
   using System.Runtime.Serialization;
   using WelroVo.Enums;
   using WelroVo.Internal;

   internal static class CDataDict {
      [DataContract(Name = "di")] internal class CDictItem {
         [DataMember(Name = "g")] public ushort group;
         [DataMember(Name = "e")] public ushort element;
         [DataMember(Name = "t")] public string title;
         [DataMember] public string vm;
         /// <summary>
         /// Set from the string VR through CVRType's explicit conversion in the constructor.
         /// </summary>
         [DataMember(Name = "vr1")] public CVRType ValueRepresentation;

         public CDictItem(ushort g, ushort e, string r, string m, string t) {
            group = g;
            element = e;
            ValueRepresentation = (CVRType)r;
            vm = m;
            title = t;
         }
      }

      internal class CPrivateDictItem : CDictItem {
         public string PrivateCreator;

         public CPrivateDictItem(ushort g, ushort e, string r, string m, string t, string pc) : base(g, e, r, m, t) {
            PrivateCreator = pc;
         }
      }

      /// <summary>
      /// Private entries may repeat; lookups and removal act on the first match only.
      /// </summary>
      static readonly List<CPrivateDictItem> PrivateDictionary;
      readonly static CDictionary dataDictionary;

      static CDataDict() {
         PrivateDictionary = new();

         try {
            DataContractSerializer s = new(typeof(CDictionary));
            System.IO.MemoryStream m = new(cd.a());
            // If anything here fails, the message is logged and the exception rethrown, so the
            // type initializer fails and later uses of CDataDict throw
            // TypeInitializationException.
            dataDictionary = (CDictionary)s.ReadObject(m);

            if (Dictionary == null)
               throw new DicomException((DicomDataCodec)null, ErrorCode.E_GENERIC);
         } catch (Exception e) {
            Logger.Log(null, LogLevel.L_ERROR, e.Message);
            throw (e);
         }
      }

      static CDictionary Dictionary => dataDictionary;

      public static DicomDataSet MakeDictionary() {
         DicomDataSet data = new();
         // Fills only the tags; every value is null.
         foreach (var item in Dictionary)
            data.Add(item.group, item.element, null);
         return data;
      }

      public static void RemoveElement(ushort g, ushort e) {
         // Find gets a null dataset, so only public entries are checked, using the group as given
         // without ModifiedGroup folding.
         if (Dictionary.Find(g, e, null) != null)
            _ = Dictionary.Remove(DicomUtilities.CombineWords(g, e));
      }

      public static void RemovePrivateElement(ushort g, byte e, string creator) {
         CPrivateDictItem kv1 = 
            PrivateDictionary.Where(d => d.group == g && d.element == e && d.PrivateCreator == creator).FirstOrDefault();

         // ok if not there
         if (kv1 != null)
            PrivateDictionary.Remove(kv1);
      }

      public static void AddElement(ushort g, ushort e, string vr, string vm, string desc) {
         CDictItem  item = new(g, e, vr, vm, desc);
         // KeyedCollection.Add throws ArgumentException if the same group and element are already
         // present.
         Dictionary.Add(item);
      }

      public static void AddPrivateElement(ushort g, byte e, string vr, string vm, string desc, string creator) {
         CPrivateDictItem item = new(g, e, vr, vm, desc, creator);
         PrivateDictionary.Add(item);
      }
    
    // repeating groups (curves 50xx, overlays 60xx) are looked up by their base group
    internal static ushort ModifiedGroup(ushort g) {
         byte high = (byte)(g >> 8);
         // For example, 0x5002 has high byte 0x50, is even, and its low byte 2 is at most 30, so
         // it maps to 0x5000; 0x6020 has low byte 32 and stays unchanged.
         if ((high == 0x50 || high == 0x60) && (g & 1) == 0 && (g & 0xff) <= 30)
            return (ushort)(g & 0xFF00);

         return g;
      }
    
   public static CVRType FindVR(Keyword keyword, DicomDataSet ds) {
      // The keyword's upper 16 bits give the group and the lower 16 the element, e.g. 0x00100010
      // gives (0x0010, 0x0010).
      var group = (ushort)((int)keyword >> 16);
      var element = (ushort)keyword;

      return FindVR(group, element, ds);
   }

      public static CVRType FindVR(ushort g, ushort e, DicomDataSet ds) {
         CDictItem data =
            Dictionary.Find(ModifiedGroup(g), e, ds);
         // With no entry, a private creator slot gets LO, element 0 gets UL, and anything else
         // gets UN.
         return data != null ? data.ValueRepresentation :
                 isPrivateCreator(g, e) ? (CVRType)"LO" :
                 e == 0 ? (CVRType)"UL" : (CVRType)"UN";
      }

      public static string FindDescription(ushort g, ushort e, DicomDataSet ds) {
         CDictItem data =
            Dictionary.Find(ModifiedGroup(g), e, ds);
         // This test uses only odd group and element up to 0xFF, so (0x0009, 0x0005) counts as a
         // private creator here, although isPrivateCreator rejects it.
         return (data != null) ? data.title :
            (((g & 1) == 1) && (e <= 0xff)) ? "Private Creator" : "Unknown Element";
      }

      public static string FindVM(Keyword keyword, DicomDataSet ds) {
         var group = (ushort)((int)keyword >> 16);
         var element = (ushort)keyword;

         return FindVM(group, element, ds);
      }

      public static string FindVM(ushort g, ushort e, DicomDataSet ds) {
         CDictItem data =
            Dictionary.Find(ModifiedGroup(g), e, ds);
         return data != null ? data.vm :
                 isPrivateCreator(g, e) ? "1" : "1-n";
      }

      /// <summary>
      /// True only for an odd group with element 0x10 to 0xFF, e.g. (0x0009, 0x0010).
      /// </summary>
      static bool isPrivateCreator(int group, int element) {
         switch (group) {
            case int i when (i & 1) != 1: return false;
            case int _ when element < 16: return false;
            default: return element <= 0xff;
         }
      }

      [CollectionDataContract] internal class CDictionary : KeyedCollection<uint, CDictItem> {
         protected override uint GetKeyForItem(CDictItem item) {
            // Find and RemoveElement must build keys with the same CombineWords call.
            return DicomUtilities.CombineWords(item.group, item.element);
         }

         public CDictItem Find(
            ushort g, ushort e, DicomDataSet ds
            ) {
            if ((g % 2 == 1) && (ds != null)) {
               // The high byte of the element selects the creator slot: for (0x0009, 0x1005) the
               // creator is read from (0x0009, 0x10), and private entries are matched on low byte
               // 0x05.
               string creator = ds[g, e >> 8].String;

               if (!string.IsNullOrEmpty(creator)) {
                  CPrivateDictItem kv1 =
                     PrivateDictionary.Where(d => d.group == g && d.element == (e & 0xff) && d.PrivateCreator == creator).FirstOrDefault();

                  if (kv1 != null)
                     return kv1;
               }
            }

            uint i = DicomUtilities.CombineWords(g, e);

            if (Contains(i)) {
               return this[i];
            }

            return null;
         }
      }
   }
}
