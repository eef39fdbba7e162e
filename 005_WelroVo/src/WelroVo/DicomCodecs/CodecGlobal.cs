/*
 * Keeps a static registry that maps each codec operation (compress, decompress, import, export) to
 * a table from upper-cased transfer syntax to the factory that handles it. The static constructor
 * creates the tables, registers the built-in factories, and adds the FFmpeg adapter's factory when
 * that assembly loads. AddCodec adds further factories found by reflection in other assemblies.
 * Lookups go through GetFactory, which normalises the syntax and returns null or throws when no
 * factory is found; the Create methods then ask the chosen factory for a decompressor, compressor,
 * importer or exporter. AvailableTransferSyntaxes reports the registered syntaxes after the three
 * uncompressed ones.
 */
#region Usings

using System;
using System.Collections.Generic;
using System.Reflection;
using System.IO;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.DicomCodecs;
using System.Linq;

#endregion

namespace WelroVo.DicomCodecs
{

    public static class CodecGlobal
    {

        #region Fields

        /// <summary>
        /// The outer key is the operation and the inner key is a transfer syntax upper-cased at
        /// registration. When two factories claim the same syntax for an operation, the later
        /// registration replaces the earlier one.
        /// </summary>
        internal static Dictionary<CodecOperation, Dictionary<string, CodecFactory>> CodecRegistry;
        /// <summary>
        /// Lists the four operations that get an inner table; RegisterCodec asks every factory
        /// about each of them.
        /// </summary>
        internal static CodecOperation[] AllOperations;
        private static bool looked;

        #endregion

        static CodecGlobal()
        {
            // Every inner dictionary exists before any registration, so RegisterCodec and
            // GetFactory can index CodecRegistry[op] without a missing-key error.
            CodecRegistry = new Dictionary<CodecOperation, Dictionary<string, CodecFactory>>();
            AllOperations = new CodecOperation[] { CodecOperation.Compress, CodecOperation.Decompress, CodecOperation.Import, CodecOperation.Export };
            foreach (CodecOperation CO in AllOperations)
                CodecRegistry[CO] = new Dictionary<string, CodecFactory>();

            // Order matters. If, say, Jpeg2000CodecFactory and Jpeg2000CodecFactory2 both claim a
            // syntax, the second registration holds it.
            RegisterCodec(new JpegLosslessCodecFactory());
            RegisterCodec(new JpegBaselineCodecFactory());
            RegisterCodec(new JpegLsCodecFactory());
            RegisterCodec(new RleCodecFactory());
            RegisterCodec(new Jpeg2000CodecFactory());
            RegisterCodec(new JpipCodecFactory());
            RegisterCodec(new Jpeg2000CodecFactory2());
            RegisterCodec(new DocumentCodecFactory());
            RegisterCodec(new PgxCodecFactory());

            // Adapter failures are logged and not rethrown, so a missing or broken FFmpeg adapter
            // still leaves the built-in codecs registered and the type initializer completes.
            try
            {
                Assembly mpeg = BufferAllocator.LoadLibrary
                    ("MpegLibraryLocation", "FFmpeg.Adapter.x86.40.dll", "FFmpeg.Adapter.x64.40.dll", "FFmpeg", false);
                // A null assembly is only logged as a warning, and no MPEG factory is registered.
                if (mpeg == null)
                    LogWriter.LogMessage(null, LogLevel.L_WARN, "MPEG Adapter DLL not found");
                else
                {
                    // The `as` cast yields null when the created object is not a CodecFactory, and
                    // nothing is registered in that case.
                    CodecFactory codec = mpeg.CreateInstance("FFmpeg.Adapter.MpegFactory") as CodecFactory;
                    if (codec != null)
                        RegisterCodec(codec);
                }
            }
            catch (Exception ex)
            {
                LogWriter.LogException(null, ex, "Error loading FFmpeg adapter");
            }
        }

        /// <summary>
        ///  Registers a codec with the global list of installed codecs
        /// </summary>
        /// <param name="codec">An instance of a CodecFactory object</param>
        public static void RegisterCodec(CodecFactory codec)
        {
            CodecOperation[] codecOps = AllOperations;
            for (int i = 0; i < codecOps.Length; i++)
            {
                CodecOperation operation = codecOps[i];
                // A null result means the factory does not handle this operation, so it is
                // skipped. Keys are upper-cased so they match GetFactory, which upper-cases its
                // input as well.
                string[] syntaxes = codec.SupportedTransferSyntaxes(operation);
                if (syntaxes != null)
                    foreach (string syntax in syntaxes)
                        CodecRegistry[operation][syntax.ToUpper()] = codec;
            }
        }

        internal static void RegisterCodecType(Type codec)
        {
            // Only CodecFactory subclasses are registered, through their public parameterless
            // constructor. A type without one makes this throw; AddCodec logs that failure for the
            // single type and moves on.
            if (codec.IsSubclassOf(typeof(CodecFactory)))
                RegisterCodec(codec.GetConstructor(new Type[] { }).Invoke (new object[] { }) as CodecFactory);
        }

        /// <summary>
        /// With Supported false, a missing factory just gives null. With it true, a missing factory
        /// throws if BufferAllocator.RequiresCodec reports the syntax needs one, and otherwise
        /// still returns null.
        /// </summary>
        private static CodecFactory GetFactory(CodecOperation Op, string TransferSyntax, bool Supported)
        {
            CodecFactory codec = null;
            if (TransferSyntax == null) 
                return null;

            LoadCodecsIfNeeded();

            // Upper-cases the syntax and drops everything from the first '/', so "abc/def" is
            // looked up as "ABC".
            TransferSyntax = TransferSyntax.ToUpper().Split('/')[0];
            if (CodecRegistry[Op].ContainsKey(TransferSyntax))
                codec = CodecRegistry[Op][TransferSyntax];
            if (Supported)
            {
                if (codec == null)
                {
                    if (BufferAllocator.RequiresCodec(TransferSyntax))
                        throw new DicomException((DicomErrorSource)null, 62, TransferSyntax);
                    return null;
                } 
            }

            return codec;
        }

        internal static bool CheckStreamDecompressStart(Stream Data, string OldTransferSyntax)
        {
            // Passing false means an unregistered syntax returns null instead of throwing, and the
            // check then passes by returning true.
            CodecFactory codec = GetFactory(CodecOperation.Decompress, OldTransferSyntax, false);
            if (codec != null)
                return codec.CheckStart(Data, OldTransferSyntax);

            return true;
        }

        internal static bool CheckSourceDecompressStart(ChunkReader reader, string WantedTransferSyntax)
        {
            return CheckStreamDecompressStart(reader.Payload, WantedTransferSyntax);
        }

        internal static string FindDecompressTransferSyntax(Stream Data)
        {
            // The first factory and syntax whose CheckStart accepts the stream wins. The result
            // therefore follows dictionary order. Every probe reads the same stream, so a seekable
            // stream is rewound to its starting position before each probe.
            long startPosition = Data.CanSeek ? Data.Position : 0;
            // Probes use each factory's own SupportedTransferSyntaxes, so the returned string
            // keeps the factory's casing rather than the upper-cased key. A factory registered
            // under several keys appears once per key and may be probed repeatedly.
            foreach (CodecFactory codec in CodecRegistry[CodecOperation.Decompress].Values)
            {
                string[] supported = codec.SupportedTransferSyntaxes(CodecOperation.Decompress);
                foreach (string TransferSyntax in supported)
                {
                    if (Data.CanSeek)
                        Data.Position = startPosition;
                    if (codec.CheckStart(Data, TransferSyntax))
                    {
                        return TransferSyntax;
                    }
                }

            }

            // Null means no registered decompressor accepted the stream.
            return null;
        } 

        /// <summary>
        /// Strict is passed as GetFactory's Supported flag, so it decides between returning null
        /// and throwing when no factory exists. The stream, dataset and frame index go to the
        /// factory unchanged.
        /// </summary>
        internal static IDecompressor CreateDecompressor(CodecOperation Op, string TransferSyntax, bool Strict, Stream CompressedData, DicomDataSet DS, int FrameIndex)
        {
            CodecFactory codec = GetFactory(Op, TransferSyntax, Strict);
            if (codec == null)
                return null;

            return codec.Decompressor(TransferSyntax, CompressedData, DS, FrameIndex);
        }

        /// <summary>
        /// Op is chosen by the caller, unlike the importer and exporter helpers, which fix their
        /// operation.
        /// </summary>
        internal static ICompressor CreateCompressor(CodecOperation Op, string TransferSyntax, bool Strict)
        {
            CodecFactory codec = GetFactory(Op, TransferSyntax, Strict);
            if (codec == null)
                return null;
            return codec.Compressor(TransferSyntax);
        }

        internal static IImporter CreateImporter(string TransferSyntax, bool Strict)
        {
            CodecFactory codec = GetFactory(CodecOperation.Import, TransferSyntax, Strict);
            if (codec == null)
                return null;
            
            return codec.Importer(TransferSyntax);
        }

        internal static IExporter CreateExporter(string TransferSyntax, bool Strict)
        {
            CodecFactory codec = GetFactory(CodecOperation.Export, TransferSyntax, Strict);
            if (codec == null)
                return null;

            return codec.Exporter(TransferSyntax);
        }
                   
        #region AddCodec
        /// <summary>
        /// Adds an assembly to the list of codecs in case you use more than one codec assembly
        /// </summary>
        /// <param name="Assembly">
        /// The assembly to load - this assembly must be DicomCodecFactory derived. The assembly
        /// should be loaded using Assembly.LoadFrom
        /// </param>
        /// 
        public static void AddCodec(Assembly Assembly)
        {
            // Every failure inside is logged through LogCodecError and never propagates to the
            // caller.
            LogWriter.LogMessage(null, LogLevel.L_CODEC, "Doing " + Assembly);
            try
            {
                Type[] types = null;
                try
                {
                    // When some types fail to load, ReflectionTypeLoadException.Types still holds
                    // the loaded ones and has null entries for the rest; the null check below
                    // skips those entries.
                    types = Assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types;
                }
                foreach (Type codech in types)
                {
                    // The try block is per type, so one bad type does not stop registration of the
                    // others in the same assembly.
                    try
                    {
                        if (codech != null && codech.IsClass)
                        {
                            RegisterCodecType(codech);
                        }
                    }
                    catch (Exception ex)
                    {
                        LogCodecError(ex);
                    }
                }
            }
            catch (Exception ex)
            {
                LogCodecError(ex);
            }
        }

        /// <summary>
        /// Adds an assembly to the list of codecs in case you use more than one codec assembly
        /// </summary>
        /// <param name="AsemblyFilename">
        /// The full path and filename of the assembly - this assembly must be DicomCodecFactory derived. 
        /// </param>
        /// 
        /// <remarks>
        /// The assembly is loaded by Assembly.LoadFrom to ensure AppDomain independance
        /// </remarks>
        /// 
        public static void AddCodec(string AsemblyFilename)
        {
            LogWriter.LogMessage(null, LogLevel.L_CODEC, "Loading file: " + AsemblyFilename);
            try
            {
                // Load failures are logged with their inner exception too, because loader errors
                // often wrap the actual cause.
                AddCodec(System.Reflection.Assembly.LoadFrom(AsemblyFilename));
            }
            catch (Exception ex)
            {
                LogCodecError(ex);
                if (ex.InnerException != null)
                    LogCodecError(ex.InnerException);
            }
        }

        private static void LoadCodecsIfNeeded()
        {
            // Sets the looked flag on the first call; the lock serialises concurrent callers.
            lock (typeof(CodecGlobal))
            {
                if (!looked)
                    looked = true;
            }
        }

        internal static void LogCodecError(Exception ex)
        {
            string message = "Error in AddCodec: " + ex.Message + " (from " + ex.GetType() + ")";
            // Adds each loader exception's message on its own line after the main message.
            if (ex is ReflectionTypeLoadException)
                foreach (Exception ex2 in (ex as ReflectionTypeLoadException).LoaderExceptions)
                    message += "\r\nLoaderException is " + ex2.Message;
            LogWriter.LogMessage(null, LogLevel.L_CODEC, message);
        }

        #endregion

    #region AvailableTransferSyntaxes

    /// <summary>
    /// Returns a string array with all the transfer syntax that can be handled by the installed available codecs
    /// </summary>
    ///
    public static string[] AvailableTransferSyntaxes(bool IncludeOnlyCompress, bool IncludeOnlyDecompress)
        {
            LoadCodecsIfNeeded();

            List<string> syntaxes = new List<string>();
            // The three uncompressed syntaxes are always listed first, whatever the flags are.
            syntaxes.Add((string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
            syntaxes.Add((string)DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
            syntaxes.Add((string)DicomUIDs.TransferSyntaxes.ExplicitVRBigEndian);

            if (!IncludeOnlyDecompress)
                foreach (String c in CodecRegistry[CodecOperation.Compress].Keys)
                {
                    // Each registered key is parsed with AeTitle.Parse and checked with
                    // BufferAllocator.IsEnabled, and keys that are not enabled are left out.
                    if (!BufferAllocator.IsEnabled(AeTitle.Parse(c)))
                        continue;
                    syntaxes.Add(c);
                }
            // Decompress keys are added only if not already present from the compress pass.
            if (!IncludeOnlyCompress)
                   foreach (String c in CodecRegistry[CodecOperation.Decompress].Keys)
                   {
                       if (!BufferAllocator.IsEnabled(AeTitle.Parse(c)))
                           continue;
                       if (!syntaxes.Contains(c))
                               syntaxes.Add(c);
                    }
            // When both flags are true, neither loop above runs. The recursive call (true, false)
            // returns the three base syntaxes plus enabled compress keys, and only those also
            // registered for decompression are appended. For example, a syntax with a compressor
            // but no decompressor is dropped. The recursion stops because the inner call has only
            // one flag set.
            if (IncludeOnlyCompress && IncludeOnlyDecompress)
            {
                string [] ss = AvailableTransferSyntaxes(true, false);
                foreach (String c in ss)
                {
                    if (!CodecRegistry[CodecOperation.Decompress].ContainsKey(c))
                        continue;
                    syntaxes.Add(c);
                }
            }
            
            return syntaxes.ToArray();
        }

        #endregion
    }
}
