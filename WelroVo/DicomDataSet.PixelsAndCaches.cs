namespace WelroVo;

using System;
using System.Collections.Generic;
using System.IO;
using System.Web.Http;
using System.Collections;
using System.Net.Http;
using System.Net.Http.Formatting;
using System.Drawing;
using System.Linq;
using WelroVo.DicomCodecs;
using WelroVo.Enums;
using WelroVo.Internal;
using Exception = System.Exception;
/// <summary>
///     The main class for accessing and manipulating DICOMdataSets.
/// </summary>
/// <remarks>
///     <para>
///         Instances of the <see cref="DicomDataSet" /> class access and manipulate data sets containing
///         <b>Dicom</b> messages.
///     </para>
///     <para>
///         <p mime-type="text/x-csrc">
///             DicomDataSet dataSet;
///             int index;
///             index = dataSet.Add(0x0008, 0x0008, "ORIGINAL\\PRIMARY\\AXIAL");
///             // add a value
///             Console.Write(dataSet[0x0008, 0x0008]);   // will print: ORIGINAL\PRIMARY\AXIAL
///             Console.Write(dataSet[index].Value);      // will print: ORIGINAL\PRIMARY\AXIAL
///         </p>
///     </para>
///     <para>
///         If a <c>FileName</c> is supplied in the constructor (or by assignment to the <c>FileName</c> property) then the
///         file is automatically opened for access.
///     </para>
///     <para>
///         <p mime-type="text/x-csrc">
///             // assume adicomfilenamed "CT000001"
///             DicomDataSet dataSet = new DicomDataSet("CT000001");
///             Console.Write(dataSet[0x0008, 0x0020].Value);
///         </p>
///     </para>
/// </remarks>
public partial class DicomDataSet : IEnumerable<DicomAttribute>, IDisposable
{
    /// <summary>
    ///     Converts an overlay into a simplified representation as a multi-plane representation.
    /// </summary>
    public void SimplifyOverlays()
    {
        DecompressPixels(true);
    }

    /// <summary>
    ///     Gets or sets the uncompressed form of the image.  Assuming the dataset is uncompressed, gets an array
    ///     containing
    ///     the pixel data.  This can be inefficient as Dicom can carry many different pixel representations (byte,
    ///     signed byte,
    ///     word, signed word, float etc).  Setting the array will cause the pixel data in the dataset to be overwritten
    ///     with
    ///     the new values, it is usual though for the other attributes affecting the pixel data that define the image size,
    ///     depth etc
    ///     to be also reset if the image size is changing.
    /// </summary>
    public Array RawPixels
    {
        // This returns null when the dataset holds no pixel data.
        get => Pixels?.GetFrameArrays(this);
        set
        {
            // The new pixel attribute is built as implicit VR little endian, whatever the
            // dataset's current transfer syntax.
            Add(new DicomAttribute(this,
                PixelDataProvider.CreateFromObject(value, DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian, this, false)));
            // Photometric interpretation is set to RGB only when there are three planes. In every
            // other case the existing value is left as it was.
            if (Planes == 3)
                Add(Keyword.PhotometricInterpretation, "RGB");
        }
    }

    /// <summary>
    /// Provides a stream of pixel data for the specified frame
    /// </summary>
    /// <param name="Frame"></param>
    /// <returns></returns>
    public Stream GetPixelStream(int Frame)
    {
        try
        {
            // Only fragmented frame data yields a stream. Any other pixel form, or an error while
            // opening the frame, gives null, and the error is logged rather than thrown.
            if ((object)Pixels is FragmentedFrames m)
                return m.OpenFrameStream(Frame, this);
        }
        catch (Exception e)
        {
            Logger.LogMessage(null, LogLevel.L_ERROR, "Error getting pixel stream- " + e.Message);
        }

        return null;
    }
    /// <summary>
    /// Provide a way to overide the look-up of configuration settings
    /// </summary>
    public Dictionary<string, object> Overrides
    {
        get => overrideValues;
        set => overrideValues = value;
    }

    /// <summary>
    ///     Copies one dataset to another.
    /// </summary>
    protected void CopyFrom(DicomDataSet source)
    {
        // Only the reference to the attribute collection is assigned. Both datasets then share one
        // collection, so a change through either is seen by the other.
        attributes = source.attributes;
        SetTransferSyntax(source.transferSyntax);
    }

    /// <summary>
    /// Gets a color from a CIELab, an RGB or a grayscale attribute, tried in that order,
    /// or the supplied default when none of them has a value.
    /// </summary>
    /// <returns></returns>
    internal Color GetPaletteColor(Keyword labKeyword, Keyword rgbKeyword, Keyword grayKeyword, Color def)
    {
        ushort r, g, b;
        // Lab takes priority over RGB, and RGB over grey. The first attribute that has a value
        // wins even if the later ones are also present.
        if (this[labKeyword].ExistsWithValue)
        {
            ushort[] theLab = this[labKeyword].ReadUInt16Array();
            float[] labF = new float[theLab.Length];
            // Lab values arrive as 16-bit integers. L* is scaled to 0..100, so 65535 / 655.35 =
            // 100.
            labF[0] = theLab[0] / 655.35F;
            // a* and b* are centred on 32896, which maps to 0. 0 gives -128 and 65535 gives (65535
            // - 32896) * 128 / 32896 ≈ 127.
            labF[1] = (theLab[1] - 32896) * 128F / 32896F;
            labF[2] = (theLab[2] - 32896) * 128F / 32896F;
            int[] rgb = DicomGlobal.ColourConverter.CIELabToRGB(labF);
            r = (ushort)rgb[0];
            g = (ushort)rgb[1];
            b = (ushort)rgb[2];
        }
        else if (this[rgbKeyword].ExistsWithValue)
        {
            // At least three values are read here. A shorter array would throw.
            ushort[] p = this[rgbKeyword].ReadUInt16Array();
            r = p[0];
            g = p[1];
            b = p[2];
        }
        else if (this[grayKeyword].ExistsWithValue)
        {
            // A single grey value is copied to all three channels to give a neutral colour.
            ushort grey = this[grayKeyword].ReadUInt16();
            r = grey;
            b = grey;
            g = grey;
        }
        else
        {
            return def;
        }

        // 16-bit channel values are reduced to 8 bits by dividing by 256, so 65535 becomes 255 and
        // 255 becomes 0. Alpha is always fully opaque.
        return System.Drawing.Color.FromArgb(255, r / 256, g / 256, b / 256);
    }

    /// <summary>
    ///     Used to give the data set an internal identifier that can be used to identify it as unique within a
    ///     single process.
    /// </summary>
    internal string InternalID => "#" + instanceId.ToString() + "#";

    internal void SetColorModel(bool monochrome)
    {
        if (monochrome)
        {
            // Monochrome sets one sample per pixel. The colour branch below sets three samples and
            // also sets the planar configuration.
            Add(Keyword.PhotometricInterpretation, "MONOCHROME2");
            Add(Keyword.SamplesPerPixel, 1);
        }
        else
        {
            Add(Keyword.PhotometricInterpretation, "RGB");
            Add(Keyword.SamplesPerPixel, 3);
            SetPlanarConfiguration(0);
        }
    }

    /// <summary>
    ///     Disposes of the instance of <see cref="DicomDataSet" />.
    /// </summary>
    /// <remarks>
    ///     Releases all resources.
    /// </remarks>
    public virtual void Dispose()
    {
        try
        {
            // The steps run in order inside one try. If one of them throws, the remaining releases
            // and the attribute clear are skipped, and the exception is logged, not rethrown.
            if (OurFileStream != null) OurFileStream.Dispose();

            if (Pixels != null) Pixels.Dispose();
            if (DataStream != null) DataStream.Dispose();
            // Clearing the caches after the streams are disposed still works, because ClearCaches
            // returns early when Pixels is null and otherwise only releases pixels.
            Decompressors = null;
            ClearCaches();
            attributes.Clear();
        }
        catch (Exception e)
        {
            Logger.LogException(null, e, "Error disposing DicomDataSet");
        }
    }

    /// <summary>
    ///     Removes all <b>Private</b> attributes from the dataset.
    /// </summary>
    /// <remarks>
    ///     When <paramref name="deep" /> is set, the items of sequences are processed recursively instead of the
    ///     sequences themselves being checked.
    /// </remarks>
    public void RemovePrivateAttributes(bool deep = false)
    {
        lock (syncRoot)
        {
            // The loop walks backwards so that removing an attribute does not shift the indexes
            // still to be visited.
            for (int j = Count - 1; j >= 0; j--)
            {
                DicomAttribute a = this[j];
                // The VR is compared as two ASCII characters packed into one int ('S' in the high
                // byte, 'Q' in the low byte). In deep mode a sequence attribute is never removed
                // itself; only the private attributes inside its items are.
                if (deep && a.VRType == ('S' << 8 | 'Q'))
                {
                    if (a.Value is DicomDataSetCollection ddsc)
                    {
                        foreach (DicomDataSet z in ddsc) z.RemovePrivateAttributes(true);
                    }
                }
                else if (a.IsPrivate)
                    Remove(a._Group, a._Element);
            }
        }
    }

    /// <keywords internal="true" />
    internal void RemoveMatchingAttributes(bool newVal)
    {
        // Removes the overlay attributes (groups 0x6000 to 0x601F): with newVal all of them,
        // otherwise those of the overlays that hold their own Overlay Data.
        ElementFilter filter = new ElementFilter { IncludeAll = newVal, Owner = this };
        IEnumerable<Keyword> overlayKeywords = from at in this
            where filter.Include(at)
            select at.KeywordCode;
        // ToList materialises the matching keywords before any removal, because removing while the
        // query is still enumerating the dataset would change the collection under it.
        foreach (Keyword k in overlayKeywords.ToList())
        {
            Remove(k);
        }
    }

    /// <summary>
    ///     Removes all of the attributes in the dataset.
    /// </summary>
    public void Clear()
    {
        // Only the attributes are removed. Open file or data streams are not released here.
        attributes.Clear();
    }

    /// <summary>
    ///     <para>
    ///         Sets the <b>default</b> level of validation checks that will normally be applied to any instance of
    ///         <see cref="DicomDataSet" />.
    ///     </para>
    ///     <para>
    ///         This static property initializes the <c>ValidationTypes</c> property of all <i>new</i> instances of
    ///         <see cref="DicomDataSet" />.  Changing this property has no effect on existing <see cref="DicomDataSet" />
    ///         instances.
    ///     </para>
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         Using the code
    ///         <p mime-type="text/x-csrc">
    ///             DicomDataSet.DefaultValidationTypes =
    ///             ValidationTypes.AllVRDefinitions | ValidationTypes.DataLength;
    ///         </p>
    ///         <i>all</i> the new <see cref="DicomDataSet" /> instances created in this process will validate VR against the
    ///         DICOM specification and also check the data length of added attributes.
    ///     </para>
    ///     <para>
    ///         Values for the different attributes are defined in <see cref="ValidationTypes" />.
    ///     </para>
    ///     <para>
    ///         <b>Impacts on performance</b>
    ///     </para>
    ///     <para>
    ///         The greater the volume of validation requested the lower the performance.
    ///         Turning on only the rules that you need will clearly considerably increase the performance.
    ///     </para>
    /// </remarks>
    public static ValidationTypes DefaultValidationTypes
    {
        get => defaultValidationTypes;
        set => defaultValidationTypes = value;
    }

    /// <summary>
    /// This is true only when every flag in VT is set on this instance. Passing no flags always
    /// gives true.
    /// </summary>
    internal bool HasValidationType(ValidationTypes VT) => (ValidationTypes & VT) == VT;

    /// <summary>
    ///     <para>
    ///         Sets the <b>default</b> validation options that will normally be applied to any instance of
    ///         <see cref="DicomDataSet" />.
    ///     </para>
    ///     <para>
    ///         This static property initializes the <c>ValidationOptions</c> property of all <i>new</i> instances of
    ///         <see cref="DicomDataSet" />.  Changing this property has no effect on existing <see cref="DicomDataSet" />
    ///         instances.
    ///     </para>
    /// </summary>
    /// <remarks>
    ///     <para>
    ///         Using the code
    ///         <p mime-type="text/x-csrc">
    ///             DicomDataSet.DefaultValidationOptions =
    ///             ValidationOptions.CorrectVR;
    ///         </p>
    ///         the new dataset will validate VR against the DICOM specification correcting them to the correct value as is
    ///         possible.
    ///     </para>
    /// </remarks>
    public static ValidationOptions DefaultValidationOptions
    {
        get => defaultValidationOptions;
        set => defaultValidationOptions = value;
    }

    /// <summary>
    ///     Gets/sets the level of caching to be applied when the data is read
    /// </summary>
    /// <remarks>
    ///     Setting this property affects the internal state of caching dataset values.
    /// </remarks>
    public CacheTypes CacheMode
    {
        get => cacheMode;
        set
        {
            // Every change is logged at command-info level before the mode is stored.
            Logger.LogMessage(null, LogLevel.L_CACHE, Identifer + "CacheMode = " + value);
            cacheMode = value;
        }
    }

    /// <summary>
    ///     Clears all of the data caches that are used by the engine when reading elements from the dataset.
    /// </summary>
    /// <remarks>
    ///     Using this method releases memory that may be allocated in caching the results of reads from the dataset.
    ///     However, this method has a performance impact if used too frequently.
    /// </remarks>
    public void ClearCaches()
    {
        ClearCaches(CacheTypes.All);
    }

    /// <summary>
    ///     Clears the different types of caching that supported by the dataset class.
    /// </summary>
    public void ClearCaches(CacheTypes Types)
    {
        // With no pixel data there is nothing cached to release, so both flags are ignored.
        if (Pixels == null) return;

        // Either pixel-data or compressed-data caching causes the pixels to be released. Other
        // cache flags have no effect here.
        if (Types.HasFlag(CacheTypes.PixelData) || Types.HasFlag(CacheTypes.CompressedData)) ReleasePixels();
    }
}
