/*
 * Keeps a process-wide registry that maps each codec operation (compress, decompress, import,
 * export) and upper-cased transfer syntax to the CodecFactory that handles it, and hands out
 * compressors, decompressors, importers and exporters from it. The static constructor fills the
 * registry with the built-in factories and then tries an optional adapter assembly; callers can
 * add more factories with AddCodec or RegisterCodec. Every lookup goes through GetFactory, which
 * normalizes the syntax the same way registration does, so matching ignores case. Later
 * registrations overwrite earlier ones, so the factory registered last for a syntax is the one
 * used.
 */
using WelroVo.Enums;
using WelroVo.Internal;

using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Threading;

namespace WelroVo.DicomCodecs
{
    /// <summary>
    /// Codec registration and usage.
    /// </summary>
    public static class CodecGlobal
    {
        #region Static members

        #region Declarations
        //Inner dictionary is indexed on TransferSyntax
        internal static Dictionary<CodecOperation, Dictionary<string, CodecFactory>> FactoriesByOperation =
            new Dictionary<CodecOperation, Dictionary<string, CodecFactory>>();
        /// <summary>
        /// Registration walks these operations, and the constructor creates one inner dictionary
        /// for each; an operation left out here has no dictionary, so indexing FactoriesByOperation
        /// with it would throw KeyNotFoundException.
        /// </summary>
        internal static CodecOperation[] Operations = new CodecOperation[] 
            {CodecOperation.Compress, CodecOperation.Decompress, CodecOperation.Import, CodecOperation.Export};
        #endregion
        #region Class constructor
        /// <summary>
        /// Loads the built-in codecs and attempts to load optional (external) codecs.
        /// </summary>
        static CodecGlobal()
        {
            // The inner dictionaries must exist before any RegisterCodec call, because
            // RegisterCodec indexes FactoriesByOperation[operation] directly and never creates
            // entries.
            foreach (CodecOperation codecOperation in Operations)
                {
                FactoriesByOperation[codecOperation] = new Dictionary<string, CodecFactory>();
                }
            // Order matters: where two built-in factories report the same syntax for an operation,
            // the one registered further down replaces the earlier one.
            RegisterCodec(new JpegLosslessCodecFactory());
            RegisterCodec(new JpegCodecFactory());
            RegisterCodec(new JpegLsCodecFactory());
            RegisterCodec(new RleCodecFactory());
            RegisterCodec(new J2kCodecFactory());
            RegisterCodec(new JpipCodecFactory());
            RegisterCodec(new Jpeg2000CodecFactory());
            RegisterCodec(new DocumentCodecFactory());
            RegisterCodec(new PgxCodecFactory());
            RegisterCodec(new TgaCodecFactory());
            // Failures while loading the optional adapter are only logged; an exception escaping a
            // static constructor would make the whole class unusable through
            // TypeInitializationException.
            try
                {
                Assembly asm = DicomUtilities.LoadPlatformAssembly("MpegLibraryLocation", "FFmpeg.Adapter.x86.45.dll", "FFmpeg.Adapter.x64.45.dll", "FFmpeg", false);
                if (asm != null)
                    {
                    // The as-cast yields null for an object that is not a CodecFactory, and such
                    // an object is dropped. Because it is registered after all built-ins, the
                    // adapter overrides them for any syntax it also claims.
                    CodecFactory codecFactory = asm.CreateInstance("FFmpeg.Adapter.MpegFactory") as CodecFactory;
                    if (codecFactory != null)
                        {
                        RegisterCodec(codecFactory);
                        }
                    }
                else
                        Logger.Log(null, LogLevel.L_WARN, "MPEG Adapter DLL not found");
                }
            catch (Exception e)
                {
                Logger.LogException(null, e, "Error loading FFmpeg adapter");
                }
        }
        #endregion
        #region RegisterCodec
        /// <summary>
        /// Registers a codec object instance. The codec will replace any
        /// existing codec already registered for each specific DICOM transfer syntax.
        /// </summary>
        public static void RegisterCodec(CodecFactory codec)
        {
            foreach (CodecOperation codecOperation in Operations)
                {
                string[] transferSyntaxes = codec.SupportedTransferSyntaxes(codecOperation);
                // A null array means the factory does not take part in this operation, so the
                // operation is skipped.
                if (transferSyntaxes == null)
                    continue;
                foreach (string transferSyntax in transferSyntaxes)
                    {
                    // Keys are upper-cased, and GetFactory upper-cases its input too, so lookups
                    // ignore case; the indexer overwrites an existing factory for the key instead
                    // of throwing on a duplicate.
                    FactoriesByOperation[codecOperation][transferSyntax.ToUpper()] = codec;
                    }
                }
            }
        #endregion
        internal static void RegisterCodecType(Type type)
        {
            // Types that are not CodecFactory subclasses are ignored, which lets AddCodec pass
            // every class of an assembly through here.
            if (!type.IsSubclassOf(typeof (CodecFactory)))
                return;
            // GetConstructor with an empty type array finds only a public parameterless
            // constructor; when there is none it returns null, the Invoke call throws, and
            // AddCodec catches and logs that for this type alone.
            RegisterCodec(type.GetConstructor(new Type[0]).Invoke(new object[0]) as CodecFactory);
        }

        /// <summary>
        /// Finds the codec associated with a specific transfer syntax.
        /// </summary>
        private static CodecFactory GetFactory(CodecOperation operation, string transferSyntax, bool throwIfMissing)
        {
            CodecFactory codecFactory = null;
            // A null syntax yields null without throwing, even when throwIfMissing is set.
            if (transferSyntax != null)
                {
                EnsureInitialized();
                // Only the part before the first slash becomes the key: "abc/def" becomes
                // "ABC/DEF" and then "ABC".
                transferSyntax = transferSyntax.ToUpper().Split(new char[] {'/'})[0];
                // When nothing matches, an exception is raised only if the caller asked for one
                // and DicomUtilities classes the syntax as non-standard; otherwise the result
                // stays null.
                if (FactoriesByOperation[operation].ContainsKey(transferSyntax))
                    codecFactory = FactoriesByOperation[operation][transferSyntax];
                else if (throwIfMissing && DicomUtilities.IsNonStandardSyntax(transferSyntax))
                    throw new DicomException((DicomDataCodec)null, 62, transferSyntax);
                }
            return codecFactory;
            }

        #region ICodec implementation
        #region Decompress

        /// <summary>
        /// Checks whether the stream starts as expected for the described format.
        /// </summary>
        internal static bool CanDecompress(Stream stream, string transferSyntax)
        {
            CodecFactory codecFactory = GetFactory(CodecOperation.Decompress, transferSyntax, false);
            if (codecFactory != null)
                return codecFactory.CheckStart(stream, transferSyntax);
            // With no decompressor registered for the syntax, the stream is accepted without any
            // check.
            return true;
            }

        /// <summary>
        /// Checks whether the stream starts as expected for the described format.
        /// </summary>
        internal static bool CanDecompress(StreamView view, string transferSyntax)
        {
            return CanDecompress(view.BaseStream, transferSyntax);
            }

        internal static string DetectTransferSyntax(Stream stream)
        {
            // A factory registered for several syntaxes appears once per syntax in Values, so its
            // checks can repeat. The first syntax whose CheckStart succeeds wins, following the
            // dictionary's enumeration order; null means no registered decompressor recognized the
            // stream.
            foreach (CodecFactory codecFactory in FactoriesByOperation[CodecOperation.Decompress].Values)
                {
                string[] formats = codecFactory.SupportedTransferSyntaxes(CodecOperation.Decompress);
                // These are the factory's own strings, so the returned syntax keeps the factory's
                // casing rather than the upper-cased registry key.
                foreach (string format in formats)
                    {
                    if (codecFactory.CheckStart(stream, format))
                        return format;
                    }
                }
            return null;
            }

        /// <summary>
        /// The lookup uses the dictionary of the given operation, while the factory receives the
        /// caller's full syntax string, including any part after a slash.
        /// </summary>
        internal static IDecompressor GetDecompressor(CodecOperation operation, string transferSyntax, bool throwIfMissing, Stream stream, DicomDataSet dataSet, int frame)
        {
            CodecFactory codecFactory = GetFactory(operation, transferSyntax, throwIfMissing);
            if (codecFactory != null)
                return codecFactory.Decompressor(transferSyntax, stream, dataSet, frame);
            return null;
            }
        #endregion

        /// <summary>
        /// Returns null whenever GetFactory finds no factory without throwing; the unnormalized
        /// syntax string goes to the factory.
        /// </summary>
        internal static ICompressor GetCompressor(CodecOperation operation, string transferSyntax, bool throwIfMissing)
        {
            CodecFactory codecFactory = GetFactory(operation, transferSyntax, throwIfMissing);
            if (codecFactory != null)
                return codecFactory.Compressor(transferSyntax);
            return null;
            }

        internal static IImporter GetImporter(string transferSyntax, bool throwIfMissing)
        {
            CodecFactory codecFactory = GetFactory(CodecOperation.Import, transferSyntax, throwIfMissing);
            if (codecFactory != null)
                return codecFactory.Importer(transferSyntax);
            return null;
            }

        /// <summary>
        /// Mirrors GetImporter against the Export dictionary; null means no exporter is registered
        /// for the syntax.
        /// </summary>
        internal static IExporter GetExporter(string transferSyntax, bool throwIfMissing)
        {
            CodecFactory codecFactory = GetFactory(CodecOperation.Export, transferSyntax, throwIfMissing);
            if (codecFactory != null)
                return codecFactory.Exporter(transferSyntax);
            return null;
            }

        #endregion

        #region Registration

        /// <summary>
        /// Registers every codec factory class found in the given assembly.
        /// </summary>
        /// <param name="Assembly">Assembly containing the codec factories.</param>
        public static void AddCodec(Assembly Assembly)
        {
            // The ?. lets a null assembly still be logged; GetTypes then throws, and the outer
            // catch logs that.
            Logger.Log(null, LogLevel.L_CODEC, "Doing " + Assembly?.ToString());
            try
                {
                Type[] types;
                try
                    {
                    types = Assembly.GetTypes();
                    }
                catch (ReflectionTypeLoadException ex)
                    {
                    // When some types fail to load, ex.Types still holds the loaded ones with null
                    // entries for the failures, which is why the loop checks for null.
                    types = ex.Types;
                    }
                foreach (Type type in types)
                    {
                    // Each type has its own try, so one failing type does not stop registration of
                    // the rest.
                    try
                        {
                        if (type != null && type.IsClass)
                            RegisterCodecType(type);
                        }
                    catch (Exception ex)
                        {
                        LogException(ex);
                        }
                    }
                }
            catch (Exception ex)
                {
                LogException(ex);
                }
        }

        /// <summary>
        /// The main external interface for the registration function. Use this in cases where your
        /// codec is implemented in a seperate DLL, in which case you'll only pass the name of your assembly.
        /// </summary>
        /// <param name="AsemblyFilename">File name for codec assembly.</param>
        public static void AddCodec(string AsemblyFilename)
        {
            Logger.Log(null, LogLevel.L_CODEC, "Loading file: " + AsemblyFilename);
            try
                {
                // Load and registration errors are logged, not thrown; any inner exception is
                // logged as a second entry.
                AddCodec(Assembly.LoadFrom(AsemblyFilename));
                }
            catch (Exception ex)
                {
                LogException(ex);
                if (ex.InnerException != null)
                    LogException(ex.InnerException);
            }
        }
    #endregion

        #region ICodec implementation

        /// <summary>
        /// Takes a lock on the CodecGlobal type object and sets the initialized flag on the first
        /// call; later calls see the flag and return. The registry itself is filled by the static
        /// constructor, which the runtime runs before any static member of the class is used.
        /// </summary>
        private static void EnsureInitialized()
        {
            Type obj = typeof (CodecGlobal);
            bool lockTaken = false;
            try
                {
                Monitor.Enter(obj, ref lockTaken);
                if (initialized)
                    return;
                initialized = true;
                }
            finally
                {
                // The lockTaken flag makes the finally block release only a lock that was actually
                // acquired.
                if (lockTaken)
                    Monitor.Exit(obj);
                }
            return;
            }

        #endregion

        private static bool initialized = false;
        internal static void LogException(Exception exception)
        {
            string str = "Error in AddCodec: " + exception.Message + " (from " + exception.GetType()?.ToString() + ")";
            // Each loader exception's message is appended on its own CRLF-separated line, so the
            // individual type-load failures show up in the single log entry.
            if (exception is ReflectionTypeLoadException)
                {
                foreach (Exception loaderException in (exception as ReflectionTypeLoadException).LoaderExceptions)
                    str = str + "\r\nLoaderException is " + loaderException.Message;
                }
            Logger.Log(null, LogLevel.L_CODEC, str);
            }

        /// <summary>
        /// Returns a string array that names the transfer syntaxes for which there are codecs.
        /// </summary>
        public static string[] AvailableTransferSyntaxes(bool IncludeOnlyCompress, bool IncludeOnlyDecompress)
        {
            EnsureInitialized();
            List<string> stringList = new List<string>();
            // The three uncompressed syntaxes are always listed first, whatever the flags.
            stringList.Add((string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
            stringList.Add((string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
            stringList.Add((string)DicomUIDs.TransferSyntaxes.ExplicitVRBigEndian);
            if (!IncludeOnlyDecompress)
                {
                foreach (string current in FactoriesByOperation[CodecOperation.Compress].Keys)
                    {
                    // Only keys that parse as valid UIDs are listed, so factories registered under
                    // other names are left out.
                    if (DicomUtilities.IsUidValid(DicomUid.FromString(current)))
                        {
                        stringList.Add(current);
                        }
                    }
                }
            if (!IncludeOnlyCompress)
                {
                foreach (string current in FactoriesByOperation[CodecOperation.Decompress].Keys)
                    {
                    // Decompress keys already in the list are skipped, so a syntax with both a
                    // compressor and a decompressor appears once.
                    if (DicomUtilities.IsUidValid(DicomUid.FromString(current)) && !stringList.Contains(current))
                        {
                        stringList.Add(current);
                        }
                    }
                }
            // With both flags true neither loop above runs. The recursive call with (true, false)
            // returns the base syntaxes plus the valid compress keys, and only those that also
            // have a decompress factory are appended. For example, compress keys {A, B} and
            // decompress keys {B} give the base three followed by B, as long as the base syntaxes
            // have no decompress factories.
            if (IncludeOnlyCompress & IncludeOnlyDecompress)
                {
                foreach (string str in AvailableTransferSyntaxes(true, false))
                    {
                    if (FactoriesByOperation[CodecOperation.Decompress].ContainsKey(str))
                        stringList.Add(str);
                    }
                }
            return stringList.ToArray();
            }


        /// <summary>
        /// Decompresses CompressedData according to the specified parameters.
        /// Planar configuration is generated with the values in the variables.
        /// </summary>
        /// <param name="CompressedData">Stream containing the data.</param>
        /// <param name="DestinationData">Multidimensional array of an appropriate output format.</param>
        /// <param name="Size">the width and height dimensions of the image.</param>
        /// <param name="Bits">The actual data bits per sample.</param>
        /// <param name="Planes">The intended number of planes.</param>
        /// <param name="TransferSyntax">The transfer syntax (decompress format) used.</param>
        public static void Decompress(Stream CompressedData, Array DestinationData, Size Size, int Bits, int Planes, string TransferSyntax)
        {
            // A minimal data set is built from the parameters alone, carrying bit depth, sample
            // count and dimensions, so no DICOM file is needed.
            DicomDataSet attributes = new DicomDataSet();
                // BitsAllocated rounds Bits up to whole bytes: Bits = 12 gives (12 + 7) / 8 * 8 =
                // 16, while Bits = 8 stays 8. HighBit is Bits - 1, so 11 for 12-bit data.
                attributes.Add(Keyword.BitsAllocated, (Bits + 7) / 8 * 8);
                attributes.Add(Keyword.BitsStored, Bits);
                attributes.Add(Keyword.HighBit, Bits - 1);
                attributes.Add(Keyword.SamplesPerPixel, Planes);
                attributes.Add(Keyword.Rows, Size.Height);
                attributes.Add(Keyword.Columns, Size.Width);

            // The decompressor is requested with throwIfMissing set and frame 1. The same data set
            // is given both to the factory and to the decompression arguments.
            IDecompressor decompressor = GetDecompressor(CodecOperation.Decompress, TransferSyntax, true, CompressedData, attributes, 1);
            DecompressionArguments args = new DecompressionArguments(attributes, CompressedData, DestinationData, TransferSyntax, null, 1);
            decompressor.Decompress(args);
            }
        #endregion
        }
    }
