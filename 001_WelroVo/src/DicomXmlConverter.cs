/*
 * Converts a DicomDataSet to and from an XML document model that XmlSerializer reads and writes as
 * NativeDicomModel. Writing walks each attribute of the data set and builds an XML attribute
 * holding an 8-digit hex tag, the VR and the keyword. Its content is stored as person names,
 * nested items, inline binary, or numbered values, and sequences recurse into their items. Reading
 * reverses this: it parses each tag, assigns new private creator slots and rebuilds typed values
 * by VR before adding them to the target data set. Pixel data is written by decoding every frame
 * to native form rather than by copying stored bytes.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Xml.Serialization;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.Internal.XML;
using DicomAttribute = WelroVo.Internal.XML.DicomAttribute;
using PersonName = WelroVo.Internal.XML.PersonName;

static class DicomXmlConverter
{
	internal static void WriteNativeXml(Stream xmlStream, DicomDataSet dds)
    {
        var ndm = new NativeDicomModel();
        // The whole tree is built in memory before any XML is written to the stream.
        AddAttributesToXml(ndm.Attributes, dds);
        var x = new XmlSerializer(typeof(NativeDicomModel));
        x.Serialize(xmlStream, ndm);
    }
	
	internal static void ReadNativeXml(Stream xmlStream, DicomDataSet dds)
    {
        var ndm = new XmlSerializer(typeof(NativeDicomModel));
        // Attributes are added to dds in document order, alongside anything dds already holds.
        AddAttributes((ndm.Deserialize(xmlStream) as NativeDicomModel).Attributes, dds);
    }

    static void AddAttributesToXml(List<DicomAttribute> das, DicomDataSet dds)
    {
        foreach (var av in dds)
        {
            var a = av;
            var da = new DicomAttribute();
            // For example, group 0x0010 and element 0x0020 give the tag "00100020".
            da.tag = string.Format("{0:X4}{1:X4}", a.Group, a.Element);
            da.vr = a.VR;
            da.keyword = a.Keyword;
            if (a.IsPrivate)
            {
                // Private elements at or below 0xFF (creator slots) are skipped, because reading
                // rebuilds them from privateCreator. A data element such as 0x1005 is written as
                // "gggg0005", and its creator is taken from element 0x10 (0x1005 >> 8).
                if (a.Element <= 255)
                    continue;
                da.tag = string.Format("{0:X4}00{1:X2}", a.Group, a.Element & 255);
                da.privateCreator = dds[a.Group, a.Element >> 8].Value.ToString();
            }
            var value = a.Value;
            if (value != null)
            {
                var vr = a.VR;
                switch (vr)
                {
                    case ("PN"):
                        // A single string is wrapped in an array. Each name gets a 1-based number,
                        // and its '='-separated components fill the alphabetic, ideographic and
                        // phonetic parts in that order.
                        var pns = value as string[];
                        if (!(value is string[]))
                            pns = new[] { value as string };
                        int i1 = 1;
                        foreach (var s in pns)
                        {
                            var p = new PersonName { number = i1++ };
                            da.PersonNames.Add(p);
                            if (s != null)
                            {
                                var n = s.Split('=');
                                if (n.Length >= 1)
                                    p.AlphabeticName = new NamePart(n[0]);
                                if (n.Length >= 2)
                                    p.IdeographicName = new NamePart(n[1]);
                                if (n.Length >= 3)
                                    p.PhoneticName = new NamePart(n[2]);
                            }
                        }
                        break;
                    case ("SQ"):
                        var items = value as DicomDataSetCollection;
                        // Item numbers start at 1, and each item's attributes are converted
                        // recursively.
                        int itemN = 1;
                        foreach (var item in items)
                        {
                            var xitem = new Item { number = itemN++ };
                            AddAttributesToXml(xitem.Attributes, item);
                            da.Items.Add(xitem);
                        }
                        break;
                    case ("OB"):
                    case ("OD"):
                    case ("OF"):
                    case ("OW"):
                    case ("UN"):
                        // Pixel data is decoded frame by frame and not taken from RawData. Frames
                        // are requested by 1-based number and copied at frame * bytesPerFrame. For
                        // example, 3 frames of 512 bytes give a 1536-byte buffer, and the third
                        // frame lands at offset 1024.
                        if (a.KeywordCode == Keyword.PixelData)
                        {
                            var bytesPerFrame = dds.NativeFrameLength;
                            var frames = dds.FrameCount;
                            da.InlineBinary = new byte[bytesPerFrame * frames];
                            for (var frame = 0; frame < frames; frame++)
                            {
                                Array pixelBytes = dds.Pixels.ReadFrameAsUInt16(frame + 1, dds, new PixelRequest(PixelRequest.ForcedNative, 1f, RequestType.Synchronous, frame + 1, dds.Planes)).GetPixelData();
                                // When ShouldBe422 is set, the frame bytes pass through
                                // InterleaveRgbPlanes before the copy.
                                if (dds.ShouldBe422)
                                    pixelBytes = PixelDataSource.InterleaveRgbPlanes(bytesPerFrame, pixelBytes as byte[]);
                                Buffer.BlockCopy(pixelBytes, 0, da.InlineBinary, (int)(frame * bytesPerFrame), (int)bytesPerFrame);
                            }
                            break;
                        }
                        // RawData.Length counts array elements, not bytes. Arrays longer than 32
                        // elements, and every UN value, become inline binary; shorter ones fall
                        // through to default and are written as one numbered Value per element.
                        if (a.RawData.Length > 32 || vr == "UN")
                        {
                            WriteAttributeValue(a.RawData, da);
                            break;
                        }
                        goto default;
                    default:
                        var isArray = value is Array;
                        Array o = isArray ? (Array)value : new[] { value };
                        int i = 1;
                        foreach (var item in o)
                        {
                            var v = new Value();
                            // Date and time VRs take their text from GetValueAt with the same
                            // 1-based index instead of converting the item.
                            if (vr == "DA" || vr == "DT" || vr == "TM")
                                v.content = a.GetValueAt(i);
                            else
                                v.content = Convert.ToString(item, System.Globalization.CultureInfo.InvariantCulture);
                            v.number = i++;
                            da.Values.Add(v);
                        }

                        break;
                }
            }
            das.Add(da);
        }

    }

    /// <summary>
    /// A byte array is stored as is. For other arrays, the element size comes from Marshal.SizeOf
    /// of the first element's type; for example, a ushort[10] gives 2 * 10 = 20 bytes.
    /// </summary>
    static void WriteAttributeValue(Array a, DicomAttribute da)
    {
        if (a is byte[])
        {
            da.InlineBinary = a as byte[];
            return;
        }

        var len = Marshal.SizeOf(a.GetValue(new int[a.Rank]).GetType()) * a.Length;
        da.InlineBinary = new byte[len];
        Buffer.BlockCopy(a, 0, da.InlineBinary, 0, len);
    }

    /// <summary>
    /// Each call, including each recursive call for a sequence item, keeps its own private creator
    /// map and slot counter.
    /// </summary>
    static void AddAttributes(List<DicomAttribute> das, DicomDataSet dds)
    {
        // The key is the group's hex text plus the creator string. Each new pair takes the next
        // slot from 0x10 upward and writes the creator as an LO element. For example, the first
        // creator in group 0029 gets element 0x0010, so its element 0x05 becomes 0x1005.
        var privateCreatorMap = new Dictionary<string, byte>();
        byte privateCreatorNext = 0x10;
        foreach (var da in das)
        {
            // The tag is expected to be exactly 8 hex digits: group first, then element.
            var group = ushort.Parse(da.tag.Substring(0, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
            var element = ushort.Parse(da.tag.Substring(4, 4), System.Globalization.NumberStyles.AllowHexSpecifier);
            var vr = da.vr;
            object o = null;
            byte[] b = null;
            if (!string.IsNullOrEmpty(da.privateCreator))
            {
                var tag = da.tag.Substring(0, 4) + da.privateCreator;
                if (!privateCreatorMap.ContainsKey(tag))
                {
                    dds.Add((int)group, (int)privateCreatorNext, "LO", (object)da.privateCreator);
                    privateCreatorMap[tag] = privateCreatorNext++;
                }
                // The slot fills the high byte, while the low byte read from the tag stays
                // unchanged.
                element |= (ushort)(privateCreatorMap[tag] << 8);
            }
            // Content is chosen in this order: person names, then SQ items, then inline binary,
            // then values. Only the first match is used.
            if (da.PersonNames.Count > 0)
            {
                var s = new string[da.PersonNames.Count];
                foreach (var pn in da.PersonNames)
                {
                    var a = new string[] { "", "", "" };
                    if (pn.AlphabeticName != null)
                        a[0] = pn.AlphabeticName.ToDicomString();
                    if (pn.IdeographicName != null)
                        a[1] = pn.IdeographicName.ToDicomString();
                    if (pn.PhoneticName != null)
                        a[2] = pn.PhoneticName.ToDicomString();
                    // Components are joined with '=' and trailing separators are trimmed, so an
                    // alphabetic-only "A^B" becomes "A^B==" and then "A^B". The 1-based number
                    // decides the slot.
                    s[pn.number - 1] = (a[0] + "=" + a[1] + "=" + a[2]).TrimEnd('=');
                }
                o = s;
            }
            else if (vr == "SQ")
            {
                var dataSetCollection = new DicomDataSetCollection();
                foreach (var item in da.Items)
                {
                    var itemDataSet = new DicomDataSet();
                    dataSetCollection.Add(itemDataSet);
                    AddAttributes(item.Attributes, itemDataSet);
                }
                o = dataSetCollection;
            }
            else if (da.InlineBinary != null)
            {
                // Inline binary is added as raw bytes through the attribute constructor rather
                // than through the typed add used below.
                b = da.InlineBinary;
            }
            else if (da.Values.Count > 0)
            {
                switch (vr)
                {
                    case ("OW"):
                        var us = new ushort[da.Values.Count];
                        foreach (var value in da.Values)
                        {
                            // OW and OB values are parsed as decimal text, one element per
                            // numbered Value.
                            us[value.number - 1] = ushort.Parse(value.content);
                        }
                        o = us;
                        break;
                    case ("OB"):
                        var bytes = new byte[da.Values.Count];
                        foreach (var value in da.Values)
                        {
                            bytes[value.number - 1] = byte.Parse(value.content);
                        }
                        o = bytes;
                        break;
                    default:
                        // All other VRs are passed as strings, leaving conversion to dds.Add with
                        // the given VR.
                        var ss = new string[da.Values.Count];
                        foreach (var value in da.Values)
                            ss[value.number - 1] = value.content;
                        o = ss;
                        break;
                }
            }
            if (b != null)
            {
                dds.Add(new WelroVo.DicomAttribute(group, element, b, dds));
            }
            else
            {
                dds.Add((int)group, (int)element, vr, o);
            }
        }
    }
}
