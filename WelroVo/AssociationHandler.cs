/*
 * Runs one DICOM upper-layer association over a socket. It builds outgoing PDUs and P-DATA
 * fragments in a segmented buffer and parses incoming ones, with one AddToPDU method per PDU or
 * item type that reads or writes depending on ScanMode. In Default mode fields are filled from
 * incoming bytes. In Small mode they are written, after a Medium pass measures lengths.
 * WriteDataSet moves one command and optional data set, ReserveSegment pulls incoming PDU, PDV and
 * data bytes, and FinishSegment stamps headers and flushes the buffer; negotiation, release, abort
 * and timeouts build on these, and a static connection list is shared by all handlers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using WelroVo;
using WelroVo.Enums;
using WelroVo.EventArguments;
using DicomUIDs = WelroVo.DicomUIDs;

/// <summary>
/// Subclasses supply CurrentServer, and the code treats its result as possibly null: every logging,
/// event and logger lookup through it uses the null-conditional operator.
/// </summary>
internal abstract class AssociationHandler : DataElementCodec, IDisposable
{
    /// <summary>
    /// Bytes held back from the segment buffer's usable size. The static constructor reads it once
    /// from the BufferSafetyMargin registry value, with 16 as the default.
    /// </summary>
    private static uint s_bufferSafetyMarginSize;

    protected const byte ProtocolStep1 = 1;
    protected const byte ProtocolStep2 = 2;
    protected const byte ProtocolStep3 = 3;
    protected const byte ProtocolStep4 = 4;
    protected const byte ProtocolStep5 = 5;
    protected const byte ProtocolStep6 = 6;
    protected const byte ProtocolStep7 = 7;

    /// <summary>
    /// Shared by all handlers and changed only through Interlocked in NextMessageId, so concurrent
    /// associations get distinct IDs until the ushort cast wraps.
    /// </summary>
    protected static int MessageIdCounter;

    /// <summary>
    /// Process-wide list of open transports. RunAssociation locks the list object itself when it
    /// removes its own entry.
    /// </summary>
    private static List<SocketConnection> s_connections;

    /// <summary>
    /// Set once an abort is sent, received or forced. After that CanRelease returns false,
    /// RunAssociation skips the release, and FinishSegment writes nothing more.
    /// </summary>
    internal bool AbortRequested;
    internal ApplicationContextItem ApplicationContext;
    protected DicomAssociation Association;
    internal ViewerState AssociationParameters;
    internal DicomUserIdentity UserIdentity;
    /// <summary>
    /// Set when RunAssociation or a failed WriteDataSet is finished with the transport. CanRelease
    /// returns false afterwards.
    /// </summary>
    protected bool Terminated;
    /// <summary>
    /// Copied into the command bit of the next outgoing PDV header by FinishSegment. WriteValue
    /// sets it, and FinishSegment clears it at the end of every segment it completes.
    /// </summary>
    private bool hasCommand;
    /// <summary>
    /// Copied into the last-fragment bit of outgoing PDV headers. WriteDataSet sets it true for the
    /// command and false before the data set, and ReserveSegment takes it from each incoming PDV
    /// header.
    /// </summary>
    private bool isLastFragment;
    /// <summary>
    /// Largest PDU this side handles. It sizes the segment buffer and is advertised in the Max
    /// Length sub-item when an association PDU is written.
    /// </summary>
    internal uint MaximumPduLength;
    /// <summary>
    /// Dispose sends an abort only while this is true; EmitPadding and RunAssociation clear it.
    /// </summary>
    protected bool IsOpen;
    /// <summary>
    /// Context used for outgoing PDV headers and for choosing the data-set transfer syntax. It
    /// starts at 1, 0 is the no-match result of NegotiatePresentationContext, and each incoming PDV
    /// overwrites it.
    /// </summary>
    internal byte PresentationContextId;
    /// <summary>
    /// Header of the PDU being read. ReserveSegment counts its Length down as PDV headers and data
    /// are taken, so 0 means the next bytes start a new PDU.
    /// </summary>
    protected PduHeader2 PduHeader;
    /// <summary>
    /// Header stamped at the front of the outgoing buffer by FinishSegment. ResetWriteOffsets
    /// zeroes its Length.
    /// </summary>
    protected PduHeader2 WriteHeader;
    /// <summary>
    /// PDU type that FinishSegment writes for non-data PDUs. Each PDU writer sets it before writing
    /// its body.
    /// </summary>
    internal byte PduType;
    /// <summary>
    /// PDV header most recently read. Its Offset holds that PDV's length field and is zeroed once
    /// ReserveSegment has taken the data it covers.
    /// </summary>
    protected DataTransferHeader IncomingDataHeader;
    /// <summary>
    /// Filled and written by FinishSegment each time pending data is closed off into a PDV.
    /// </summary>
    protected DataTransferHeader OutgoingDataHeader;
    /// <summary>
    /// Negotiated presentation contexts keyed by ID. Its Registry is the user-information item sent
    /// and parsed with them.
    /// </summary>
    internal DicomContextCollection PresentationContexts;
    protected SocketConnection Transport;
    internal Stream NetworkStream;

    /// <summary>
    /// Reading (Default mode) and writing lock on different objects, so one thread can receive
    /// while another sends. GetSyncLock chooses between them.
    /// </summary>
    private readonly object readLock = new object();
    private readonly object writeLock = new object();

    internal abstract DicomServer CurrentServer();

    protected static List<SocketConnection> GetActiveAssociations()
    {
        return s_connections;
    }

    /// <summary>
    /// Replaces the list seen by every handler, not only this one.
    /// </summary>
    protected static void SetActiveAssociations(List<SocketConnection> connections)
    {
        s_connections = connections;
    }

    /// <summary>
    /// Sets protocol defaults: context 1, the global maximum PDU size, the DICOM application
    /// context, empty contexts and viewer fields, and fresh headers.
    /// </summary>
    protected AssociationHandler()
    {
        Transport = null;
        PresentationContextId = 1;
        AbortRequested = false;
        IsOpen = false;
        MaximumPduLength = (uint)DicomGlobal.MaximumPDUSize;
        ApplicationContext = new ApplicationContextItem((string)DicomUIDs.ApplicationContexts.DICOM30);
        PresentationContexts = new DicomContextCollection();
        AssociationParameters = new ViewerState();
        AssociationParameters.Title = "";
        AssociationParameters.Subtitle = "";
        AssociationParameters.Flags = 0;
        AssociationParameters.PageCount = 0;
        IncomingDataHeader = new DataTransferHeader();
        PduHeader = new PduHeader2(0);
        OutgoingDataHeader = new DataTransferHeader();
        WriteHeader = new PduHeader2(0);
        // Must run last. It sizes the segments from MaximumPduLength, and ResetWriteOffsets writes
        // WriteHeader.Length, so both must already be set.
        initialise();
    }

    internal override ReadBehaviours GetReadBehaviours()
    {
        // Uses the association's own read behaviour when it has one, otherwise one built from the
        // global default. Association must be assigned before this is called, or the member access
        // throws.
        return Association.ReadBehaviour ?? ReadBehaviours.CloneBehaviours(DicomGlobal.DefaultReadBehaviour);
    }

    internal override WriteBehaviours GetWriteBehaviours()
    {
        // Same fallback as the read side, using the global default write behaviour.
        return Association.WriteBehaviour ?? WriteBehaviours.Copy(DicomGlobal.DefaultWriteBehaviour);
    }

    /// <summary>
    /// Release is allowed only when a transport exists, no abort was requested and the handler has
    /// not terminated; any one failing returns false.
    /// </summary>
    internal bool CanRelease()
    {
        if (GetTransport() == null)
        {
            return false;
        }
        if (AbortRequested)
        {
            return false;
        }
        return !Terminated;
    }

    /// <summary>
    /// Sends an abort with reason and source 0 only while open. EmitPadding clears IsOpen, so a
    /// second Dispose does nothing in this base version.
    /// </summary>
    public virtual void Dispose()
    {
        if (IsOpen)
        {
            EmitPadding(0, 0);
        }
    }

    internal SocketConnection GetTransport()
    {
        return Transport;
    }

    internal static ushort NextMessageId()
    {
        // Interlocked.Increment keeps concurrent calls unique, but the ushort cast wraps: a
        // counter value of 65536 gives ID 0 and 65537 gives 1.
        return (ushort)Interlocked.Increment(ref MessageIdCounter);
    }

    /// <summary>
    /// Handles a 16-byte AE title field in either direction. When writing, the stored text is
    /// padded with spaces to 16 characters, so "STORESCP" gets eight trailing spaces. When reading
    /// (Default mode) the text starts empty and whatever WriteString leaves in it is stored back
    /// into title. Returns the length WriteString reports.
    /// </summary>
    internal uint ReadAeTitle(ScanMode mode, ref ViewerState.TrimmedText title, TagKind segment)
    {
        string text = "";
        if (mode != ScanMode.Default)
        {
            text = ViewerState.TrimmedText.ToText(title);
        }
        text = text.PadRight(16);
        uint length = WriteString(mode, ref text, 16u, 32, segment);
        if (mode == ScanMode.Default)
        {
            title = ViewerState.TrimmedText.FromString(text);
        }
        return length;
    }

    /// <summary>
    /// True while data bytes remain in the data segment. Otherwise it reads PDV headers while the
    /// current one carries no data (Offset 0 after consumption, or 2 for just the context ID and
    /// flag bytes). It returns false as soon as such a header has the command bit, and true once a
    /// header carries data.
    /// </summary>
    internal override bool HasMoreData()
    {
        if (segments.GetAvailable(TagKind.Default2) > 0u)
        {
            return true;
        }
        while (IncomingDataHeader.Offset <= 2u)
        {
            if (IncomingDataHeader.HasCommand)
            {
                return false;
            }
            IncomingDataHeader.AddToPDU(this, ScanMode.Default);
        }
        return true;
    }

    internal override Stream OpenStream()
    {
        // Always throws, so an association never supplies a stream through this codec entry point.
        throw new NotImplementedException("Internal Error - StreamCopy");
    }

    internal bool HasPendingData()
    {
        // Non-blocking check: Poll with a zero timeout returns at once, true when bytes are
        // readable or the peer has closed the connection.
        return GetTransport().Socket.Poll(0, System.Net.Sockets.SelectMode.SelectRead);
    }

    /// <summary>
    /// Builds a minimal command set answering messageId and sends it in Small mode. The route
    /// through ReadFrom and WriteDataSet also inserts the command group length.
    /// </summary>
    internal void SendCommandResponse(ushort messageId)
    {
        DicomDataSet command = DicomDataSet.CreateBasic();
        command.Add(Keyword.CommandField, 0x0FFF);
        command.Add(Keyword.MessageIDBeingRespondedTo, messageId);
        command.Add(Keyword.CommandDataSetType, 0x0101);
        ReadFrom(command, ScanMode.Small);
    }

    /// <summary>
    /// Splits on spaces, colons and semicolons and keeps trimmed non-empty parts, so "a; b::c" adds
    /// a, b and c. Duplicates are kept.
    /// </summary>
    private static void AddSyntaxes(List<string> syntaxes, UidString text)
    {
        string[] parts = UidString.ToStringValue(text).Split(new char[] { ' ', ':', ';' });
        for (int index = 0; index < parts.Length; index++)
        {
            string part = parts[index].Trim();
            if (part != "")
            {
                syntaxes.Add(part);
            }
        }
    }

    internal static List<string> GetAbstractSyntaxes()
    {
        List<string> syntaxes = new List<string>();
        // The AbstractSyntax registry value overrides the default, which is every known SOP class
        // UID joined by spaces. The trailing space only yields an empty part that AddSyntaxes
        // drops.
        string text = DicomGlobal.GetRegString("AbstractSyntax", string.Join(" ", DicomGlobal.SopClassUids.ToArray()) + " ");
        AddSyntaxes(syntaxes, UidString.FromString(text));
        return syntaxes;
    }

    /// <summary>
    /// Performs an orderly release under a lock on this handler. It sends a release request, reads
    /// the peer's PDU type, reads the body if it is a release response, then closes the transport.
    /// Exceptions are logged and swallowed. The finally block also runs on the early return for an
    /// aborted or terminated association, so the transport always leaves the shared list and
    /// Terminated ends true.
    /// </summary>
    internal void RunAssociation()
    {
        lock (this)
        {
            // A faulted transport is treated as aborted, so no release request is attempted.
            if (GetTransport().IsFaulted())
            {
                AbortRequested = true;
            }
            try
            {
                if (AbortRequested || Terminated)
                {
                    return;
                }
                // Status doubles as the PDU type; 5 is A-RELEASE-RQ in the DICOM upper-layer
                // numbering, and Small mode writes it.
                ReleaseResponsePdu release = new ReleaseResponsePdu(5, CurrentServer()?.logger);
                release.AddToPDU(this, ScanMode.Small);
                byte pduType = 0;
                // Reads the next PDU type byte straight from the stream, bypassing the segments; 6
                // is A-RELEASE-RP.
                base.WriteByte(ScanMode.Default, ref pduType, TagKind.Unbuffered);
                if (pduType == 6)
                {
                    release.Status = pduType;
                    // Reusing the same object in Default mode reads the response body.
                    release.AddToPDU(this, ScanMode.Default);
                }
                else
                {
                    Logger.LogFormatted(this, ScanMode.Default, LogLevel.L_WARN, "Release responses wrong - {0:D}\n", pduType);
                    CurrentServer()?.logger?.LogFormatInt(this, ScanMode.Default, LogLevel.L_WARN, "Release responses wrong - {0:D}\n", pduType);
                }
                // The transport is closed whether or not the reply was a release response.
                IsOpen = false;
                GetTransport().Close2();
            }
            catch (DicomException e)
            {
                Logger.LogDirectional(this, ScanMode.Default, LogLevel.L_LOG, "Caught DO exception: " + e.Message);
                CurrentServer()?.logger?.LogDirection(this, ScanMode.Default, LogLevel.L_LOG, "Caught DO exception: " + e.Message);
            }
            catch (Exception e)
            {
                Logger.LogDirectional(this, ScanMode.Default, LogLevel.L_LOG, "Caught generic exception: " + e.Message);
                CurrentServer()?.logger?.LogDirection(this, ScanMode.Default, LogLevel.L_LOG, "Caught generic exception: " + e.Message);
            }
            finally
            {
                lock (GetActiveAssociations())
                {
                    // List.Remove simply returns false if this transport was never in the list.
                    GetActiveAssociations().Remove(GetTransport());
                }
                Terminated = true;
            }
        }
    }

    internal static List<string> GetOfferedTransferSyntaxes(UidString abstractSyntax, UidString transferSyntax)
    {
        // Offered form: when no string is configured, defaults come from
        // DicomGlobal.OfferedTransferSyntaxes.
        return BuildTransferSyntaxList(abstractSyntax, transferSyntax, true);
    }

    internal static List<string> GetAcceptedTransferSyntaxes(UidString abstractSyntax, UidString transferSyntax)
    {
        // Accepted form: when no string is configured, defaults come from
        // DicomGlobal.AcceptedTransferSyntaxes.
        return BuildTransferSyntaxList(abstractSyntax, transferSyntax, false);
    }

    /// <summary>
    /// Resolves transfer syntaxes in this order: a non-empty transferSyntax argument, the registry
    /// value TransferSyntax\&lt;abstract syntax&gt;, the plain TransferSyntax\ value, and only when
    /// all are empty the defaults of every SOP class group containing the abstract syntax. A string
    /// found at any stage is split like the abstract-syntax list. Group defaults are merged through
    /// a HashSet, so a syntax listed by two groups appears once.
    /// </summary>
    internal static List<string> BuildTransferSyntaxList(UidString abstractSyntax, UidString transferSyntax, bool offered)
    {
        List<string> returnList = new List<string>();
        string syntax;

        if (UidString.DiffersFromString(transferSyntax, ""))
        {
            syntax = UidString.ToStringValue(transferSyntax);
        }
        else
        {
            syntax = DicomGlobal.GetRegString("TransferSyntax\\" + UidString.ToStringValue(abstractSyntax), "");
            if (syntax == "")
            {
                syntax = DicomGlobal.GetRegString("TransferSyntax\\", "");
            }
        }

        // Both null and empty fall through to the group defaults.
        if (syntax != null && syntax != "")
        {
            AddSyntaxes(returnList, UidString.FromString(syntax));
            return returnList;
        }

        // If no group contains the abstract syntax, the result is an empty list.
        List<SOPClassGroups> groups = DicomGlobal.FindGroups(UidString.ToStringValue(abstractSyntax));
        HashSet<string> syntaxes = new HashSet<string>();
        foreach (SOPClassGroups group in groups)
        {
            List<string> defaultsList;
            if (offered)
            {
                defaultsList = DicomGlobal.OfferedTransferSyntaxes(group);
            }
            else
            {
                defaultsList = DicomGlobal.AcceptedTransferSyntaxes(group);
            }
            foreach (string item in defaultsList)
            {
                syntaxes.Add(item);
            }
        }
        return syntaxes.ToList();
    }

    /// <summary>
    /// Allocates segments for MaximumPduLength and resets them to that size less the safety margin,
    /// for example 16384 − 16 = 16368 bytes. AssociationRequestPdu repeats the Reset once the
    /// peer's maximum is known.
    /// </summary>
    private void initialise()
    {
        segments.InitSegments(MaximumPduLength);
        segments.Reset(MaximumPduLength - s_bufferSafetyMarginSize);
        ResetWriteOffsets();
    }

    /// <summary>
    /// Lays out the outgoing buffer: a 6-byte PDU header at 0, then a non-data PDU body or a 6-byte
    /// PDV header from 6, and PDV data from 12. Zeroing WriteHeader.Length starts the next PDU from
    /// nothing.
    /// </summary>
    private void ResetWriteOffsets()
    {
        segments.SetWriteOffset(TagKind.PduHeaderSegment, 0u);
        segments.SetWriteOffset(TagKind.PdvHeaderSegment, 6u);
        segments.SetWriteOffset(TagKind.ItemSegment, 6u);
        segments.SetWriteOffset(TagKind.Default2, 12u);
        WriteHeader.Length = 0u;
    }

    /// <summary>
    /// Flags the next PDV as a command, then lets the base codec finish the value. After a read
    /// (Default mode) it empties the first four segments and the PDV header so the next read starts
    /// clean; keepPduLength keeps PduHeader.Length, so bytes still due in the current PDU are not
    /// forgotten. An unbuffered read skips the segment reset. After a written PDU header it
    /// restores the write layout for the next PDU.
    /// </summary>
    internal override void WriteValue(TagKind segment, ScanMode mode, bool keepPduLength)
    {
        hasCommand = true;
        base.WriteValue(segment, mode, keepPduLength);
        if (mode == ScanMode.Default)
        {
            if (currentMode != TagKind.Unbuffered)
            {
                segments.InitSegments(MaximumPduLength);
                for (int index = 0; index < 4; index++)
                {
                    segments.SetReadOffset((TagKind)index, 0u);
                    segments.SetSegmentLength((TagKind)index, 0u);
                }
                IncomingDataHeader.Offset = 0u;
                if (!keepPduLength)
                {
                    PduHeader.Length = 0u;
                }
            }
            IncomingDataHeader.HasCommand = false;
            // The fresh header also resets the context ID to 255 and clears both flags.
            IncomingDataHeader = new DataTransferHeader();
        }
        else if (mode == ScanMode.Small && segment == TagKind.PduHeaderSegment)
        {
            ResetWriteOffsets();
        }
    }

    /// <summary>
    /// Default mode takes readLock. Every other mode, including the Medium measuring pass, takes
    /// writeLock.
    /// </summary>
    internal object GetSyncLock(ScanMode mode)
    {
        if (mode == ScanMode.Default)
        {
            return readLock;
        }
        return writeLock;
    }

    /// <summary>
    /// Routes the codec's data-set transfer into WriteDataSet.
    /// </summary>
    internal override uint ReadFrom(DicomDataSet dataSet, ScanMode mode)
    {
        return WriteDataSet(dataSet, mode, false);
    }

    /// <summary>
    /// Sends (Small) or receives (Default) one message under the direction's lock. The command set
    /// goes first in Implicit VR Little Endian; if it announces a data set, that follows in the
    /// transfer syntax of the current presentation context. Any failure closes the transport and
    /// sets Terminated. DicomExceptions are rethrown with this handler as Source; other exceptions
    /// are wrapped as DicomException 50. Always returns 0.
    /// </summary>
    internal uint WriteDataSet(DicomDataSet dataSet, ScanMode mode, bool flag)
    {
        lock (GetSyncLock(mode))
        {
            try
            {
                // Command sets always use Implicit VR Little Endian, whatever was negotiated.
                SetTransferSyntax((string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
                isLastFragment = true;
                if (mode == ScanMode.Small)
                {
                    // On send the group length is recomputed: the old element is dropped, a Medium
                    // pass over the set measures its encoded size, and that size is added as the
                    // new element.
                    dataSet.Remove(Keyword.CommandGroupLength);
                    dataSet.Add(new DicomAttribute(Keyword.CommandGroupLength, dataSet.WriteDataSet(this, ScanMode.Medium, CurrentServer()?.logger), dataSet));
                }
                dataSet.WriteDataSet(this, mode, CurrentServer()?.logger);
                // Closes the command's PDV but keeps the PDU length, so a read can continue inside
                // the same PDU.
                WriteValue(TagKind.ItemSegment, mode, true);

                if (dataSet.DataSetPresent)
                {
                    try
                    {
                        if (mode == ScanMode.Default)
                        {
                            // When reading, a new empty identifier set receives the data, and its
                            // description is the implementation class UID from the negotiated user
                            // information.
                            dataSet.IdentifierDataSet = new DicomDataSet(ValidationTypes.None);
                            dataSet.description = UidString.ToStringValue(PresentationContexts.Registry.ImplementationClass.SyntaxUid);
                        }
                        else
                        {
                            // When sending an empty identifier, an (0008,0000) element with value
                            // 0 is added before encoding.
                            if (dataSet.IdentifierDataSet.Count == 0)
                            {
                                dataSet.IdentifierDataSet.Add(new DicomAttribute((Keyword)0x00080000, 0u, dataSet.IdentifierDataSet));
                            }
                            // Without CombinePDVs the command's PDU is ended here, so the data set
                            // starts in a new PDU.
                            if (!DicomGlobal.CombinePDVs)
                            {
                                WriteValue(TagKind.PduHeaderSegment, mode, false);
                            }
                        }
                        // The data set's PDVs start without the last-fragment flag.
                        isLastFragment = false;

                        // A missing context for PresentationContextId raises DicomException 472
                        // inside the inner try, so it takes the abort path below.
                        if (PresentationContexts[PresentationContextId] == null)
                        {
                            throw new DicomException(this, 472);
                        }
                        SetTransferSyntax(UidString.ToStringValue(PresentationContexts[PresentationContextId].TransferSyntax.SyntaxUid));

                        // An incoming command whose (0000,0100) Command Field is 1 (C-STORE-RQ)
                        // raises the server's C-STORE request event before the data set is read.
                        // Missing text fields pass null, and missing numeric fields become 0
                        // because Convert.ToUInt16(null) returns 0.
                        if (mode == ScanMode.Default && dataSet[0, 0x0100].ExistsWithValue && dataSet[0, 0x0100].Value.ToString().Equals("1"))
                        {
                            string sopClass = dataSet[0, 0x0002]?.Value?.ToString();
                            ushort commandField = Convert.ToUInt16(dataSet[0, 0x0100]?.Value);
                            ushort messageId = Convert.ToUInt16(dataSet[0, 0x0110]?.Value);
                            ushort priority = Convert.ToUInt16(dataSet[0, 0x0700]?.Value);
                            ushort dataSetType = Convert.ToUInt16(dataSet[0, 0x0800]?.Value);
                            string sopInstance = dataSet[0, 0x1000]?.Value?.ToString();
                            string moveOriginator = dataSet[0, 0x1030]?.Value?.ToString();
                            ushort moveOriginatorMessageId = Convert.ToUInt16(dataSet[0, 0x1031]?.Value);
                            CurrentServer()?.RaiseCStoreRequest(Association, sopClass, commandField, messageId, priority, dataSetType, sopInstance, moveOriginator, moveOriginatorMessageId);
                        }

                        dataSet.IdentifierDataSet.WriteDataSet(this, mode, CurrentServer()?.logger);
                        // Links the received data set back to its command set if it has none yet.
                        if (dataSet.IdentifierDataSet.CommandSet == null && mode == ScanMode.Default)
                        {
                            dataSet.IdentifierDataSet.CommandSet = dataSet;
                        }
                        dataSet.IdentifierDataSet.WriteFiltered(CurrentServer()?.logger);
                        WriteValue(TagKind.ItemSegment, mode, false);
                    }
                    catch (Exception e)
                    {
                        // Any data-set failure sends an abort, flags a DicomException as having
                        // caused it, disposes, and rethrows so the outer handlers also close the
                        // transport.
                        Logger.LogMessage(this, LogLevel.L_ERROR, "Error during transfer:" + e.Message);
                        CurrentServer()?.logger?.LogMessage(this, LogLevel.L_ERROR, "Error during transfer:" + e.Message);
                        if (e is DicomException dicomException)
                        {
                            dicomException.CausedAbort = true;
                        }
                        EmitPadding(0, 0);
                        Dispose();
                        throw;
                    }
                }

                WriteValue(TagKind.PduHeaderSegment, mode, false);
            }
            catch (DicomException e)
            {
                // Close errors here are only logged, so the original DicomException is the one
                // that propagates.
                e.Source = this;
                try
                {
                    Transport.Close2();
                }
                catch (Exception closeError)
                {
                    Logger.LogException(null, closeError, "Error in Transfer");
                    CurrentServer()?.logger?.LogException(null, closeError, "Error in Transfer");
                }
                Terminated = true;
                throw;
            }
            catch (Exception e)
            {
                string errorMessage = e.ToString();
                try
                {
                    Transport.Close2();
                }
                catch (Exception closeError)
                {
                    Logger.LogException(null, closeError, "Error in Transfer");
                    CurrentServer()?.logger?.LogException(null, closeError, "Error in Transfer");
                }
                Terminated = true;
                // Non-DICOM errors are wrapped with code 50, keeping the original text and the
                // inner exception.
                throw new DicomException(this, 50, errorMessage, e);
            }
        }
        return 0u;
    }

    /// <summary>
    /// Records the abort, reads the incoming abort PDU body to learn its source and reason, and
    /// always throws DicomException 94 with them; it never returns normally.
    /// </summary>
    internal override void ResetSegments()
    {
        AbortRequested = true;
        AbortPdu abort = new AbortPdu(CurrentServer()?.logger);
        abort.AddToPDU(this, ScanMode.Default);
        throw new DicomException(this, 94, abort.source, abort.reason);
    }

    /// <summary>
    /// Best-effort abort: sends an abort with the given reason and source and disconnects, ignoring
    /// any error. Whatever happens, the association ends up marked aborted and closed.
    /// </summary>
    internal override void EmitPadding(byte reason, byte source)
    {
        try
        {
            new AbortPdu(reason, source).AddToPDU(this, ScanMode.Small);
            GetTransport().Disconnect();
        }
        catch
        {
        }
        AbortRequested = true;
        IsOpen = false;
    }

    /// <summary>
    /// Loads the next part of an incoming PDU from the transport into a segment and logs it.
    /// PduHeaderSegment takes 6 bytes. PdvHeaderSegment reads a PDU header and then its whole body.
    /// ItemSegment takes a 6-byte PDV header, first reading a new PDU header if the current one is
    /// used up, and requires P-DATA-TF (type 4), else error 12. Default2 takes the data of the
    /// current PDV.
    /// </summary>
    internal override void ReserveSegment(TagKind segment, uint size)
    {
        segments.SetReadOffset(segment, 0u);
        uint length = 0u;
        switch (segment)
        {
            case TagKind.Default2:
                {
                    // Skips PDV headers with no data until one carries bytes or has the command
                    // bit.
                    while (IncomingDataHeader.Offset <= 2u && !IncomingDataHeader.HasCommand)
                    {
                        IncomingDataHeader.AddToPDU(this, ScanMode.Default);
                    }
                    // No bytes left in the current PDU for this PDV's data is reported as error
                    // 444.
                    if (PduHeader.Length == 0u)
                    {
                        throw new DicomException(this, 444);
                    }
                    isLastFragment = IncomingDataHeader.IsLastFragment;
                    if (PresentationContextId != IncomingDataHeader.PresentationContextId)
                    {
                        Logger.LogFormatted(this, ScanMode.Default, LogLevel.L_DETAILED, "PCID = {0:D}", IncomingDataHeader.PresentationContextId);
                        CurrentServer()?.logger?.LogFormatInt(this, ScanMode.Default, LogLevel.L_DETAILED, "PCID = {0:D}", IncomingDataHeader.PresentationContextId);
                    }
                    PresentationContextId = IncomingDataHeader.PresentationContextId;
                    // Data length is the PDV length minus the context ID and flag bytes. A PDV
                    // length of 102 loads 100 bytes and lowers the PDU's remaining length by 100.
                    uint dataLength = IncomingDataHeader.Offset - 2u;
                    IncomingDataHeader.Offset = 0u;
                    PduHeader.Length -= dataLength;
                    length = dataLength;
                    break;
                }
            case TagKind.ItemSegment:
                if (PduHeader.Length == 0u)
                {
                    PduHeader.AddToPDU(this, ScanMode.Default);
                }
                if (PduHeader.PduType != 4)
                {
                    throw new DicomException(this, 12, PduHeader.PduType);
                }
                // The 6 PDV header bytes are charged against the PDU's remaining length.
                PduHeader.Length -= 6u;
                length = 6u;
                break;
            case TagKind.PduHeaderSegment:
                length = 6u;
                break;
            case TagKind.PdvHeaderSegment:
                PduHeader.AddToPDU(this, ScanMode.Default);
                // The whole body of a non-data PDU is loaded at once.
                length = PduHeader.Length;
                break;
        }
        segments.LoadFromStream(GetTransport().Stream(), length, segment, true);
        // Data bytes are logged at the all-bytes level, header segments at the limited level.
        LogLevel level = LogLevel.L_LIMITEDBYTESIN;
        if (segment == TagKind.Default2)
        {
            level = LogLevel.L_ALLBYTESIN;
        }
        segments.LogSegment(this, level, segment, CurrentServer()?.logger);
    }

    /// <summary>
    /// Completes an outgoing segment; nothing is written once an abort was requested. Finishing
    /// data finishes the whole PDU. Finishing an item puts a PDV header in front of pending data
    /// and shifts the layout so another PDV can follow in the same PDU. Finishing a PDU header
    /// stamps the 6-byte header, writes the buffer to the stream and resets the layout. hasCommand
    /// is cleared on every path past the abort check.
    /// </summary>
    internal override void FinishSegment(TagKind segment)
    {
        if (AbortRequested)
        {
            return;
        }
        switch (segment)
        {
            case TagKind.Default2:
                FinishSegment(TagKind.PduHeaderSegment);
                break;
            case TagKind.ItemSegment:
                if (segments.GetRemaining(TagKind.Default2) > 0u)
                {
                    uint offset = segments.GetWriteOffset(TagKind.Default2);
                    // PDV length counts the context ID and flag bytes, so 100 pending bytes give
                    // 102. If the data write offset was 112, the next PDV header goes at 112 and
                    // its data at 118.
                    OutgoingDataHeader.Offset = segments.GetRemaining(TagKind.Default2) + 2u;
                    OutgoingDataHeader.PresentationContextId = PresentationContextId;
                    OutgoingDataHeader.HasCommand = hasCommand;
                    OutgoingDataHeader.IsLastFragment = isLastFragment;
                    OutgoingDataHeader.AddToPDU(this, ScanMode.Small);
                    segments.SetWriteOffset(TagKind.ItemSegment, offset);
                    segments.SetWriteOffset(TagKind.Default2, offset + 6u);
                }
                break;
            case TagKind.PduHeaderSegment:
                {
                    uint length;
                    // A non-empty body segment means a non-data PDU: its type comes from PduType
                    // and its size is body plus 6. For example, a 4-byte release body gives 10
                    // bytes with a length field of 4.
                    if (segments.GetRemaining(TagKind.PdvHeaderSegment) > 0u)
                    {
                        length = segments.GetRemaining(TagKind.PdvHeaderSegment) + 6u;
                        WriteHeader.PduType = PduType;
                    }
                    else
                    {
                        // Otherwise this is a P-DATA-TF PDU (type 4): the last PDV is closed
                        // first, and the PDU ends at the item write offset.
                        FinishSegment(TagKind.ItemSegment);
                        length = segments.GetWriteOffset(TagKind.ItemSegment);
                        WriteHeader.PduType = 4;
                    }
                    WriteHeader.Length = length - 6u;
                    WriteHeader.AddToPDU(this, ScanMode.Small);
                    segments.LogHeader(this, (LogLevel)512, TagKind.PdvHeaderSegment, CurrentServer()?.logger);
                    // Exactly length bytes from the start of the buffer go to the stream before
                    // the layout is reset.
                    segments.SaveToStream(GetTransport().Stream(), (int)length);
                    ResetWriteOffsets();
                    break;
                }
        }
        hasCommand = false;
    }

    /// <summary>
    /// Picks a context ID for an abstract syntax. First choice is the requested contextId if it
    /// exists and matches, or the syntax is "REPLY"; next, a context matching the abstract syntax
    /// and exact transferSyntax; next, the first match for transferSyntaxes in their listed order;
    /// last, any context for the abstract syntax. Returns 0 when nothing matches. With contexts 1
    /// (CT, explicit) and 3 (CT, implicit) and preferences [implicit, explicit], context 3 wins.
    /// </summary>
    internal byte NegotiatePresentationContext(UidString abstractSyntax, byte contextId, UidString transferSyntax, IEnumerable<string> transferSyntaxes)
    {
        if (PresentationContexts.Contains(contextId))
        {
            if (PresentationContexts[contextId].AbstractSyntaxItem.Matches(abstractSyntax) || UidString.MatchesString(abstractSyntax, "REPLY"))
            {
                return contextId;
            }
        }

        if (UidString.DiffersFromString(transferSyntax, ""))
        {
            foreach (DicomContext context in PresentationContexts)
            {
                if (context.AbstractSyntaxItem.Matches(abstractSyntax) && UidString.IsSameAs(context.TransferSyntax.SyntaxUid, transferSyntax))
                {
                    return context.PresentationContextId;
                }
            }
        }

        if (transferSyntaxes != null)
        {
            foreach (string syntax in transferSyntaxes)
            {
                foreach (DicomContext context in PresentationContexts)
                {
                    if (context.AbstractSyntaxItem.Matches(abstractSyntax) && UidString.MatchesString(context.TransferSyntax.SyntaxUid, syntax))
                    {
                        return context.PresentationContextId;
                    }
                }
            }
        }

        foreach (DicomContext context in PresentationContexts)
        {
            if (context.AbstractSyntaxItem.Matches(abstractSyntax))
            {
                return context.PresentationContextId;
            }
        }
        return 0;
    }

    internal void SelectPresentationContext(UidString abstractSyntax, byte contextId, UidString transferSyntax, IEnumerable<string> transferSyntaxes)
    {
        // The result is stored before the check, so PresentationContextId is left at 0 when
        // DicomException 15 is thrown with the abstract syntax UID.
        PresentationContextId = NegotiatePresentationContext(abstractSyntax, contextId, transferSyntax, transferSyntaxes);
        if (PresentationContextId == 0)
        {
            throw new DicomException(this, 15, UidString.ToStringValue(abstractSyntax));
        }
        Logger.LogFormatted(this, ScanMode.Small, LogLevel.L_DETAILED, "PCID = {0:D}", PresentationContextId);
        CurrentServer()?.logger?.LogFormatInt(this, ScanMode.Small, LogLevel.L_DETAILED, "PCID = {0:D}", PresentationContextId);
    }

    /// <summary>
    /// Builds event arguments from the command's EventTypeID and raises the event on the
    /// association and then on the server, skipping whichever is null. Both receive the same args
    /// object, which is returned.
    /// </summary>
    internal N_Event_ReportArgs CreateEventArgs(DicomCommand command, DicomAssociation association, DicomServer server)
    {
        N_Event_ReportArgs args = new N_Event_ReportArgs(association, command.DataSet.GetAttributeByKeyword(Keyword.EventTypeID).ReadUInt16(), command, 0);
        if (association != null)
        {
            association.RaiseNEventReport(args);
        }
        if (server != null)
        {
            server.RaiseNEventReport(args);
        }
        return args;
    }

    internal void Shutdown()
    {
        // Restores both directions to the configured timeout.
        SetTimeout(true, true);
    }

    /// <summary>
    /// Timeouts are DicomGlobal.Timeout seconds in milliseconds with a floor of 20 seconds: Timeout
    /// 5 gives 20000 ms, Timeout 45 gives 45000 ms. A direction switched off gets 0 instead.
    /// </summary>
    internal void SetTimeout(bool receive, bool send)
    {
        int receiveTimeout = DicomGlobal.Timeout * 1000;
        if (receiveTimeout < 20000)
        {
            receiveTimeout = 20000;
        }
        int sendTimeout = receiveTimeout;
        if (!receive)
        {
            receiveTimeout = 0;
        }
        if (!send)
        {
            sendTimeout = 0;
        }
        Transport.SetReceiveTimeout(receiveTimeout);
        Transport.SetSendTimeout(sendTimeout);
    }

    /// <summary>
    /// Turns A-ASSOCIATE-RJ result, source and reason codes into log text, starting with the raw
    /// numbers. (1, 3, 2) gives "Result=1, Source=3, Reason=2 Result = Permanent rejection, Source
    /// = Service-provider (Presentation related function), Reason = local-limit-exceeded". Each
    /// source has its own reason table, and no reason text is added under an unknown source.
    /// </summary>
    protected internal string DescribeAssociationResult(int result, int source, int reason)
    {
        string m_returnString = string.Format("Result={0:D}, Source={1:D}, Reason={2:D} ", result, source, reason);

        switch (result)
        {
            case 0x01:
                m_returnString += "Result = Permanent rejection, ";
                break;
            case 0x02:
                m_returnString += "Result = Transient rejection, ";
                break;
            default:
                m_returnString += "Result = [illegal code], ";
                break;
        }

        switch (source)
        {
            case 0x01:
                m_returnString += "Source = Service-user, ";
                switch (reason)
                {
                    case 0x01:
                        m_returnString += "Reason = no-reason-given";
                        break;
                    case 0x02:
                        m_returnString += "Reason = application-context-name-not-supported";
                        break;
                    case 0x03:
                        m_returnString += "Reason = calling-AE-title-not-recognized";
                        break;
                    case 0x04:
                    case 0x05:
                    case 0x06:
                        m_returnString += "Reason = reserved";
                        break;
                    case 0x07:
                        m_returnString += "Reason = called-AE-title-not-recognized";
                        break;
                    case 0x08:
                    case 0x09:
                    case 0x0A:
                        m_returnString += "Reason = reserved";
                        break;
                    default:
                        m_returnString += "Reason = [illegal code]";
                        break;
                }
                break;
            case 0x02:
                m_returnString += "Source = Service-provider (ACSE related function), ";
                switch (reason)
                {
                    case 0x01:
                        m_returnString += "Reason = no-reason-given";
                        break;
                    case 0x02:
                        m_returnString += "Reason = protocol-version-not-supported";
                        break;
                    default:
                        m_returnString += "Reason = [illegal code]";
                        break;
                }
                break;
            case 0x03:
                m_returnString += "Source = Service-provider (Presentation related function), ";
                switch (reason)
                {
                    case 0x00:
                        m_returnString += "Reason = reserved";
                        break;
                    case 0x01:
                        m_returnString += "Reason = temporary-congestion";
                        break;
                    case 0x02:
                        m_returnString += "Reason = local-limit-exceeded";
                        break;
                    case 0x03:
                    case 0x04:
                    case 0x05:
                    case 0x06:
                    case 0x07:
                        m_returnString += "Reason = reserved";
                        break;
                    default:
                        m_returnString += "Reason = [illegal code]";
                        break;
                }
                break;
            default:
                m_returnString += "Source = [illegal code], ";
                break;
        }

        return m_returnString;
    }

    /// <summary>
    /// Waits for the next PDU, with the receive timeout at 0 while the type byte is read, then
    /// restored. A P-DATA-TF (4) is read as a whole message into a new data set. A release request
    /// (5) is read and answered with a release response (6), and the result is marked pending. Any
    /// other type throws DicomException 78 with the type.
    /// </summary>
    protected DicomCommand ReceiveAssociationReply()
    {
        DicomCommand m_return = new DicomCommand();
        byte pduType = 0;
        DicomDataSet dataSet = new DicomDataSet(ValidationTypes.None);
        SetTimeout(false, true);
        base.WriteByte(ScanMode.Default, ref pduType, TagKind.Unbuffered);
        SetTimeout(true, true);
        switch (pduType)
        {
            case 0x04:
                base.isComplete = false;
                WriteDataSet(dataSet, ScanMode.Default, true);
                m_return.DataSet = dataSet;
                m_return.Priority = PresentationContextId;
                m_return.IsPending = false;
                break;
            case 0x05:
                {
                    ReleaseResponsePdu release = new ReleaseResponsePdu(5, CurrentServer()?.logger);
                    release.AddToPDU(this, ScanMode.Default);
                    release.Status = 6;
                    release.AddToPDU(this, ScanMode.Small);
                    m_return.IsPending = true;
                    break;
                }
            default:
                throw new DicomException(this, 78, pduType);
        }
        return m_return;
    }

    static AssociationHandler()
    {
        // Runs before any handler is constructed, so instance constructors already see the margin
        // and the shared list.
        s_bufferSafetyMarginSize = (uint)DicomGlobal.GetRegWord("BufferSafetyMargin", 16);
        s_connections = new List<SocketConnection>();
    }

    /// <summary>
    /// Extended negotiation sub-item: a 2-byte name length, the name, and the remaining bytes as
    /// raw data.
    /// </summary>
    internal class ExtendedNegotiationItem
    {
        internal UidString ItemName;
        internal byte[] Data;

        internal ExtendedNegotiationItem()
        {
            this.Data = null;
        }

        /// <summary>
        /// In Small mode the item length is the Medium total minus the 4 header bytes. When
        /// reading, the data size is the item length minus the name and its 2-byte length field:
        /// item length 30 with a 20-byte name leaves 8 data bytes. A length below name length plus
        /// 2 throws error 444.
        /// </summary>
        internal uint AddToPDU(AssociationHandler handler, ScanMode mode)
        {
            ushort itemLength = 0;
            ushort nameLength = 0;
            int dataOffset = 0;

            if (mode != ScanMode.Default)
            {
                nameLength = (ushort)ItemName.Length();
            }
            if (mode == ScanMode.Small)
            {
                int typeOffset = 0;
                byte[] itemType = new byte[] { 0x56 };
                itemLength = (ushort)(AddToPDU(handler, ScanMode.Medium) - 4u);
                handler.WriteArray(mode, itemType, ref typeOffset, 1u, TagKind.PdvHeaderSegment, 0u);
            }

            // The leading 1 counts the item type byte, which the caller has already read in
            // Default mode and the Small branch writes above.
            uint length = 1u
                + handler.WriteUInt16Value(mode, 1, TagKind.PdvHeaderSegment)
                + handler.WriteItem<ushort>(mode, ref itemLength, TagKind.PdvHeaderSegment, 2u)
                + handler.WriteItem<ushort>(mode, ref nameLength, TagKind.PdvHeaderSegment, 2u)
                + handler.WriteTextValue(mode, ref ItemName, nameLength, TagKind.PdvHeaderSegment);

            if (mode == ScanMode.Default)
            {
                if (itemLength < nameLength + 2)
                {
                    throw new DicomException(handler, 444);
                }
                ushort dataLength = (ushort)(itemLength - nameLength - 2);
                this.Data = DicomHelpers.CreateByteArray(dataLength);
            }
            return length + handler.WriteArray(mode, this.Data, ref dataOffset, (uint)this.Data.Length, TagKind.PdvHeaderSegment, 0u);
        }
    }

    /// <summary>
    /// Role selection sub-item. AddToPDU always reports nameLength + 8: type byte, reserved byte,
    /// 2-byte length, 2-byte name length and one byte each for SCU and SCP.
    /// </summary>
    internal class RoleSelectionItem
    {
        internal UidString SyntaxName;
        internal bool ScuRole;
        internal bool ScpRole;

        internal uint AddToPDU(AssociationHandler handler, ScanMode mode)
        {
            ushort itemLength = 0;
            ushort nameLength = 0;

            if (mode != ScanMode.Default)
            {
                nameLength = (ushort)SyntaxName.Length();
            }
            if (mode == ScanMode.Small)
            {
                itemLength = (ushort)(AddToPDU(handler, ScanMode.Medium) - 4u);
                int typeOffset = 0;
                ushort[] itemType = new ushort[] { 0x54 };
                handler.WriteArray(mode, itemType, ref typeOffset, 1u, TagKind.PdvHeaderSegment, 0u);
            }

            handler.WriteUInt16Value(mode, 1, TagKind.PdvHeaderSegment);
            handler.WriteItem<ushort>(mode, ref itemLength, TagKind.PdvHeaderSegment, 2u);
            handler.WriteItem<ushort>(mode, ref nameLength, TagKind.PdvHeaderSegment, 2u);
            handler.WriteTextValue(mode, ref SyntaxName, nameLength, TagKind.PdvHeaderSegment);
            byte SCUValue = (byte)(this.ScuRole ? 1 : 0);
            byte SCPValue = (byte)(this.ScpRole ? 1 : 0);
            handler.WriteByte(mode, ref SCUValue, TagKind.PdvHeaderSegment);
            handler.WriteByte(mode, ref SCPValue, TagKind.PdvHeaderSegment);
            // Only bit 0 of each role byte is used, so any odd value read means the role is set.
            this.ScuRole = (SCUValue & 1) > 0;
            this.ScpRole = (SCPValue & 1) > 0;
            return nameLength + 8u;
        }
    }

    /// <summary>
    /// 6-byte PDU header: type byte, one reserved byte and a 4-byte length. The type byte goes
    /// through the unbuffered path, and AddToPDU always reports 6.
    /// </summary>
    internal class PduHeader2
    {
        internal uint Length;
        internal byte PduType;

        internal PduHeader2(byte pduType)
        {
            PduType = pduType;
            Length = 0u;
        }

        internal uint AddToPDU(DataElementCodec codec, ScanMode mode)
        {
            codec.WriteByte(mode, ref PduType, TagKind.Unbuffered);
            codec.WriteUInt16Value(mode, 1, TagKind.PduHeaderSegment);
            codec.WriteItem<uint>(mode, ref Length, TagKind.PduHeaderSegment, 4u);
            return 6u;
        }
    }

    /// <summary>
    /// 4-byte sub-item header. The type byte is written only in Small mode, yet 4 is always
    /// returned, so the Medium pass counts it. When reading, callers have already taken the type
    /// byte to pick the item class.
    /// </summary>
    internal class ItemHeader
    {
        internal ushort Length;
        internal byte ItemType;

        internal ushort AddToPDU(DataElementCodec codec, ScanMode mode)
        {
            if (mode == ScanMode.Small)
            {
                codec.WriteByte(mode, ref ItemType, TagKind.PdvHeaderSegment);
            }
            codec.WriteUInt16Value(mode, 1, TagKind.PdvHeaderSegment);
            codec.WriteItem<ushort>(mode, ref Length, TagKind.PdvHeaderSegment, 2u);
            return 4;
        }
    }

    /// <summary>
    /// Sub-items made of a header and one text value; subclasses only supply the type code.
    /// </summary>
    internal abstract class SubItemBase
    {
        internal const byte ApplicationContextCode = 0x10;
        internal const byte PresentationRequestCode = 0x20;
        internal const byte PresentationAcceptCode = 0x21;
        internal const byte AbstractSyntaxCode = 0x30;
        internal const byte ScpScuRoleCode = 0x40;
        internal const byte UserInfoCode = 0x50;
        internal const byte MaxLengthCode = 0x51;
        internal const byte ImplementationClassCode = 0x52;
        internal const byte AsyncWindowCode = 0x53;
        internal const byte RoleSelectionCode = 0x54;
        internal const byte ImplementationVersionCode = 0x55;
        internal const byte UserIdentityCode = 0x56;

        internal UidString SyntaxUid;

        internal abstract byte GetItemType();

        protected SubItemBase(string uid)
        {
            SyntaxUid = UidString.FromString(uid);
        }

        protected SubItemBase()
        {
        }

        /// <summary>
        /// Small mode measures first: a text value contributing 20 bytes makes the Medium pass
        /// return 24, giving a header length of 20. When reading, the length just read from the
        /// header bounds how much text is taken.
        /// </summary>
        internal ushort AddToPDU(DataElementCodec codec, ScanMode mode)
        {
            ItemHeader header = new ItemHeader { ItemType = GetItemType() };
            if (mode == ScanMode.Small)
            {
                header.Length = (ushort)(AddToPDU(codec, ScanMode.Medium) - 4);
            }
            header.AddToPDU(codec, mode);
            return (ushort)(codec.WriteTextValue(mode, ref SyntaxUid, header.Length, TagKind.PdvHeaderSegment) + 4u);
        }
    }

    /// <summary>
    /// Fixed size: 4-byte header plus a 4-byte maximum length, 8 bytes in all.
    /// </summary>
    internal abstract class MaxLengthItemBase
    {
        internal uint MaxLength;

        internal abstract byte GetItemType();

        protected MaxLengthItemBase()
        {
        }

        internal ushort AddToPDU(DataElementCodec codec, ScanMode mode)
        {
            ItemHeader header = new ItemHeader { ItemType = GetItemType() };
            if (mode == ScanMode.Small)
            {
                header.Length = (ushort)(AddToPDU(codec, ScanMode.Medium) - 4);
            }
            header.AddToPDU(codec, mode);
            return (ushort)(codec.WriteItem<uint>(mode, ref MaxLength, TagKind.PdvHeaderSegment, 4u) + 4u);
        }
    }

    /// <summary>
    /// Fixed size: 4-byte header plus two 16-bit counts, 8 bytes in all.
    /// </summary>
    internal abstract class AsyncWindowItemBase
    {
        internal ushort MaxInvoked;
        internal ushort MaxPerformed;

        protected abstract byte GetItemType();

        protected AsyncWindowItemBase()
        {
        }

        internal ushort AddToPDU(DataElementCodec codec, ScanMode mode)
        {
            ItemHeader header = new ItemHeader { ItemType = GetItemType(), Length = 0 };
            if (mode == ScanMode.Small)
            {
                header.Length = (ushort)(AddToPDU(codec, ScanMode.Medium) - 4);
            }
            header.AddToPDU(codec, mode);
            return (ushort)((ushort)(codec.WriteItem<ushort>(mode, ref MaxInvoked, TagKind.PdvHeaderSegment, 2u) + 4u) + (ushort)codec.WriteItem<ushort>(mode, ref MaxPerformed, TagKind.PdvHeaderSegment, 2u));
        }
    }

    internal class UnknownItem
    {
        /// <summary>
        /// Reads an unrecognised sub-item's header and consumes its body into a buffer that is then
        /// dropped. Returning body length plus 4 keeps the user-information loop in step.
        /// </summary>
        internal ushort AddToPDU(DataElementCodec codec, ScanMode mode)
        {
            ItemHeader header = new ItemHeader();
            header.AddToPDU(codec, mode);
            byte[] data = new byte[header.Length];
            int offset = 0;
            return (ushort)(codec.WriteArray(mode, data, ref offset, header.Length, TagKind.PdvHeaderSegment, 1u) + 4u);
        }
    }

    internal class AbstractSyntaxItem : SubItemBase
    {
        internal AbstractSyntaxItem(string uid) : base(uid)
        {
        }

        internal AbstractSyntaxItem()
        {
        }

        internal override byte GetItemType()
        {
            return AbstractSyntaxCode;
        }

        /// <summary>
        /// Only the requested UID goes through NormalizeWorklistClass; the stored syntax is
        /// compared as it is.
        /// </summary>
        internal bool Matches(UidString uid)
        {
            return UidString.IsSameAs(this.SyntaxUid, DicomHelpers.NormalizeWorklistClass(uid));
        }
    }

    internal class ImplementationVersionItem : SubItemBase
    {
        internal ImplementationVersionItem(string name) : base(name)
        {
        }

        internal ImplementationVersionItem()
        {
        }

        internal override byte GetItemType()
        {
            return ImplementationVersionCode;
        }
    }

    internal class ImplementationClassItem : SubItemBase
    {
        internal ImplementationClassItem(string uid)
        {
            // Unlike the other items, the UID passes through NormalizeUid before it is stored.
            SyntaxUid = UidString.FromString(DicomHelpers.NormalizeUid(uid));
        }

        internal ImplementationClassItem()
        {
        }

        internal override byte GetItemType()
        {
            return ImplementationClassCode;
        }
    }

    internal class MaxLengthItem : MaxLengthItemBase
    {
        internal override byte GetItemType()
        {
            return SubItemBase.MaxLengthCode;
        }
    }

    internal class AsyncWindowItem : AsyncWindowItemBase
    {
        protected override byte GetItemType()
        {
            return SubItemBase.AsyncWindowCode;
        }
    }

    /// <summary>
    /// Sub-item with code 0x40. AssociationRequestPdu checks an accepted transfer syntax against
    /// the items of this class in a context's OfferedSyntaxes.
    /// </summary>
    internal class ConformanceItem : SubItemBase
    {
        internal ConformanceItem(string uid) : base(uid)
        {
        }

        internal ConformanceItem()
        {
        }

        internal override byte GetItemType()
        {
            return ScpScuRoleCode;
        }
    }

    internal class ApplicationContextItem : SubItemBase
    {
        internal ApplicationContextItem(string uid) : base(uid)
        {
        }

        internal ApplicationContextItem()
        {
        }

        internal override byte GetItemType()
        {
            return ApplicationContextCode;
        }
    }

    /// <summary>
    /// User-information item (0x50) and its sub-items. When reading, sub-items are collected into
    /// these fields and lists; when writing, the fields are emitted in a fixed order.
    /// </summary>
    internal class UserInformationItem
    {
        /// <summary>
        /// Extended negotiation items are written only while this is true.
        /// </summary>
        internal bool IsFirstItem;
        internal List<ExtendedNegotiationItem> ExtendedNegotiations;
        internal DicomUserIdentity UserIdentity;
        internal ImplementationVersionItem ImplementationVersion;
        internal ImplementationClassItem ImplementationClass;
        internal AsyncWindowItem AsyncWindow;
        internal MaxLengthItem MaxLength;
        internal List<RoleSelectionItem> RoleSelections;

        internal UserInformationItem()
        {
            MaxLength = new MaxLengthItem();
            ImplementationClass = new ImplementationClassItem();
            ImplementationVersion = new ImplementationVersionItem();
            RoleSelections = new List<RoleSelectionItem>();
            ExtendedNegotiations = new List<ExtendedNegotiationItem>();
            IsFirstItem = true;
        }

        internal UserInformationItem Clone()
        {
            // MemberwiseClone shares every field. Copying the two lists lets the clone gain or
            // lose entries independently, while the entries themselves and the single sub-item
            // objects stay shared.
            UserInformationItem m_value = MemberwiseClone() as UserInformationItem;
            m_value.RoleSelections = new List<RoleSelectionItem>(this.RoleSelections);
            m_value.ExtendedNegotiations = new List<ExtendedNegotiationItem>(this.ExtendedNegotiations);
            return m_value;
        }

        /// <summary>
        /// Returns the sub-item bytes plus the 4-byte header. In Small mode the header length is
        /// the Medium total minus 4.
        /// </summary>
        internal uint AddToPDU(AssociationHandler handler, ScanMode mode, FileLogger logger)
        {
            uint m_PDULength = 0u;
            ItemHeader header = new ItemHeader { ItemType = SubItemBase.UserInfoCode };
            if (mode == ScanMode.Small)
            {
                header.Length = (ushort)(AddToPDU(handler, ScanMode.Medium, logger) - 4u);
            }
            header.AddToPDU(handler, mode);
            string headerText = string.Format("  User information (0x{0:X4})", header.Length);
            Logger.LogDirectional(handler, mode, LogLevel.L_DETAILED, headerText);
            logger?.LogDirection(handler, mode, LogLevel.L_DETAILED, headerText);

            if (mode == ScanMode.Default)
            {
                // Reading consumes sub-items until their sizes add up to the declared length. Each
                // size includes the type byte read just below, so the count stays aligned with the
                // bytes.
                while (m_PDULength < header.Length)
                {
                    byte itemType = 0;
                    handler.WriteByte(mode, ref itemType, TagKind.PdvHeaderSegment);
                    // The item type byte is matched through JobState values, with the 0x53 case
                    // written as a raw value.
                    switch ((JobState)itemType)
                    {
                        case JobState.Queued:
                            m_PDULength += MaxLength.AddToPDU(handler, mode);
                            Logger.LogFormatted(handler, mode, LogLevel.L_DETAILED, "    Max length= {0:D}", (int)MaxLength.MaxLength);
                            logger?.LogFormatInt(handler, mode, LogLevel.L_DETAILED, "    Max length= {0:D}", (int)MaxLength.MaxLength);
                            break;
                        case JobState.Waiting:
                            {
                                m_PDULength += ImplementationClass.AddToPDU(handler, mode);
                                string text = "    Imp UID= " + UidString.ToStringValue(ImplementationClass.SyntaxUid);
                                Logger.LogDirectional(handler, mode, LogLevel.L_DETAILED, text);
                                logger?.LogDirection(handler, mode, LogLevel.L_DETAILED, text);
                                break;
                            }
                        case JobState.Timeout:
                            {
                                m_PDULength += ImplementationVersion.AddToPDU(handler, mode);
                                string text = "    Imp Name= " + UidString.ToStringValue(ImplementationVersion.SyntaxUid);
                                Logger.LogDirectional(handler, mode, LogLevel.L_DETAILED, text);
                                logger?.LogDirection(handler, mode, LogLevel.L_DETAILED, text);
                                break;
                            }
                        case (JobState)0x53: // asynchronous operations window
                            {
                                // A fresh object replaces any earlier window, so the last one read
                                // is kept.
                                AsyncWindow = new AsyncWindowItem();
                                m_PDULength += AsyncWindow.AddToPDU(handler, mode);
                                string text = string.Format("    Async Operations Window: MaxInvoked={0}, MaxPerformed={1}", AsyncWindow.MaxInvoked, AsyncWindow.MaxPerformed);
                                Logger.LogDirectional(handler, mode, LogLevel.L_DETAILED, text);
                                logger?.LogDirection(handler, mode, LogLevel.L_DETAILED, text);
                                break;
                            }
                        case JobState.Cancelled:
                            {
                                RoleSelectionItem role = new RoleSelectionItem();
                                RoleSelections.Add(role);
                                m_PDULength += role.AddToPDU(handler, mode);
                                string text = "    SCU/SCP= " + UidString.ToStringValue(role.SyntaxName) + " SCU=" + (role.ScuRole ? "1" : "0") + " SCP=" + (role.ScpRole ? "1" : "0");
                                Logger.LogDirectional(handler, mode, LogLevel.L_DETAILED, text);
                                logger?.LogDirection(handler, mode, LogLevel.L_DETAILED, text);
                                break;
                            }
                        case JobState.Aborted:
                            {
                                ExtendedNegotiationItem negotiation = new ExtendedNegotiationItem();
                                ExtendedNegotiations.Add(negotiation);
                                m_PDULength += negotiation.AddToPDU(handler, mode);
                                string text = "    Extended Negotiation: " + UidString.ToStringValue(negotiation.ItemName) + " : ";
                                Logger.LogBytes(handler, mode, LogLevel.L_DETAILED, text, negotiation.Data, (uint)negotiation.Data.Length);
                                logger?.LogHexBytes(handler, mode, LogLevel.L_DETAILED, text, negotiation.Data, (uint)negotiation.Data.Length);
                                break;
                            }
                        // Both codes produce a user identity, which is also stored on the handler,
                        // where the writing branch picks it up.
                        case JobState.Blocked:
                        case JobState.Completed:
                            {
                                DicomUserIdentity identity = new DicomUserIdentity();
                                m_PDULength += identity.Write(handler, mode);
                                handler.UserIdentity = identity;
                                Logger.LogDirectional(handler, mode, LogLevel.L_DETAILED, "    User Identity Present - not logged for security reason");
                                logger?.LogDirection(handler, mode, LogLevel.L_DETAILED, "    User Identity Present - not logged for security reason");
                                break;
                            }
                        // Unknown item types are skipped rather than rejected.
                        default:
                            {
                                UnknownItem unknown = new UnknownItem();
                                m_PDULength += unknown.AddToPDU(handler, mode);
                                string text = string.Format("    Unknown item type = {0:X2} - ignored", itemType);
                                Logger.LogDirectional(handler, mode, LogLevel.L_DETAILED, text);
                                logger?.LogDirection(handler, mode, LogLevel.L_DETAILED, text);
                                break;
                            }
                    }
                }
            }
            else
            {
                // Max length is always written first; the other sub-items follow only when present
                // or enabled.
                m_PDULength += MaxLength.AddToPDU(handler, mode);
                Logger.LogFormatted(handler, mode, LogLevel.L_DETAILED, "    Max length= {0:D}", (int)MaxLength.MaxLength);
                logger?.LogFormatInt(handler, mode, LogLevel.L_DETAILED, "    Max length= {0:D}", (int)MaxLength.MaxLength);

                if (UidString.DiffersFromString(ImplementationClass.SyntaxUid, ""))
                {
                    m_PDULength += ImplementationClass.AddToPDU(handler, mode);
                    string text = "    Imp UID= " + UidString.ToStringValue(ImplementationClass.SyntaxUid);
                    Logger.LogDirectional(handler, mode, LogLevel.L_DETAILED, text);
                    logger?.LogDirection(handler, mode, LogLevel.L_DETAILED, text);
                }

                // Role selection items are left out when the DisableRoleSelection registry value
                // is non-zero.
                if (DicomGlobal.GetRegWord("DisableRoleSelection", 0) == 0)
                {
                    foreach (RoleSelectionItem role in RoleSelections)
                    {
                        string text = "    SCU/SCP= " + UidString.ToStringValue(role.SyntaxName) + " SCU=" + (role.ScuRole ? "1" : "0") + " SCP=" + (role.ScpRole ? "1" : "0");
                        Logger.LogDirectional(handler, mode, LogLevel.L_DETAILED, text);
                        logger?.LogDirection(handler, mode, LogLevel.L_DETAILED, text);
                        m_PDULength += role.AddToPDU(handler, mode);
                    }
                }

                // Sent only if a window was set or read and IgnoreAsyncOpsWindow is 0. When
                // ReturnAsyncOpsWindowAsSentBySCU is 0, both counts become 1; otherwise the
                // received values go back unchanged.
                if (AsyncWindow != null && DicomGlobal.GetRegWord("IgnoreAsyncOpsWindow", 0) == 0)
                {
                    if (DicomGlobal.GetRegWord("ReturnAsyncOpsWindowAsSentBySCU", 1) == 0)
                    {
                        AsyncWindow.MaxInvoked = 1;
                        AsyncWindow.MaxPerformed = 1;
                    }
                    m_PDULength += AsyncWindow.AddToPDU(handler, mode);
                    string text = string.Format("    Async Operations Window: MaxInvoked={0}, MaxPerformed={1}", AsyncWindow.MaxInvoked, AsyncWindow.MaxPerformed);
                    Logger.LogDirectional(handler, mode, LogLevel.L_DETAILED, text);
                    logger?.LogDirection(handler, mode, LogLevel.L_DETAILED, text);
                }

                if (UidString.DiffersFromString(ImplementationVersion.SyntaxUid, ""))
                {
                    m_PDULength += ImplementationVersion.AddToPDU(handler, mode);
                    string text = "    Imp Name= " + UidString.ToStringValue(ImplementationVersion.SyntaxUid);
                    Logger.LogDirectional(handler, mode, LogLevel.L_DETAILED, text);
                    logger?.LogDirection(handler, mode, LogLevel.L_DETAILED, text);
                }

                if (IsFirstItem)
                {
                    foreach (ExtendedNegotiationItem negotiation in ExtendedNegotiations)
                    {
                        string text = "    Extended Negotiation: " + UidString.ToStringValue(negotiation.ItemName) + " : ";
                        uint dataLength = negotiation.Data != null ? (uint)negotiation.Data.Length : 0u;
                        Logger.LogBytes(handler, mode, LogLevel.L_DETAILED, text, negotiation.Data, dataLength);
                        logger?.LogHexBytes(handler, mode, LogLevel.L_DETAILED, text, negotiation.Data, dataLength);
                        m_PDULength += negotiation.AddToPDU(handler, mode);
                    }
                }

                // A user identity on the handler is copied onto this item and written last.
                if (handler.UserIdentity != null)
                {
                    UserIdentity = handler.UserIdentity;
                    Logger.LogDirectional(handler, mode, LogLevel.L_DETAILED, "    User Identity Present - not logged for security reason");
                    logger?.LogDirection(handler, mode, LogLevel.L_DETAILED, "    User Identity Present - not logged for security reason");
                    m_PDULength += UserIdentity.Write(handler, mode);
                }
            }

            return m_PDULength + 4u;
        }
    }

    /// <summary>
    /// Reads or writes an association request (RequestType 1) or acceptance (2) body under the
    /// direction's lock. Fields come in order: protocol version, 2 reserved bytes, called AE,
    /// calling AE, 32 reserved bytes, application context, presentation contexts, user information.
    /// For an acceptance with allowInvalidVr, a third AE title replaces the first 16 reserved
    /// bytes. Returns body length plus the 6-byte PDU header.
    /// </summary>
    internal class AssociationRequestPdu
    {
        internal byte RequestType;
        private readonly FileLogger logger;

        internal AssociationRequestPdu(byte requestType, FileLogger logger)
        {
            RequestType = requestType;
            this.logger = logger;
        }

        internal uint AddToPDU(AssociationHandler handler, ScanMode mode)
        {
            lock (handler.GetSyncLock(mode))
            {
                try
                {
                    // FinishSegment writes this as the PDU type of the finished PDU.
                    handler.PduType = RequestType;
                    uint m_value = 0u;
                    int offset = 0;
                    ushort[] version = new ushort[] { 256, 2 };
                    m_value += handler.WriteArray(mode, version, ref offset, 2u, TagKind.PdvHeaderSegment, 0u);
                    m_value += handler.WriteUInt16Value(mode, 2, TagKind.PdvHeaderSegment);
                    // PrimaryValue is the called AE title and BackupValue the calling one,
                    // matching the log lines below.
                    m_value += handler.ReadAeTitle(mode, ref handler.AssociationParameters.PrimaryValue, TagKind.PdvHeaderSegment);
                    m_value += handler.ReadAeTitle(mode, ref handler.AssociationParameters.BackupValue, TagKind.PdvHeaderSegment);
                    if (RequestType == 2 && handler.allowInvalidVr)
                    {
                        m_value += handler.ReadAeTitle(mode, ref handler.AssociationParameters.CurrentValue, TagKind.PdvHeaderSegment);
                    }
                    else
                    {
                        m_value += handler.WriteUInt16Value(mode, 16, TagKind.PdvHeaderSegment);
                    }
                    m_value += handler.WriteUInt16Value(mode, 16, TagKind.PdvHeaderSegment);

                    string kind = "Association " + (RequestType == 1 ? "request" : "acceptance");
                    Logger.LogDirectional(handler, mode, LogLevel.L_DETAILED, kind);
                    logger?.LogDirection(handler, mode, LogLevel.L_DETAILED, kind);

                    string initiating = "  Initiating AET=" + ViewerState.TrimmedText.ToText(handler.AssociationParameters.BackupValue);
                    Logger.LogDirectional(handler, mode, LogLevel.L_DETAILED, initiating);
                    logger?.LogDirection(handler, mode, LogLevel.L_DETAILED, initiating);

                    string called = "  Called AET=" + ViewerState.TrimmedText.ToText(handler.AssociationParameters.PrimaryValue);
                    Logger.LogDirectional(handler, mode, LogLevel.L_DETAILED, called);
                    logger?.LogDirection(handler, mode, LogLevel.L_DETAILED, called);

                    if (mode == ScanMode.Default)
                    {
                        // When reading, each item's type byte is taken here before the item is
                        // parsed. A wrong application-context type is only logged.
                        byte itemType = 0;
                        handler.WriteByte(ScanMode.Default, ref itemType, TagKind.PdvHeaderSegment);
                        if (itemType != 0x10)
                        {
                            Logger.LogDirectional(handler, mode, LogLevel.L_WARN, "Incorrect Type! - not app cxt: " + itemType.ToString());
                            logger?.LogDirection(handler, mode, LogLevel.L_WARN, "Incorrect Type! - not app cxt: " + itemType.ToString());
                        }
                    }

                    m_value += handler.ApplicationContext.AddToPDU(handler, mode);
                    string applicationContext = "  Application Context=" + UidString.ToStringValue(handler.ApplicationContext.SyntaxUid);
                    Logger.LogDirectional(handler, mode, LogLevel.L_DETAILED, applicationContext);
                    logger?.LogDirection(handler, mode, LogLevel.L_DETAILED, applicationContext);

                    if (mode == ScanMode.Default)
                    {
                        byte itemType = 0;
                        handler.WriteByte(ScanMode.Default, ref itemType, TagKind.PdvHeaderSegment);
                        // Reads presentation-context items until a different type byte appears,
                        // then checks that byte is the user-information type 0x50, only logging an
                        // error if not.
                        while (itemType == 0x20 || itemType == 0x21)
                        {
                            DicomContext context = new DicomContext(itemType, RenderMode.Fast, handler.PresentationContexts.Registry);
                            m_value += context.WriteItem(handler, mode, logger);
                            if (itemType == 0x20)
                            {
                                // A requested context is stored as offered by the peer.
                                handler.PresentationContexts.Add(context);
                            }
                            else
                            {
                                // An accepted context must answer one of ours, else error 88. If
                                // it was rejected, ours is removed. If accepted, its transfer
                                // syntax must be one we offered, else error 445, and it is copied
                                // onto our context.
                                DicomContext offered = handler.PresentationContexts[context.PresentationContextId];
                                if (offered == null)
                                {
                                    throw new DicomException(handler, 88);
                                }
                                if (context.RejectReason != 0)
                                {
                                    handler.PresentationContexts.Remove(context.PresentationContextId);
                                }
                                else
                                {
                                    bool matched = false;
                                    foreach (ConformanceItem syntax in offered.OfferedSyntaxes)
                                    {
                                        matched |= UidString.IsSameAs(syntax.SyntaxUid, context.TransferSyntax.SyntaxUid);
                                    }
                                    if (!matched)
                                    {
                                        throw new DicomException(handler, 445);
                                    }
                                    offered.TransferSyntax = context.TransferSyntax;
                                }
                            }
                            handler.WriteByte(ScanMode.Default, ref itemType, TagKind.PdvHeaderSegment);
                        }
                        if (itemType != 0x50)
                        {
                            Logger.LogDirectional(handler, mode, LogLevel.L_ERROR, "Incorrect Type! - not user info\n");
                            logger?.LogDirection(handler, mode, LogLevel.L_ERROR, "Incorrect Type! - not user info\n");
                        }
                    }
                    else
                    {
                        // Writing walks IDs 1 to 255 in order. Contexts marked rejected are
                        // removed after being written, so only accepted ones remain afterwards.
                        for (int id = 1; id <= 255; id++)
                        {
                            if (handler.PresentationContexts.Contains((byte)id))
                            {
                                DicomContext context = handler.PresentationContexts[(byte)id];
                                m_value += context.WriteItem(handler, mode, logger);
                                if (context.RejectReason != 0)
                                {
                                    handler.PresentationContexts.Remove((byte)id);
                                }
                            }
                        }
                    }

                    if (mode == ScanMode.Small)
                    {
                        // Our MaximumPduLength is advertised when sending.
                        handler.PresentationContexts.Registry.MaxLength.MaxLength = handler.MaximumPduLength;
                    }
                    m_value += handler.PresentationContexts.Registry.AddToPDU(handler, mode, logger);

                    if (handler.PresentationContexts.Registry.MaxLength.MaxLength > 0u && mode == ScanMode.Default)
                    {
                        // After reading, the usable buffer shrinks to the smaller of the peer's
                        // maximum and ours, less the margin: peer 32768 and ours 16384 give 16368.
                        // A peer value of 0 leaves the buffer unchanged.
                        uint size = Math.Min(handler.PresentationContexts.Registry.MaxLength.MaxLength, handler.MaximumPduLength) - s_bufferSafetyMarginSize;
                        handler.segments.Reset(size);
                    }

                    // Ends the PDU; when writing this is where it gets framed and flushed.
                    handler.WriteValue(TagKind.PduHeaderSegment, mode, false);
                    return m_value + 6u;
                }
                catch (Exception e)
                {
                    // Any failure aborts the association, flags a DicomException as the cause, and
                    // rethrows.
                    Logger.LogException(null, e, "Error Location 1: ");
                    logger?.LogException(null, e, "Error Location 1: ");
                    handler.EmitPadding(0, 0);
                    if (e is DicomException dicomException)
                    {
                        dicomException.CausedAbort = true;
                    }
                    throw;
                }
            }
        }
    }

    /// <summary>
    /// A-ASSOCIATE-RJ (PDU type 3). The body is one reserved byte followed by result, source and
    /// reason, and the returned size is the body plus the 6-byte header.
    /// </summary>
    internal class AssociationRejectPdu
    {
        internal byte Reason;
        private readonly FileLogger logger;
        internal byte result;
        internal byte source;

        public AssociationRejectPdu(byte result, byte source, byte reason, FileLogger logger)
        {
            this.result = result;
            this.source = source;
            Reason = reason;
            this.logger = logger;
        }

        internal uint AddToPDU(AssociationHandler handler, ScanMode mode)
        {
            uint ItemLength;
            lock (handler)
            {
                handler.PduType = 0x03;
                uint length = 0u
                    + handler.WriteUInt16Value(mode, 1, TagKind.PdvHeaderSegment)
                    + handler.WriteByte(mode, ref this.result, TagKind.PdvHeaderSegment)
                    + handler.WriteByte(mode, ref this.source, TagKind.PdvHeaderSegment)
                    + handler.WriteByte(mode, ref Reason, TagKind.PdvHeaderSegment);
                handler.WriteValue(TagKind.PduHeaderSegment, mode, false);
                Logger.LogFormattedTriple(handler, mode, LogLevel.L_DETAILED, "Association Rejected - result={0:D}, source={1:D}, reason={2:D}", result, source, Reason);
                logger?.LogFormatThreeInts(handler, mode, LogLevel.L_DETAILED, "Association Rejected - result={0:D}, source={1:D}, reason={2:D}", result, source, Reason);
                ItemLength = length + 6u;
            }
            return ItemLength;
        }
    }

    /// <summary>
    /// Release PDU whose Status becomes the PDU type, so one class handles both the request (5) and
    /// the response (6). The body is 4 reserved bytes.
    /// </summary>
    internal class ReleaseResponsePdu
    {
        internal byte Status;
        private readonly FileLogger logger;

        public ReleaseResponsePdu(byte status, FileLogger logger)
        {
            Status = status;
            this.logger = logger;
        }

        internal uint AddToPDU(AssociationHandler handler, ScanMode mode)
        {
            uint ItemLength;
            lock (handler.GetSyncLock(mode))
            {
                handler.PduType = Status;
                uint wordSize = 0u + handler.WriteUInt16Value(mode, 4, TagKind.PdvHeaderSegment);
                handler.WriteValue(TagKind.PduHeaderSegment, mode, false);
                Logger.LogDirectional(handler, mode, LogLevel.L_DETAILED, "Association Closed Normally");
                logger?.LogDirection(handler, mode, LogLevel.L_DETAILED, "Association Closed Normally");
                ItemLength = wordSize + 6u;
            }
            return ItemLength;
        }
    }

    /// <summary>
    /// A-ABORT (PDU type 7): two reserved bytes, then source and reason. The reason/source
    /// constructor is used for sending; the logger one leaves both at 0 to be filled by a read.
    /// </summary>
    internal class AbortPdu
    {
        private readonly FileLogger logger;
        internal byte reason;
        internal byte source;

        public AbortPdu(byte reason, byte source)
        {
            this.reason = reason;
            this.source = source;
        }

        public AbortPdu(FileLogger logger)
        {
            this.logger = logger;
        }

        internal uint AddToPDU(AssociationHandler handler, ScanMode mode)
        {
            uint ItemLength;
            lock (handler.GetSyncLock(mode))
            {
                handler.PduType = 0x07;
                uint wordSize = 0u
                    + handler.WriteUInt16Value(mode, 1, TagKind.PdvHeaderSegment)
                    + handler.WriteUInt16Value(mode, 1, TagKind.PdvHeaderSegment)
                    + handler.WriteByte(mode, ref source, TagKind.PdvHeaderSegment)
                    + handler.WriteByte(mode, ref reason, TagKind.PdvHeaderSegment);
                handler.WriteValue(TagKind.PduHeaderSegment, mode, false);
                Logger.LogFormattedPair(handler, mode, LogLevel.L_DETAILED, "Association Aborted source={0:D}, reason={1:D}", source, reason);
                logger?.LogFormatTwoInts(handler, mode, LogLevel.L_DETAILED, "Association Aborted source={0:D}, reason={1:D}", source, reason);
                ItemLength = wordSize + 6u;
            }
            return ItemLength;
        }
    }

    /// <summary>
    /// 6-byte PDV header. It holds a 4-byte length (Offset, which counts the context ID and flag
    /// bytes), the context ID, and a control byte: bit 1 marks a command, bit 0 the last fragment.
    /// </summary>
    internal class DataTransferHeader
    {
        internal bool IsLastFragment;
        internal bool HasCommand;
        internal uint Offset;
        internal byte Flags;
        internal byte PresentationContextId;

        internal DataTransferHeader()
        {
            IsLastFragment = false;
            this.HasCommand = false;
            this.Offset = 0u;
            this.PresentationContextId = 255;
            this.Flags = 0;
        }

        internal uint AddToPDU(DataElementCodec codec, ScanMode mode)
        {
            codec.WriteItem<uint>(mode, ref this.Offset, TagKind.ItemSegment, 4u);
            codec.WriteByte(mode, ref this.PresentationContextId, TagKind.ItemSegment);
            // Flags are built from the booleans before the byte is handled and decoded after it,
            // so one method serves both directions. A command's last fragment writes 3, and
            // reading 2 sets HasCommand and clears IsLastFragment.
            this.Flags = (byte)((this.HasCommand ? 2 : 0) + (IsLastFragment ? 1 : 0));

            codec.WriteByte(mode, ref this.Flags, TagKind.ItemSegment);
            this.HasCommand = (this.Flags & 2) > 0;
            IsLastFragment = (this.Flags & 1) > 0;
            return 6u;
        }
    }
}
