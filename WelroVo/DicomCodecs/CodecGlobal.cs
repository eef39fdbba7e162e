/*
 * Keeps a process-wide registry that maps each codec operation (compress, decompress, import,
 * export) and upper-cased transfer syntax to the factory that handles it. The static constructor
 * builds the registry from a fixed set of built-in factories, and AddCodec can add more from an
 * assembly or assembly file at run time. Each lookup strips any '/' suffix from the syntax,
 * upper-cases it and reads the matching dictionary. The Get* methods turn the found factory into a
 * compressor, decompressor, importer or exporter. The registry dictionaries are shared static
 * state and are used without locking.
 */
using WelroVo.DicomCodecs;
using WelroVo.DicomUIDs;
using WelroVo.Enums;
using WelroVo.Internal;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;

namespace WelroVo.DicomCodecs
{
    /// <summary>
    /// A collection of static methods for managing DICOM codecs and services related to it.
    /// </summary>
    public static class CodecGlobal
    {
        /// <summary>
        /// Outer key is the operation and inner key is the upper-cased transfer syntax string; an
        /// entry present under one operation says nothing about the others.
        /// </summary>
        internal static readonly Dictionary<CodecOperation, Dictionary<string, CodecFactory>> CodecFactories =
                       new Dictionary<CodecOperation, Dictionary<string, CodecFactory>>();

        /// <summary>
        /// The four operations that the static constructor prepares dictionaries for and that
        /// RegisterCodec asks each factory about.
        /// </summary>
        internal static readonly CodecOperation[] Operations = new CodecOperation[]
            { CodecOperation.Compress, CodecOperation.Decompress,
CodecOperation.Import, CodecOperation.Export };
        private static bool initialized;
        static CodecGlobal()
        {
            // Setup where codecs are stored
            foreach (var codecOperation in Operations)
            {
                CodecFactories[codecOperation] = new Dictionary<string, CodecFactory>();
            }
            RegisterCodec(new JpegLosslessCodecFactory());
            RegisterCodec(new JpegBaselineCodecFactory());
            // The flag is read once, when the type is first used, so changing it afterwards does
            // not swap which JPEG-LS factory is registered.
            if (DicomGlobal.UseCharLSCodec)
            {
                RegisterCodec(new JpegLsCodecFactory());
            }
            else
            {
                RegisterCodec(new JpegLsMarkerCodecFactory());
            }
            RegisterCodec(new RleCodecFactory());
            // Registration order matters: a syntax reported by more than one factory ends up
            // mapped to the one registered last.
            RegisterCodec(new Jpeg2000CodecFactory2());
            RegisterCodec(new JpipCodecFactory());
            RegisterCodec(new Jpeg2000CodecFactory());
            RegisterCodec(new DocumentCodecFactory());
            RegisterCodec(new PgxCodecFactory());
            RegisterCodec(new TgaCodecFactory());
        }
        public static void RegisterCodec(CodecFactory codec)
        {
            foreach (var codecOperation in Operations)
            {
                // A null result means the factory takes no part in this operation and is skipped.
                var syntaxes = codec.SupportedTransferSyntaxes(codecOperation);
                if (syntaxes != null)
                {
                    foreach (var syntax in syntaxes)
                        CodecFactories[codecOperation][syntax.ToUpper()] = codec;
                }
            }
        }
        internal static void RegisterCodecType(Type type)
        {
            if (type.IsSubclassOf(typeof(CodecFactory)))
            {
                // Needs a public parameterless constructor; if there is none, or the class is
                // abstract, the call throws, and AddCodec's per-type catch logs it and carries on
                // with the next type.
                RegisterCodec(type.GetConstructor(new Type[0]).Invoke(new object[0]) as CodecFactory);
            }
        }
        private static CodecFactory FindCodecFactory
            (CodecOperation operation, string transferSyntax, bool throwIfMissing)
        {
            // A null syntax returns null even when throwIfMissing is set.
            if (transferSyntax == null)
                return null;
            EnsureInitialized();
            CodecFactory codecFactory = null;
            // Only the part before the first '/' is used as the key, so "1.2.3/abc" is looked up
            // as "1.2.3".
            transferSyntax = transferSyntax.ToUpper().Split(new char[] { '/' })[0];
            if (CodecFactories[operation].ContainsKey(transferSyntax))
            {
                codecFactory = CodecFactories[operation][transferSyntax];
            }

            // A missing factory is an error only for non-native syntaxes; for native ones the
            // method returns null so callers handle the raw data themselves.
            if (codecFactory == null && throwIfMissing && DicomHelpers.IsNonNativeSyntax(transferSyntax))
            {
                throw new DicomException(null, 62, transferSyntax);
            }
            return codecFactory;
        }
        static internal bool CanDecompress(Stream data, string transferSyntax)
        {
            // Passing false means an unregistered or native syntax never throws here.
            var codec = FindCodecFactory(CodecOperation.Decompress, transferSyntax, false);
            if (codec != null)
                return codec.CheckStart(data, transferSyntax);
            // With no factory there is nothing to check, so the data is treated as decodable.
            return true;
        }

        internal static bool CanDecompressSource(StreamSegment segment, string transferSyntax)
        {
            return CanDecompress(segment.BaseStream, transferSyntax);
        }
        /// <summary>
        /// Probes the stream against every decompression syntax of every registered factory and
        /// returns the first one whose start the factory accepts, or null when none match.
        /// </summary>
        static internal string FindDecompressibleSyntax(Stream data)
        {
            // A factory registered under several syntaxes appears once per key here, so it may be
            // probed more than once.
            foreach (var factory in CodecFactories[CodecOperation.Decompress].Values)
            {
                var ts = factory.SupportedTransferSyntaxes(WelroVo.Enums.CodecOperation.Decompress);
                foreach (var syntax in ts)
                {
                    if (factory.CheckStart(data, syntax))
                        return syntax;
                }
            }
            return null;
        }
        internal static IDecompressor GetDecompressor(CodecOperation operation, string transferSyntax, bool throwIfMissing, Stream data, DicomDataSet dataSet, int frame)
        {
            // Called before every lookup, so each Get* method loads the MPEG adapter before the
            // registry is consulted.
            DicomGlobal.LoadMpegAdapter();
            CodecFactory codecFactory = FindCodecFactory(operation, transferSyntax, throwIfMissing);
            if (codecFactory == null)
            {
                return null;
            }
            // The caller's syntax string is handed on as given, not the trimmed and upper-cased
            // key used for the lookup.
            return codecFactory.Decompressor(transferSyntax, data, dataSet, frame);
        }
        internal static ICompressor GetCompressor(CodecOperation operation, string transferSyntax, bool throwIfMissing)
        {
            DicomGlobal.LoadMpegAdapter();
            CodecFactory codecFactory = FindCodecFactory(operation, transferSyntax, throwIfMissing);
            if (codecFactory == null)
            {
                return null;
            }
            return codecFactory.Compressor(transferSyntax);
        }
        internal static IImporter GetImporter(string transferSyntax, bool throwIfMissing)
        {
            DicomGlobal.LoadMpegAdapter();
            CodecFactory codecFactory = FindCodecFactory(CodecOperation.Import, transferSyntax, throwIfMissing);
            if (codecFactory == null)
            {
                return null;
            }
            return codecFactory.Importer(transferSyntax);
        }
        internal static IExporter GetExporter(string transferSyntax, bool throwIfMissing)
        {
            DicomGlobal.LoadMpegAdapter();
            CodecFactory codecFactory = FindCodecFactory(CodecOperation.Export, transferSyntax, throwIfMissing);
            if (codecFactory == null)
            {
                return null;
            }
            return codecFactory.Exporter(transferSyntax);
        }
        /// <summary>
        /// Scans every loadable class in the assembly and registers those derived from
        /// CodecFactory; failures are logged, not thrown.
        /// </summary>
        public static void AddCodec(Assembly Assembly)
        {
            Logger.LogMessage(null, LogLevel.L_CODEC, "Doing " + Assembly);
            try
            {
                Type[] types = null;
                try
                {
                    types = Assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // On a partial load the exception still carries the types that did load, with
                    // null entries for the ones that failed, hence the null check below.
                    types = ex.Types;
                }
                foreach (var type in types)
                {
                    // The try is per type, so one bad type does not stop the rest from being
                    // registered.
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
        public static void AddCodec(string AsemblyFilename)
        {
            Logger.LogMessage(null, LogLevel.L_CODEC, "Loading file: " + AsemblyFilename);
            try
            {
                AddCodec(Assembly.LoadFrom(AsemblyFilename));
            }
            catch (Exception ex)
            {
                LogException(ex);
                // Assembly loading often wraps the real cause, so the inner exception is logged as
                // well.
                if (ex.InnerException != null) LogException(ex.InnerException);
            }
        }
        static void EnsureInitialized()
        {
            Type type = typeof(CodecGlobal);
            bool lockTaken = false;
            try
            {
                // Locks on the CodecGlobal type object and sets the flag once; the registry itself
                // is already filled by the static constructor before this can run.
                Monitor.Enter(type, ref lockTaken);
                if (initialized)
                    return;
                initialized = true;
            }
            finally
            {
                if(lockTaken)
                    Monitor.Exit(type);
            }
        }
        static internal void LogException(Exception exception)
        {
            StringBuilder sBuilder = new StringBuilder();
            // The headline is added without a line break, so the first loader message follows it
            // on the same line.
            sBuilder.Append(string.Format("Error in AddCodec: {0} from {1}", exception.Message, exception.GetType()));
            if (exception is ReflectionTypeLoadException)
            {
                foreach (Exception loaderException in (exception as ReflectionTypeLoadException).LoaderExceptions)
                {
                    sBuilder.AppendLine("LoaderException is " + loaderException.Message);
                }
            }
            Logger.LogMessage(null, LogLevel.L_CODEC, sBuilder.ToString());
        }
        /// <summary>
        /// Return an array of strings with the supported Transfer Syntax.
        /// </summary>
        /// <param name="IncludeOnlyCompress">If true include in the list only Transfer Syntax that can be used for compress.</param>
        /// <param name="IncludeOnlyDecompress">If true include in the list only Transfer Syntax that can be used for decompress.</param>
        public static string[] AvailableTransferSyntaxes(bool IncludeOnlyCompress, bool IncludeOnlyDecompress)
        {
            EnsureInitialized();
            // The three native syntaxes are always listed, whatever the flags are.
            List<string> syntaxes = new List<string>
            {
                (string)TransferSyntaxes.ImplicitVRLittleEndian,
                (string)TransferSyntaxes.ExplicitVRLittleEndian,
                (string)TransferSyntaxes.ExplicitVRBigEndian
            };
            if (!IncludeOnlyDecompress)
            {
                foreach (var s in CodecFactories[CodecOperation.Compress].Keys)
                {
                    // Keys that do not parse as valid UIDs are left out of the result.
                    if (DicomHelpers.TryValidateUid(UidString.FromString(s)))
                        syntaxes.Add(s);
                }
            }
            if (!IncludeOnlyCompress)
            {
                foreach (var s in CodecFactories[CodecOperation.Decompress].Keys)
                {
                    if (DicomHelpers.TryValidateUid(UidString.FromString(s)))
                    {
                        if (!syntaxes.Contains(s))
                            syntaxes.Add(s);
                    }
                }
            }
            // When both flags are true neither loop above has run; the recursive call returns the
            // native syntaxes plus the valid compression keys, and each of those that also has a
            // decompression entry is appended.
            if (IncludeOnlyCompress && IncludeOnlyDecompress)
            {
                foreach (var t in AvailableTransferSyntaxes(true, false))
                {
                    if (CodecFactories[CodecOperation.Decompress].ContainsKey(t))
                        syntaxes.Add(t);
                }
            }
            return syntaxes.ToArray();
        }

        public static void Decompress(Stream CompressedData,  Array DestinationData, Size Size, 
    int Bits, int Planes, string TransferSyntax)
        {
            DicomDataSet dataSetImage = new DicomDataSet()
            {
                { Keyword.BitsAllocated ,(Bits + 7) / 8 * 8 },
                { Keyword.BitsStored ,Bits },
                { Keyword.HighBit, Bits -1 },
                { Keyword.SamplesPerPixel, Planes },
                { Keyword.Rows , Size.Height },
                { Keyword.Columns , Size.Width },
            };

            // Frame 1 is requested, and true makes an unregistered non-native syntax throw here
            // rather than returning null.
            var dec = CodecGlobal.GetDecompressor(CodecOperation.Decompress, TransferSyntax, true, CompressedData, dataSetImage, 1);
            // The same dataset and stream go to both the factory and the arguments, so the
            // decompressor sees the size and bit layout built above.
            DecompressionArguments decompressionArguments = new DecompressionArguments
                (dataSetImage, CompressedData, DestinationData, TransferSyntax, null, 1);
            dec.Decompress(decompressionArguments);
        }

    }

}
