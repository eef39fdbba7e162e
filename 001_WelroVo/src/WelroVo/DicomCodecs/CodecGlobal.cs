/*
 * Keeps a process-wide table of codec factories, keyed first by codec operation and then by
 * upper-cased transfer syntax UID. The static constructor fills the table with nine built-in
 * factories, and AddCodec can extend it by reflecting over an assembly or an assembly file.
 * RegisterCodec files a factory under every transfer syntax it reports for each operation, so a
 * later registration for the same syntax replaces an earlier one. Lookups go through findCodec,
 * which upper-cases the syntax before searching. The Find methods then ask the chosen factory for
 * a compressor, decompressor or importer, while AvailableTransferSyntaxes reports the uncompressed
 * syntaxes plus whatever the table holds.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;

namespace WelroVo.DicomCodecs
{
    /// <summary>
    /// Class containing the global and central register for all registered codecs.
    /// </summary>
    public static class CodecGlobal
    {
        /// <summary>
        /// The register for codecs. Per Transfer Sytax and Per Operation.
        /// </summary>
        static internal Dictionary<Enums.CodecOperation, Dictionary<string, CodecFactory>> Codecs;
        /// <summary>
        /// Operations the table is built for. The static constructor creates one inner dictionary
        /// per entry, so indexing Codecs with any other operation throws KeyNotFoundException.
        /// </summary>
        static internal Enums.CodecOperation[] CodecOperations;

        /// <summary>
        /// Set to true under a lock by CheckInAddVersions on lookup, and set to false at the end of
        /// the static constructor.
        /// </summary>
        static private bool inAddVersions = false;

        /// <summary>
        /// Registers a new codec factory. This applies to the current application only.
        /// </summary>
        /// <param name="codec">The <see cref="CodecFactory"/> factory implementation to use.</param>
        /// <remarks>
        /// The application will generall not need to call this method.
        /// </remarks>
        static public void RegisterCodec(CodecFactory codec)
        {
            foreach (Enums.CodecOperation op in CodecOperations)
            {
                string[] ts = codec.TransferSyntaxes(op);

                // A null list means nothing is filed for that operation.
                if (ts != null)
                {
                    foreach (string tsuid in ts)
                    {
                        // Keys are upper-cased so findCodec matches regardless of case. Assigning
                        // through the indexer overwrites any factory already filed under that
                        // syntax.
                        Codecs[op][tsuid.ToUpper()] = codec;
                    }
                }
            }
        }

        static internal void AddCodecVersion(Type t)
        {
            if (t.IsSubclassOf(typeof(CodecFactory)))
            {
                // Builds the factory through its parameterless constructor. A type without one
                // makes GetConstructor return null and this call throw, which AddCodec catches and
                // logs for that type alone.
                RegisterCodec((t.GetConstructor(new Type[0]).Invoke(new object[0]) as CodecFactory));
            }
        }

        static CodecGlobal()
        {
            CodecGlobal.Codecs = new Dictionary<Enums.CodecOperation, Dictionary<string, CodecFactory>>();
            CodecOperations = new Enums.CodecOperation[]{Enums.CodecOperation.Compress, Enums.CodecOperation.Decompress, Enums.CodecOperation.Import,
                Enums.CodecOperation.Export};

            foreach (Enums.CodecOperation op in CodecOperations)
            {
                CodecGlobal.Codecs[op] = new Dictionary<string, CodecFactory>();
            }

            // If two of these factories report the same syntax for an operation, the one
            // registered later wins.
            RegisterCodec(new JpegLosslessCodecFactory());
            RegisterCodec(new JPEG16BitLosslessCodecFactory());
            RegisterCodec(new JPEG24BitCodecFactory());
            RegisterCodec(new JPEG2000MultiCodecFactory());
            RegisterCodec(new JPEG8BitCodecFactory());
            RegisterCodec(new JPIPCodecFactory());
            RegisterCodec(new JLSCodecFactory());
            RegisterCodec(new RLELosslessCodecFactory());
            RegisterCodec(new AlphaCodecFactory());

            CodecGlobal.inAddVersions = false;
        }

        static private CodecFactory findCodec(Enums.CodecOperation cop, string ts, bool throwIfMissing)
        {
            if (ts == null)
            {
                return null;
            }

            CheckInAddVersions();

            ts = ts.ToUpper();

            CodecFactory codecFactory;

            CodecGlobal.Codecs[cop].TryGetValue(ts, out codecFactory);

            // A missing factory raises an error only when the caller asked for it and
            // IsNativeTransferSyntax accepts the syntax. Otherwise null goes back to the caller.
            if (throwIfMissing && codecFactory == null && DicomUtilities.IsNativeTransferSyntax(ts))
            {
                throw new DicomException((DicomCodec)null, 62, ts);
            }

            return codecFactory;
        }

        static internal bool CheckCodecStart(byte[] buffer, string transferSyntax)
        {
            CodecFactory codecFactory = findCodec(Enums.CodecOperation.Decompress, transferSyntax, false);

            // With no decompression factory for the syntax there is nothing to check the buffer
            // against, so it is accepted.
            if (codecFactory == null)
            {
                return true;
            }

            return codecFactory.CheckStart(buffer, transferSyntax);
        }

        static internal string GetCodecTransferSyntax(byte[] buffer)
        {
            // Tries every decompression factory against every syntax it claims and returns the
            // first syntax whose CheckStart accepts the buffer, or null if none match. A factory
            // filed under several syntaxes is visited once per entry.
            foreach (CodecFactory codec in Codecs[Enums.CodecOperation.Decompress].Values)
            {
                foreach (string tran in codec.TransferSyntaxes(Enums.CodecOperation.Decompress))
                {
                    if (codec.CheckStart(buffer, tran))
                    {
                        return tran;
                    }
                }
            }

            return null;
        }
 
         static internal IDecompressor FindDecompressor(Enums.CodecOperation cop, string TransferSyntax, bool throwIfMissing, Stream source, DicomDataSet ds, int jpegframe)
        {
            CodecFactory codecFactory = findCodec(cop, TransferSyntax, throwIfMissing);

            if (codecFactory == null)
            {
                return null;
            }

            // The factory receives the caller's original syntax string, not the upper-cased key
            // used for the lookup.
            return codecFactory.Decompressor(TransferSyntax, source, ds, jpegframe);
        }
 
        static internal ICompressor FindCompressor(Enums.CodecOperation cop, string TransferSyntax, bool throwIfMissing)
        {
            CodecFactory codecFactory = findCodec(cop, TransferSyntax, throwIfMissing);

            if (codecFactory == null)
            {
                return null;
            }
            
            return codecFactory.Compressor(TransferSyntax);
         }
 
        static internal IImporter FindImporter(Enums.CodecOperation cop, string TransferSyntax, bool throwIfMissing)
        {
            CodecFactory codecFactory = findCodec(cop, TransferSyntax, throwIfMissing);

            if (codecFactory == null)
            {
                return null;
            }

            return codecFactory.Importer(TransferSyntax);
        }

        static public void AddCodec(Assembly Assembly)
        {
            Logger.LogMessage(null, Enums.LogLevel.L_CODEC, "Doing " + Assembly.ToString());

            try
            {
                Type[] types;

                try
                {
                    types = Assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException le)
                {
                    // On a partial load, falls back to the types that did load. Entries for failed
                    // types are null, hence the null check below.
                    types = le.Types;
                }

                foreach (Type t in types)
                {
                    // Each type is tried separately, so one failing constructor does not stop the
                    // rest of the assembly from registering.
                    try
                    {
                        if (t != null && t.IsClass)
                        {
                            AddCodecVersion(t);
                        }
                    }
                    catch (Exception e)
                    {
                        handleReflection(e);
                    }
                }
            }
            catch (Exception e)
            {
                handleReflection(e);
            }
             
        }
 
        static public void AddCodec(string AsemblyFilename)
        {
            Logger.LogMessage(null, Enums.LogLevel.L_CODEC, "Loading file: " + AsemblyFilename);

            try
            {
                Assembly assembly = Assembly.LoadFrom(AsemblyFilename) as Assembly;
                AddCodec(assembly);
            }
            catch (Exception e)
            {
                handleReflection(e);

                // The inner exception is logged as well, since the outer one may only wrap the
                // underlying cause.
                if (e.InnerException != null)
                {
                    handleReflection(e.InnerException);
                }
            }
        }

        static private void CheckInAddVersions()
        {
            Type type = typeof(CodecGlobal);

            bool flag = false;

            try
            {
                // Passing a lockTaken flag lets the finally block release the lock only if it was
                // actually acquired.
                Monitor.Enter(type, ref flag);
                if (!inAddVersions)
                {
                    inAddVersions = true;
                }				
            }
            finally
            {
                if (flag)
                {
                    Monitor.Exit(type);
                }
            }
        }

        static internal void handleReflection(Exception e)
        {                                                    
            // The exception type name is included because the message alone may not identify the
            // failure.
            string s = "Error in AddCodec: "+e.Message+" (from "+e.GetType().ToString()+")"; 
            
            if (e is ReflectionTypeLoadException)
            {
                Exception[] exs = (e as ReflectionTypeLoadException).LoaderExceptions;

                // Appends each loader failure on its own line, so all of them land in one log
                // entry.
                for (int i = 0; i < exs.Length; i++)
                {
                    s += "\r\nLoaderException is " + exs[i].Message;
                }
            }

            Logger.LogMessage(null, Enums.LogLevel.L_CODEC, s);
        }
 
        /// <summary>
        /// Returns all available transfer syntaxes that can be supported based on registered codec factories.
        /// </summary>
        /// <param name="IncludeOnlyCompress">Whether only compression is important.</param>
        /// <param name="IncludeOnlyDecompress">Whether only decompression is important</param>
        /// <returns>An array of available transfer syntaxes as strings.</returns>
        static public string[] AvailableTransferSyntaxes(bool IncludeOnlyCompress, bool IncludeOnlyDecompress)
        {
            CheckInAddVersions();

            // Start with the three uncompressed transfer syntaxes
            List<string> result = new List<string>();
            result.Add(WelroVo.DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
            result.Add(WelroVo.DicomUIDs.TransferSyntaxes.ExplicitVRLittleEndian);
            result.Add(WelroVo.DicomUIDs.TransferSyntaxes.ExplicitVRBigEndian);

            if (!IncludeOnlyDecompress)
            {
                // Compression keys are added only when they parse as valid UIDs.
                foreach (string key in CodecGlobal.Codecs[Enums.CodecOperation.Compress].Keys)
                {
                    if (DicomUtilities.IsValidUid(DicomUid.FromText(key)))
                    {
                        result.Add(key);
                    }
                }
            }

            if (!IncludeOnlyCompress)
            {
                foreach (string key in CodecGlobal.Codecs[Enums.CodecOperation.Decompress].Keys)
                {
                    // Decompression keys already listed are skipped, so a syntax supporting both
                    // operations appears once in that case.
                    if (DicomUtilities.IsValidUid(DicomUid.FromText(key)) && !result.Contains(key))
                    {
                        result.Add(key);
                    }
                }
            }

            // With both flags set, neither loop above runs. The recursive call returns the
            // uncompressed syntaxes plus the compression keys, and each of those also filed for
            // decompression is appended. For example, a syntax registered only for compression is
            // left out of the result.
            if (IncludeOnlyCompress && IncludeOnlyDecompress)
            {
                foreach (string key in AvailableTransferSyntaxes(true, false))
                {
                    if (CodecGlobal.Codecs[Enums.CodecOperation.Decompress].ContainsKey(key))
                    {
                        result.Add(key);
                    }
                }
            }

            return result.ToArray();
        }
    }
}
