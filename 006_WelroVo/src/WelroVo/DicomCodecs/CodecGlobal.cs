/*
 * Keeps a static registry that maps each codec operation (compress, decompress, import and export)
 * to a table of codec factories keyed by upper-cased transfer syntax text. The static constructor
 * creates one table per operation, registers the built-in factories, and then tries to add an
 * FFmpeg adapter that is loaded by reflection. Factories can also be added at run time from an
 * assembly or an assembly file. Every type whose class derives from CodecFactory is registered,
 * and a later registration replaces an earlier one for the same key. The lookup helpers normalise
 * the key and then return a compressor, decompressor, importer or exporter from the matching
 * factory, or null if no factory matches.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;
using DicomUIDs = WelroVo.DicomUIDs;

namespace WelroVo.DicomCodecs
{
    public static class CodecGlobal
    {
        /// <summary>
        /// The outer key is the operation and the inner key is the upper-cased syntax. Each key
        /// holds one factory, and the most recent registration for a key wins.
        /// </summary>
        internal static Dictionary<CodecOperation, Dictionary<string, CodecFactory>> CodecsByOperation;
        /// <summary>
        /// RegisterCodec asks each factory about exactly these operations, in this order.
        /// </summary>
        internal static CodecOperation[] Operations;
        static bool codecsLoaded;

        static CodecGlobal()
        {
            CodecFactory ffmpeg=null;
            CodecOperation[] ops;
            int n;

            CodecsByOperation = new Dictionary<CodecOperation, Dictionary<string, CodecFactory>>();
            Operations = new CodecOperation[] { CodecOperation.Compress, CodecOperation.Decompress, CodecOperation.Import, CodecOperation.Export };
            ops = Operations;

            // Every operation's table must exist before any registration, because RegisterCodec
            // indexes CodecsByOperation[op] directly and would otherwise throw
            // KeyNotFoundException.
            for (n = 0; n < ops.Length; n++)
            {
                CodecOperation op = ops[n];
                CodecsByOperation[op] = new Dictionary<string, CodecFactory>();
            }

            // Registration order matters. If two factories list the same syntax for the same
            // operation, the one registered later here replaces the earlier one.
            RegisterCodec(new JpegLosslessCodecFactory());
            RegisterCodec(new JpegCodecFactory());
            RegisterCodec(new JpegLsCodecFactory());
            RegisterCodec(new RleCodecFactory());
            RegisterCodec(new Jpeg2000CodecFactory2());
            RegisterCodec(new JpipCodecFactory());
            RegisterCodec(new Jpeg2000CodecFactory());
            RegisterCodec(new DocumentCodecFactory());
            RegisterCodec(new PgxCodecFactory());

            try
            {
                // The adapter is optional. A null result is only logged as a warning, and any
                // exception is logged and swallowed. An exception escaping a static constructor
                // would leave the whole class unusable through TypeInitializationException.
                Assembly verifier=ImageUtilities.LoadAssembly("MpegLibraryLocation", "FFmpeg.Adapter.x86.35.dll", "FFmpeg.Adapter.x64.35.dll", "FFmpeg", false);
                if (verifier!=null)
                {
                    // If the type is missing, or the created object is not a CodecFactory, ffmpeg
                    // stays null and nothing is registered.
                    ffmpeg=verifier.CreateInstance("FFmpeg.Adapter.MpegFactory") as CodecFactory;
                    if (ffmpeg != null)
                        RegisterCodec(ffmpeg);
                }
                else
                    Logger.LogMessage(null, LogLevel.L_WARN, "MPEG Adapter DLL not found");
            }
            catch(Exception x)
            {
                Logger.LogException(null, x, "Error loading FFmpeg adapter");
            }
        }

        /// <summary>
        /// A factory is registered under every syntax it returns for each operation, and a null
        /// array means it takes no part in that operation. Keys are upper-cased so that they match
        /// GetCodec, which also upper-cases its argument.
        /// </summary>
        public static void RegisterCodec(CodecFactory codec)
        {
            CodecOperation[] ops = CodecGlobal.Operations;
            CodecOperation op;
            string[] tsuids;
            int n, p;

            for (n = 0; n < ops.Length; n++)
            {
                op = ops[n];
                tsuids = codec.SupportedTransferSyntaxes(op);
                if (tsuids == null)
                    continue;
                for (p = 0; p < tsuids.Length; p++)
                {
                    string tsuid = tsuids[p];
                    CodecsByOperation[op][tsuid.ToUpper()] = codec;
                }
            }
        }

        /// <summary>
        /// IsSubclassOf excludes CodecFactory itself. Exceptions from a type without a public
        /// parameterless constructor, or from an abstract type, reach the caller, and AddCodec logs
        /// them per type.
        /// </summary>
        internal static void RegisterFromType(Type T)
        {
            if (!T.IsSubclassOf(typeof(CodecFactory)))
                return;

            CodecFactory codec = (CodecFactory) T.GetConstructor(Type.EmptyTypes).Invoke(null);
            RegisterCodec(codec);
        }

        /// <summary>
        /// A null syntax gives null even when a codec is required. The key is upper-cased and cut
        /// at the first '/', so "1.2.3/abc" is looked up as "1.2.3". A missing codec throws only if
        /// required is set and the syntax is encapsulated; otherwise the caller gets null.
        /// </summary>
        private static CodecFactory GetCodec(CodecOperation operation, string transferSyntax, bool required)
        {
            if (transferSyntax == null)
                return null;
            checkCodecsLoaded();
            CodecFactory codec = null;
            transferSyntax = transferSyntax.ToUpper().Split('/')[0];
            if (CodecsByOperation[operation].ContainsKey(transferSyntax))
                codec = CodecsByOperation[operation][transferSyntax];
            if (required && codec == null && ImageUtilities.IsEncapsulatedSyntax(transferSyntax))
                throw new DicomException((ErrorContext)null, 62, transferSyntax);
            return codec;
        }

        /// <summary>
        /// Without a decompress codec for the syntax, the stream start is accepted as valid.
        /// </summary>
        internal static bool CheckDecompressStart(Stream ms, string ts)
        {
            CodecFactory codec = GetCodec(CodecOperation.Decompress, ts, false);
            if (codec != null)
                return codec.CheckStart(ms, ts);
            return true;
        }

        internal static bool CheckDecompressStartInput(ChunkReader codecheck, string ts)
        {
            return CheckDecompressStart(codecheck.BaseStream, ts);
        }

        /// <summary>
        /// Tries each registered decompressor against the stream and returns the first syntax, as
        /// the factory spells it, whose CheckStart accepts it. A factory stored under several keys
        /// is visited once per key, and dictionary order decides which of several matches is
        /// returned. Null means no codec accepted the stream.
        /// </summary>
        internal static string FindDecompressSyntax(Stream ms)
        {
            foreach (CodecFactory codec in CodecsByOperation[CodecOperation.Decompress].Values)
            {
                string[] tsuids = codec.SupportedTransferSyntaxes(CodecOperation.Decompress);
                int n;

                for (n = 0; n < tsuids.Length; n++)
                {
                    string ts = tsuids[n];
                    if (!codec.CheckStart(ms, ts))
                        continue;
                    return ts;
                }
            }
            return null;
        }

        /// <summary>
        /// The operation is passed through unchanged to GetCodec. A null result means no codec was
        /// found, or that none was required.
        /// </summary>
        internal static IDecompressor CreateDecompressor(CodecOperation operation, string ts, bool required, Stream stream, DicomDataSet dataset, int frameNumber)
        {
            CodecFactory codec = GetCodec(operation, ts, required);
            if (codec == null)
                return null;
            return codec.Decompressor(ts, stream, dataset, frameNumber);
        }

        internal static ICompressor CreateCompressor(CodecOperation operation, string ts, bool required)
        {
            CodecFactory codec = GetCodec(operation, ts, required);
            if (codec == null)
                return null;
            return codec.Compressor(ts);
        }

        /// <summary>
        /// The file name goes through the same key normalisation as a syntax: it is upper-cased and
        /// cut at the first '/'.
        /// </summary>
        internal static IImporter CreateImporter(string filename, bool required)
        {
            CodecFactory codec = GetCodec(CodecOperation.Import, filename, required);
            if (codec == null)
                return null;
            return codec.Importer(filename);
        }

        internal static IExporter CreateExporter(string filename, bool required)
        {
            CodecFactory codec = GetCodec(CodecOperation.Export, filename, required);
            if (codec == null)
                return null;
            return codec.Exporter(filename);
        }

        public static void AddCodec(Assembly Assembly)
        {
            int n;

            Logger.LogMessage(null, LogLevel.L_CODEC, "Doing " + Assembly);
            try
            {
                Type[] types;
                try
                {
                    // If some types fail to load, ReflectionTypeLoadException still provides the
                    // array of types. Entries that could not load are null, which is why the loop
                    // below skips nulls.
                    types = Assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException x)
                {
                    types = x.Types;
                }
                for (n = 0; n < types.Length; n++)
                {
                    Type T = types[n];
                    // A failure on one type is logged and the loop moves on, so one bad type does
                    // not block the rest of the assembly.
                    try
                    {
                        if (T == null)
                            continue;
                        if (!T.IsClass)
                            continue;
                        RegisterFromType(T);
                    }
                    catch (Exception e)
                    {
                        LogException(e);
                    }
                }
            }
            catch (Exception x)
            {
                LogException(x);
            }
        }

        /// <summary>
        /// Load failures are logged together with their inner exception and are not rethrown.
        /// </summary>
        public static void AddCodec(string AsemblyFilename)
        {
            Logger.LogMessage(null, LogLevel.L_CODEC, "Loading file: " + AsemblyFilename);
            try
            {
                AddCodec(Assembly.LoadFrom(AsemblyFilename));
            }
            catch (Exception x)
            {
                LogException(x);
                if (x.InnerException != null)
                    LogException(x.InnerException);
            }
        }

        /// <summary>
        /// Locks on the type object and sets the flag the first time it is called. Later calls
        /// return at once.
        /// </summary>
        private static void checkCodecsLoaded()
        {
            lock (typeof(CodecGlobal))
            {
                if (codecsLoaded == true)
                    return;
                codecsLoaded = true;
            }
        }

        internal static void LogException(Exception x)
        {
            string msg;
            int n;

            // For a type-load failure, each loader exception's message is added on its own line,
            // because the outer message alone does not name the failing types.
            if (!(x is ReflectionTypeLoadException))
                msg = "Error in AddCodec: " + x.Message + " (from " + x.GetType() + ")";
            else
            {
                Exception[] LoaderExceptions = (x as ReflectionTypeLoadException).LoaderExceptions;
                msg = "Error in AddCodec: " + x.Message + " (from " + x.GetType() + ")";
                for (n = 0; n < LoaderExceptions.Length; n++)
                {
                    Exception LX = LoaderExceptions[n];
                    msg += "\r\nLoaderException is " + LX.Message;
                }
            }
            Logger.LogMessage(null, LogLevel.L_CODEC, msg);
        }

        /// <summary>
        /// The result always starts with the three uncompressed syntaxes, and only keys accepted by
        /// IsSameMetaUid are added after them. Take compress keys {A} and decompress keys {A,B}.
        /// The flags (false,false) give base+A+B, (true,false) give base+A, (false,true) give
        /// base+A+B, and (true,true) give base+A.
        /// </summary>
        public static string[] AvailableTransferSyntaxes(bool IncludeOnlyCompress, bool IncludeOnlyDecompress)
        {
            int n;
            List<string> tsuids = new List<string>();

            checkCodecsLoaded();
            tsuids.Add(DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
            tsuids.Add(DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
            tsuids.Add(DicomUIDs.TransferSyntaxes.ExplicitVRBigEndian);

            if (!IncludeOnlyDecompress)
                foreach (string key in CodecsByOperation[CodecOperation.Compress].Keys)
                {
                    if (!ImageUtilities.IsSameMetaUid(DicomUid.FromString(key)))
                        continue;
                    tsuids.Add(key);
                }

            if (!IncludeOnlyCompress)
                foreach (string key in CodecsByOperation[CodecOperation.Decompress].Keys)
                {
                    // This skips keys the compress loop already added, so a syntax that is both
                    // compressible and decompressible appears once.
                    if (!ImageUtilities.IsSameMetaUid(DicomUid.FromString(key)) || tsuids.Contains(key))
                        continue;
                    tsuids.Add(key);
                }

            // With both flags set, neither loop above runs. Instead, the compress-only list,
            // including the base syntaxes, is intersected with the decompress keys.
            if (IncludeOnlyCompress && IncludeOnlyDecompress)
            {
                string[] compressible = AvailableTransferSyntaxes(true, false);
                for (n = 0; n < compressible.Length; n++)
                {
                    string key = compressible[n];
                    if (CodecsByOperation[CodecOperation.Decompress].ContainsKey(key))
                        tsuids.Add(key);
                }
            }
            return tsuids.ToArray();
        }
    }
}
