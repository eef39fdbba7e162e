/*
 * Runs the DICOM upper-layer association protocol on top of DicomCodec: it builds, sends, receives
 * and parses the PDUs for associate request, accept and reject, release, abort and data transfer.
 * Wire structures are handled by methods that take a LogCategory and run in three modes: Read
 * parses, Write emits, and Measure only adds up sizes, which Write uses first to fill in each
 * item's length field. Outgoing bytes collect in the codec buffers behind 6 reserved bytes for the
 * PDU header and 6 more for a PDV header. CloseSlot then writes those headers and sends the PDU,
 * while Allocate pulls headers and payload from the socket on demand. Reads and writes each take
 * their own lock, and the IsOpen, IsClosing and Faulted flags decide whether Dispose,
 * CloseConnection and IsAlive still talk to the peer.
 */
using System;
using System.Net.Sockets;
using System.Collections.Generic;
using System.IO;
using System.Threading;

using WelroVo;
using WelroVo.Enums;
using WelroVo.Internal;
using WelroVo.EventArguments;

/// <summary>
/// Base for one association; subclasses supply GetServer. The session is also the codec that the
/// nested items pass through, so each item reads or writes at the session's current buffer
/// position.
/// </summary>
internal abstract class AssociationSession : DicomCodec, IDisposable
{
    #region Static methods and properties

    /// <summary>
    /// Shared by every session, so the list itself must be locked around changes, as
    /// CloseConnection does before removing its transport.
    /// </summary>
    protected static List<SocketTransport> ActiveConnections = new List<SocketTransport>();

    /// <summary>
    /// Space kept ahead of the data in a buffer: 6 bytes of PDU header (type, reserved byte, 4-byte
    /// length) plus 6 bytes of PDV header (4-byte length, context ID, control byte). With
    /// MaxPduLength 16384 the payload buffer is sized 16372.
    /// </summary>
    private const uint PduHeaderReserve = 12;
    /// <summary>
    /// PDU type codes of the DICOM upper layer. Outgoing PDUs get them through PduType or directly
    /// in CloseSlot, and incoming type bytes are compared against them.
    /// </summary>
    protected const byte AssociateRequestPdu = 0x01;
    protected const byte AssociateAcPdu = 0x02;
    protected const byte AssociateRjPdu = 0x03;
    protected const byte DataTfPdu = 0x04;
    protected const byte ReleaseRqPdu = 0x05;
    protected const byte ReleaseRpPdu = 0x06;
    protected const byte AbortPdu = 0x07;

    /// <summary>
    /// Set by ProcessSlot before the base class handles the slot, and cleared at the end of every
    /// CloseSlot. CloseSlot copies it into the PDV control bit with value 2, which DICOM defines as
    /// the last-fragment flag. A PDV closed at any other time gets that bit cleared.
    /// </summary>
    private bool messageEndPending;
    /// <summary>
    /// True while a command set is written and false for the identifier set. CloseSlot copies it
    /// into the control bit with value 1, which DICOM uses to mark command fragments. On read,
    /// Allocate sets it from that same bit of each incoming PDV.
    /// </summary>
    private bool sendingCommandSet;

    /// <summary>
    /// Context ID for outgoing PDVs. AddPresentationContext picks it before a write, Allocate
    /// overwrites it from each incoming PDV, and WriteDataSet uses it to find the accepted transfer
    /// syntax.
    /// </summary>
    internal byte PresentationContextId;	// current pc ID
    internal bool IsClosing;	// true once the association is being closed

    protected SocketTransport Connection;
    /// <summary>
    /// Static, so message IDs are drawn from one sequence across all sessions in the process; only
    /// NextMessageId changes it.
    /// </summary>
    protected static int MessageIdCounter;
    protected bool IsOpen;	// true if negotiation was successful

    internal DicomUserIdentity UserIdentity; // User identification negotiated

    /// <summary>
    /// IncomingPduHeader.RemainingLength counts PDU body bytes not yet claimed; Allocate reads a
    /// new PDU header only when it reaches zero.
    /// </summary>
    protected PduHeader IncomingPduHeader;
    protected PduHeader OutgoingPduHeader;

    /// <summary>
    /// IncomingPdv holds the header of the PDV being read. Its Length is zeroed once its payload is
    /// claimed, which makes HasData and Allocate fetch the next header.
    /// </summary>
    protected PdvHeader IncomingPdv;
    protected PdvHeader OutgoingPdv;

    /// <summary>
    /// Own maximum PDU size. It sizes the buffers and is sent in the max-length sub-item; the
    /// peer's value can shrink the read buffer but never changes this field.
    /// </summary>
    internal uint MaxPduLength;
    /// <summary>
    /// Type stamped on the next non-data PDU. CloseSlot uses it whenever the Items slot holds
    /// bytes, so each negotiation, reject, release or abort item sets it before ending its PDU.
    /// </summary>
    internal byte PduType;

    /// <summary>
    /// FirstText is read and written as the called AE title and SecondText as the calling title;
    /// ThirdText is used only on the lenient accept path in Negotiate.
    /// </summary>
    internal TextRecord Parameters;
    internal ApplicationContextItem ApplicationContext;

    /// <summary>
    /// Contexts keyed by context ID; its syntaxLookup member carries the user information item
    /// exchanged during negotiation.
    /// </summary>
    internal DicomContextCollection PresentationContexts;

    internal Stream DataStream;
    /// <summary>
    /// Once set, IsAlive returns false and CloseConnection sends no release. It is set on any
    /// transfer error in WriteDataSet and at the end of every CloseConnection.
    /// </summary>
    protected bool Faulted;

    internal abstract DicomServer GetServer();

    internal SocketTransport GetConnection()
    {
        return Connection;
    }

    /// <summary>
    /// Increments the shared counter atomically, so concurrent callers each get a distinct counter
    /// value, then keeps only the low 16 bits: a counter of 65536 gives ID 0, and 65537 gives 1.
    /// </summary>
    internal static UInt16 NextMessageId()
    {
        return (UInt16)Interlocked.Increment(ref MessageIdCounter);
    }
    #endregion  // static
    #region Public methods

    /// <summary>
    /// Only an open association is aborted. SetStatusBytes clears IsOpen, so a second Dispose sends
    /// nothing.
    /// </summary>
    public virtual void Dispose()
    {
        if (IsOpen)
            SetStatusBytes(0, 0);
    }
    #endregion  // public
    #region Private/Internal/Protected methods

    /// <summary>
    /// There is one lock for each direction, so one thread can read while another writes, but two
    /// writers on a session run one at a time. GetLock maps Read to readLock and every other
    /// category, Measure included, to writeLock.
    /// </summary>
    private object readLock = new object();
    private object writeLock = new object();

    /// <summary>
    /// InitialiseBuffers runs last because it sizes the buffers from the MaxPduLength set here.
    /// </summary>
    internal AssociationSession()
    {
        Connection = null;
        // Starts at 1, the value of AssociateRequestPdu, until AddPresentationContext or an
        // incoming PDV sets it.
        PresentationContextId = AssociateRequestPdu;
        IsClosing = false;
        IsOpen = false;
        MaxPduLength = (uint)DicomGlobal.MaximumPDUSize;
        ApplicationContext = new ApplicationContextItem(DicomUIDs.ApplicationContexts.DICOM30);
        PresentationContexts = new DicomContextCollection();

        Parameters = new TextRecord();
        Parameters.Title = "";
        Parameters.Label = "";
        Parameters.Total = 0;
        Parameters.Index = 0;

        IncomingPdv = new PdvHeader();
        IncomingPduHeader = new PduHeader(0);
        OutgoingPdv = new PdvHeader();
        OutgoingPduHeader = new PduHeader(0);

        InitialiseBuffers();
    }

    /// <summary>
    /// Handles one AE title field in any mode. For Write and Measure the title becomes text padded
    /// to 16 characters; for Read the text is filled in and turned back into the trimmed title. The
    /// returned size is whatever TransferString reports for the field.
    /// </summary>
    internal UInt32 ReadCalledAeTitle(LogCategory category, ref TextRecord.TrimmedText title, ReadOptions slot)
    {
        String text = "";
        if (category != LogCategory.Read) text = TextRecord.TrimmedText.ToText(title);
        text = text.PadRight(16);
        UInt32 length = TransferString(category, ref text, 16, 32, slot);
        if (category == LogCategory.Read) title = TextRecord.TrimmedText.FromText(text);
        return length;
    }

    /// <summary>
    /// Tells whether more payload of the current message is left. Buffered bytes count first.
    /// Otherwise, headers of PDVs with no payload (Length 2 or less, just context ID and control
    /// byte) are read until one carries data. It returns false once the current header has the
    /// value-2 control bit set. After the last fragment's payload is claimed, Allocate leaves
    /// Length 0 with that bit still set, so this returns false without touching the socket.
    /// </summary>
    internal override bool HasData()
    {
        if (buffers.GetRemaining(ReadOptions.Data) > 0) return true;

        while (IncomingPdv.Length <= 2)   // end of item..
        {
            if (IncomingPdv.IsCommand) return false;
            IncomingPdv.TransferPdvHeader(this, LogCategory.Read);	// get the next PDV header
        }
        return true;
    }

    internal override System.IO.Stream OpenStream()
    {
        throw new NotImplementedException("Internal Error - StreamCopy");
    }

    /// <summary>
    /// Polls with a zero timeout, so it never blocks. In read mode Socket.Poll also returns true
    /// when the peer has closed the connection, so true can mean a close rather than data.
    /// </summary>
    internal bool HasDataAvailable()
    {
        return (GetConnection().Socket().Poll(0, SelectMode.SelectRead));
    }

    /// <summary>
    /// Builds a three-element command set for this message ID. ReadFromDataSet in Write mode then
    /// adds the group length and sends it as a command message.
    /// </summary>
    internal void SendCommandStatus(UInt16 messageId)
    {
        DicomDataSet commandSet = new DicomDataSet(
            ValidationTypes.Basic);
        commandSet.Add(0x0000, 0x0100, 4095);
        commandSet.Add(0x0000, 0x0120, messageId);
        commandSet.Add(0x0000, 0x0800, 257);
        ReadFromDataSet(commandSet, LogCategory.Write);
    }

    /// <summary>
    /// Splits the UID text on spaces, colons and semicolons, trims each piece and skips empty ones;
    /// for example "1.2 ; 3.4:" adds "1.2" and "3.4". Existing entries in the list are kept.
    /// </summary>
    private static void AddTokens(List<string> list, DicomUid text)
    {
        string str = null;
        String[] tokens = DicomUid.ToText(text).Split(new char[] { ' ', ':', ';' });
        for (int i = 0; i < tokens.Length; i++)
        {
            str = tokens[i].Trim();
            if (str != "")
                list.Add(str);
        }
    }

    /// <summary>
    /// Reads the AbstractSyntax setting, passing the long space-separated list as the second
    /// argument, and splits the result with AddTokens like any syntax list.
    /// </summary>
    internal static List<string> DefaultAbstractSyntaxes()
    {
        string str;
        List<string> syntaxes = new List<string>();

        str = DicomGlobal.GetRegString("AbstractSyntax",
                                                "1.2.840.10008.1.1 " +
                                                "1.2.840.10008.5.1.4.1.1.1 " +
                                                "1.2.840.10008.5.1.4.1.1.1.1 " +
                                                "1.2.840.10008.5.1.4.1.1.1.1.1 " +
                                                "1.2.840.10008.5.1.4.1.1.1.2 " +
                                                "1.2.840.10008.5.1.4.1.1.1.2.1 " +
                                                "1.2.840.10008.5.1.4.1.1.1.3 " +
                                                "1.2.840.10008.5.1.4.1.1.1.3.1 " +
                                                "1.2.840.10008.5.1.4.1.1.104.1 " +
                                                "1.2.840.10008.5.1.4.1.1.11.1 " +
                                                "1.2.840.10008.5.1.4.1.1.11.2 " +
                                                "1.2.840.10008.5.1.4.1.1.11.3 " +
                                                "1.2.840.10008.5.1.4.1.1.11.4 " +
                                                "1.2.840.10008.5.1.4.1.1.12.1 " +
                                                "1.2.840.10008.5.1.4.1.1.12.2 " +
                                                "1.2.840.10008.5.1.4.1.1.128 " +
                                                "1.2.840.10008.5.1.4.1.1.2 " +
                                                "1.2.840.10008.5.1.4.1.1.2.1 " +
                                                "1.2.840.10008.5.1.4.1.1.20 " +
                                                "1.2.840.10008.5.1.4.1.1.3 " +
                                                "1.2.840.10008.5.1.4.1.1.3.1 " +
                                                "1.2.840.10008.5.1.4.1.1.4 " +
                                                "1.2.840.10008.5.1.4.1.1.4.1 " +
                                                "1.2.840.10008.5.1.4.1.1.4.2 " +
                                                "1.2.840.10008.5.1.4.1.1.6 " +
                                                "1.2.840.10008.5.1.4.1.1.6.1 " +
                                                "1.2.840.10008.5.1.4.1.1.7 " +
                                                "1.2.840.10008.5.1.4.1.1.7.1 " +
                                                "1.2.840.10008.5.1.4.1.1.7.2 " +
                                                "1.2.840.10008.5.1.4.1.1.7.3 " +
                                                "1.2.840.10008.5.1.4.1.1.77.1.1 " +
                                                "1.2.840.10008.5.1.4.1.1.77.1.2 " +
                                                "1.2.840.10008.5.1.4.1.1.77.1.3 " +
                                                "1.2.840.10008.5.1.4.1.1.77.1.4 " +
                                                "1.2.840.10008.5.1.4.1.1.77.1.4.1 " +
                                                "1.2.840.10008.5.1.4.1.1.88.11 " +
                                                "1.2.840.10008.5.1.4.1.1.88.2 " +
                                                "1.2.840.10008.5.1.4.1.1.88.22 " +
                                                "1.2.840.10008.5.1.4.1.1.88.3 " +
                                                "1.2.840.10008.5.1.4.1.1.88.33 " +
                                                "1.2.840.10008.5.1.4.1.1.88.4 " +
                                                "1.2.840.10008.5.1.4.1.1.88.40 " +
                                                "1.2.840.10008.5.1.4.1.1.88.50 " +
                                                "1.2.840.10008.5.1.4.1.1.88.59 " +
                                                "1.2.840.10008.5.1.4.1.1.88.65 ");
        AddTokens(syntaxes, DicomUid.FromText(str));

        return syntaxes;
    }

    /// <summary>
    /// Ends the association with a release exchange: it sends a release request, reads the reply's
    /// type byte and, for a release response, parses the rest. Any other reply type is only logged.
    /// Errors are logged and swallowed rather than thrown.
    /// </summary>
    internal void CloseConnection()
    {
        lock (this)
        {
            // A transport that is already disconnected counts as closing, so no release is tried
            // on it.
            if (GetConnection().IsDisconnected())
                this.IsClosing = true;

            try
            {
                // Nothing is sent on a closing or faulted session, but the finally block below
                // still runs.
                if (IsClosing || Faulted) return;

                ReleaseItem release = new ReleaseItem();
                release.MessageKind = ReleaseRqPdu;
                release.WriteRelease(this, LogCategory.Write);
                byte pduType = 0;
                // The reply's first byte is read on its own so its type can be checked before
                // WriteRelease parses the rest of that PDU.
                TransferByte(LogCategory.Read, ref pduType, ReadOptions.Raw);	// swallow PDU
                if (pduType == ReleaseRpPdu)
                {
                    release.MessageKind = pduType;
                    release.WriteRelease(this, LogCategory.Read);
                }
                else
                {
                    Logger.LogFormattedInt(this, LogCategory.Read, LogLevel.L_WARN, "Release responses wrong - {0:D}\n", pduType);
                }

                IsOpen = false;
                GetConnection().Close2();
            }
            catch (DicomException dicomError)
            {
                Logger.LogDirectional(this, LogCategory.Read, LogLevel.L_LOG, "Caught DO exception: " + dicomError.Message);
            }
            catch (Exception ex)
            {
                Logger.LogDirectional(this, LogCategory.Read, LogLevel.L_LOG, "Caught generic exception: " + ex.Message);
            }
            finally
            {
                // Runs on every path, the early return included, so afterwards the transport is
                // out of ActiveConnections and Faulted is set. IsAlive then returns false and
                // further calls skip the release.
                lock (ActiveConnections) ActiveConnections.Remove(GetConnection()); // in case we are in here while the server is closing down !!

                this.Faulted = true;
            }
        }
    }

    /// <summary>
    /// Offered lists are used when proposing contexts and accepted lists when answering them; the
    /// two differ only in the group fallback GetTransferSyntaxes uses.
    /// </summary>
    internal static List<string> GetOfferedTransferSyntaxes(DicomUid abstractSyntax, DicomUid transferSyntaxes)
    {
        return GetTransferSyntaxes(abstractSyntax, transferSyntaxes, true);
    }

    internal static List<string> GetAcceptedTransferSyntaxes(DicomUid abstractSyntax, DicomUid transferSyntaxes)
    {
        return GetTransferSyntaxes(abstractSyntax, transferSyntaxes, false);
    }

    /// <summary>
    /// Picks the list in this order: the explicit transferSyntaxes text if it is non-empty; else
    /// the TransferSyntax setting for this abstract syntax; else the general TransferSyntax
    /// setting; and only if all are empty, the defaults of the abstract syntax's group. For
    /// example, an explicit "1.2 1.3" returns ["1.2", "1.3"] without reading any setting.
    /// </summary>
    internal static List<string> GetTransferSyntaxes(DicomUid abstractSyntax, DicomUid transferSyntaxes, Boolean offered)
    {
        string text;
        List<string> syntaxes = new List<string>();

        if (DicomUid.IsNotEqualToText(transferSyntaxes, ""))
        {
            text = DicomUid.ToText(transferSyntaxes);
        }
        else
        {
            // The per-syntax setting name is TransferSyntax\ followed by the abstract syntax UID
            // text.
            text = DicomGlobal.GetRegString(@"TransferSyntax\" + DicomUid.ToText(abstractSyntax), "");
            if (text == "")
                text = DicomGlobal.GetRegString(@"TransferSyntax\", "");
        }

        if (!string.IsNullOrEmpty(text))
        {
            AddTokens(syntaxes, DicomUid.FromText(text));
            return syntaxes;
        }

        SOPClassGroups group = DicomGlobal.FindGroup(DicomUid.ToText(abstractSyntax));
        if (offered)
            return DicomGlobal.OfferedTransferSyntaxes(group);
        return DicomGlobal.AcceptedTransferSyntaxes(group);
    }

    /// <summary>
    /// The payload buffer is kept PduHeaderReserve bytes smaller than the maximum PDU, leaving room
    /// for both headers.
    /// </summary>
    private void InitialiseBuffers()
    {
        buffers.InitParts(MaxPduLength);      // initial buffer size
        buffers.ResizeBuffer(MaxPduLength - PduHeaderReserve);
        ResetCounters();
    }

    /// <summary>
    /// Sets the slot limits to 0, 6, 6 and 12, matching a 6-byte PDU header followed by a 6-byte
    /// PDV header ahead of any data, and zeroes the outgoing remaining length. It runs after each
    /// sent PDU and when a Write ends a PDU slot.
    /// </summary>
    private void ResetCounters()	// reset all PDU read/write counters
    {
        buffers.SetLimit(ReadOptions.Pdu, 0);
        buffers.SetLimit(ReadOptions.Items, 6);
        buffers.SetLimit(ReadOptions.Pdv, 6);
        buffers.SetLimit(ReadOptions.Data, PduHeaderReserve);

        OutgoingPduHeader.RemainingLength = 0;
    }

    /// <summary>
    /// The message-end flag is raised before the base class runs so a PDV closed during this call
    /// carries it. On read, unless the value slot is Raw, every read cursor and start returns to
    /// zero and the current PDV is emptied. A non-flush call also zeroes RemainingLength, so the
    /// next Allocate starts a new PDU. A flush keeps it, so an identifier set can follow its
    /// command set in the same PDU.
    /// </summary>
    internal override void ProcessSlot(ReadOptions slot, LogCategory category, Boolean flush)
    {
        messageEndPending = true;
        base.ProcessSlot(slot, category, flush);

        if (category == LogCategory.Read)
        {
            if (valueSlot != ReadOptions.Raw)
            {
                buffers.InitParts(MaxPduLength);
                foreach (ReadOptions part in new[] { ReadOptions.Data, ReadOptions.Pdv, ReadOptions.Pdu, ReadOptions.Items })
                {
                    buffers.SetCursor(part, 0);
                    buffers.SetStart(part, 0);
                }
                IncomingPdv.Length = 0;
                if (!flush)
                    IncomingPduHeader.RemainingLength = 0;	// this flags as a 'new' PDU after a flush
            }

            IncomingPdv.IsCommand = false;
            // A new header resets the context ID to 0xFF and clears both control flags, so nothing
            // from the finished message carries into the next one.
            IncomingPdv = new PdvHeader();
        }

        // Ending a PDU on the write side resets the outgoing layout for the next PDU.
        if (category == LogCategory.Write && slot == ReadOptions.Pdu)
            ResetCounters();
    }

    /// <summary>
    /// Passes the call to WriteDataSet, which takes the lock for the category.
    /// </summary>
    internal override uint ReadFromDataSet(DicomDataSet dataSet, LogCategory category)
    {
        return WriteDataSet(dataSet, category, false);
    }

    internal object GetLock(LogCategory category)
    {
        if (category == LogCategory.Read) return readLock;
        else return writeLock;
    }

    /// <summary>
    /// Sends or receives one DIMSE message: first the command set, then, when DataSetPresent is
    /// set, the identifier set in the accepted transfer syntax of the current presentation context.
    /// Any failure closes the transport and sets Faulted before the error leaves. Errors that are
    /// not DicomException are wrapped in one.
    /// </summary>
    internal uint WriteDataSet(DicomDataSet dataSet, LogCategory category, Boolean flush)
    {
        object @lock = GetLock(category);
        lock (@lock)
        {
            UInt32 length = 0;
            try
            {
                f(DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);		// sending cmd set - use this..
                // Raised so the command set's PDVs carry the command bit; it is lowered again
                // before the identifier set.
                sendingCommandSet = true;

                // Any existing group length is removed first, then the remaining elements are
                // measured and the result added. The length therefore never counts itself or a
                // stale value.
                if (category == LogCategory.Write)
                {
                    // length of command group
                    dataSet.Remove(Keyword.CommandGroupLength);
                    dataSet.Add(new DicomAttribute(Keyword.CommandGroupLength,
                                                   dataSet.WriteElements(this, LogCategory.Measure),
                                                   dataSet));
                }

                dataSet.WriteElements(this, category);
                // Ends the command set's PDV before the identifier starts, so command and data
                // never share a PDV.
                ProcessSlot(ReadOptions.Pdv, category, true);

                if (dataSet.DataSetPresent)
                {
                    try
                    {
                        if (category == LogCategory.Read)
                        {
                            // On read, an empty identifier set is created to receive the data, and
                            // the command set's label gets the implementation class UID held in
                            // the negotiated user information.
                            dataSet.IdentifierSet = new DicomDataSet(ValidationTypes.None);
                            dataSet.label = DicomUid.ToText(PresentationContexts.syntaxLookup.ImplementationClassItem.Uid);
                        }
                        else
                        {
                            // An empty identifier set gets one placeholder element, so a data PDV
                            // is still written.
                            if (dataSet.IdentifierSet.Count == 0)
                                dataSet.IdentifierSet.Add(new DicomAttribute(DicomUtilities.MakeKeyword(8, 0), 0u, dataSet.IdentifierSet));

                            // Unless CombinePDVs is set, the command PDU goes out now and the
                            // identifier follows in its own PDU.
                            if (!DicomGlobal.CombinePDVs)
                                ProcessSlot(ReadOptions.Pdu, category, false);
                        }

                        sendingCommandSet = false;
                        // The chosen context must exist, since its accepted syntax governs the
                        // identifier set.
                        if (PresentationContexts[PresentationContextId] == null) throw new DicomException(this, 472);
                        f(DicomUid.ToText(PresentationContexts[PresentationContextId].AcceptedSyntax.Uid));

                        dataSet.IdentifierSet.WriteElements(this, category);
                        dataSet.IdentifierSet.CommandSet = dataSet;
                        ProcessSlot(ReadOptions.Pdv, category, false);
                    }
                    catch (Exception dicomError)
                    {
                        // A failure in the identifier set also aborts the association: the abort
                        // flag is set, an abort PDU is sent and Dispose runs before the rethrow.
                        // The outer handlers below then also close the transport and set Faulted.
                        Logger.LogMessage(this, LogLevel.L_ERROR, "Error during transfer:" + dicomError.Message);
                        if ((dicomError) is DicomException) ((dicomError as DicomException).abortFlag) = true;
                        SetStatusBytes(0, 0);
                        Dispose();
                        throw;
                    }
                }

                // Ends the message's PDU; on write this sends it.
                ProcessSlot(ReadOptions.Pdu, category, false);
            }
            catch (DicomException dicomError)
            {
                // The exception is tagged with this session for logging. Errors while closing are
                // ignored, so the caller sees the first failure.
                dicomError.logSource = this;
                try
                {
                    Connection.Close2();
                }
                catch (Exception)
                {
                }
                Faulted = true;
                throw dicomError;
            }
            catch (Exception ex)
            {
                string text = ex.ToString();
                try
                {
                    Connection.Close2();
                }
                catch (Exception)
                {
                }
                Faulted = true;
                // Other exceptions are wrapped with their ToString text, which includes the stack
                // trace, and kept as the inner exception.
                throw new DicomException(this, 50, text, ex);
            }
            return length;
        }
    }

    /// <summary>
    /// Marks the session closing so no further PDUs are sent, reads an abort PDU body for its
    /// source and reason, and then always throws a DicomException that carries both.
    /// </summary>
    internal override void ResetState()
    {
        AbortItem abort;

        IsClosing = true;
        abort = new AbortItem();
        abort.WriteAbort(this, LogCategory.Read);
        throw new DicomException(this, 94, abort.Source, abort.Reason);
    }

    /// <summary>
    /// Sends an abort PDU with the given reason and source, then shuts down the socket; any failure
    /// is ignored. The session is marked closing and not open in every case, so Dispose will not
    /// abort again and CloseConnection will not try a release.
    /// </summary>
    internal override void SetStatusBytes(Byte reason, Byte source)
    {
        try
        {
            new AbortItem { Reason = reason, Source = source }.WriteAbort(this, LogCategory.Write);
            GetConnection().ShutdownSocket();     // close the connection - no more reading!
        }
        catch { }

        IsClosing = true;

        IsOpen = false;	// so disposal knows we close now..
    }

    /// <summary>
    /// Usable only with a transport, while not closing and not faulted.
    /// </summary>
    internal bool IsAlive()
    {
        if (this.GetConnection() == null) return false;
        if (IsClosing) return false;
        return !this.Faulted;
    }

    /// <summary>
    /// Fills a read slot from the socket with exactly the bytes that slot needs, keeping
    /// IncomingPduHeader.RemainingLength in step so no read passes the current PDU. Data gets one
    /// PDV's payload. Pdv gets the 6-byte PDV header, reading a new PDU header first when the last
    /// PDU is used up. Pdu gets 6 bytes, and Items gets the whole body of the PDU whose header it
    /// reads.
    /// </summary>
    internal override void Allocate(ReadOptions slot, uint size)
    {
        buffers.SetCursor(slot, 0);
        uint length = 0;

        switch (slot)
        {
            case ReadOptions.Data:
                // PDVs without payload are skipped unless the value-2 control bit is set, so an
                // empty final fragment still ends the message.
                while (IncomingPdv.Length <= 2 && !IncomingPdv.IsCommand)
                    IncomingPdv.TransferPdvHeader(this, LogCategory.Read);

                if (IncomingPduHeader.RemainingLength == 0)
                    throw new DicomException(this, 444);

                // On read this follows the incoming value-1 control bit, the command bit, rather
                // than what is being sent.
                sendingCommandSet = IncomingPdv.IsLastFragment;
                if (PresentationContextId != IncomingPdv.PresentationContextId)
                    Logger.LogFormattedInt(this, LogCategory.Read, LogLevel.L_DETAILED, "PCID = {0:D}", IncomingPdv.PresentationContextId);

                PresentationContextId = IncomingPdv.PresentationContextId;          // pc ID of this fragment
                // The PDV length counts its context ID and control byte, so it must be at least 2,
                // and the payload must fit in what is left of the PDU. For example, a 1008-byte
                // PDU with one PDV of length 1004 has 1002 left after the Pdv step; 1004 - 2 =
                // 1002 fits, so 1002 bytes are read and RemainingLength drops to 0.
                if (IncomingPdv.Length < 2 || IncomingPdv.Length - 2 > IncomingPduHeader.RemainingLength)
                    throw new DicomException(this, 444);
                UInt32 dataLength = IncomingPdv.Length - 2;	// all PDVs have 2 bytes in their header..
                // Zeroing the length marks this PDV as used, so the next Data allocation or
                // HasData fetches another header.
                IncomingPdv.Length = 0;
                IncomingPduHeader.RemainingLength -= dataLength;
                length = dataLength;
                break;

            case ReadOptions.Pdv:
                // A new PDU header is read only when the previous PDU is used up; otherwise the
                // next PDV comes from the same PDU.
                if (IncomingPduHeader.RemainingLength == 0)
                    IncomingPduHeader.TransferHeader(this, LogCategory.Read);

                // Only data PDUs may carry PDVs; any other type ends the read with an error
                // carrying that type.
                if (IncomingPduHeader.PduType != DataTfPdu)
                    throw new DicomException(this, 12, IncomingPduHeader.PduType);

                if (IncomingPduHeader.RemainingLength < 6)
                    throw new DicomException(this, 444);

                // The 6 header bytes (4-byte length, context ID, control byte) are charged to the
                // PDU before its payload is.
                IncomingPduHeader.RemainingLength -= 6;
                length = 6;
                break;

            case ReadOptions.Pdu:
                length = 6;
                break;

            case ReadOptions.Items:
                // Association-level PDUs are read whole; the item parsers then work from the
                // buffered body.
                IncomingPduHeader.TransferHeader(this, LogCategory.Read);
                length = IncomingPduHeader.RemainingLength;
                break;
        }

        buffers.ReadFromStream(GetConnection().a(), length, slot, true);
        // Payload reads log at the all-bytes level, and header and item reads at the limited
        // level.
        LogLevel level = LogLevel.L_LIMITEDBYTESIN;
        if (slot == ReadOptions.Data)
            level = LogLevel.L_ALLBYTESIN;
        buffers.LogSegment(this, level, slot);
    }

    /// <summary>
    /// Write-side partner of Allocate: it completes the header for a slot and, for a PDU, sends it.
    /// Ending Data ends the whole PDU.
    /// </summary>
    internal override void CloseSlot(ReadOptions slot)
    {
        UInt32 pduLength = 0;

        // Once closing, nothing more goes to the peer: pending headers and PDUs are left unsent.
        if (IsClosing) return;

        switch (slot)
        {
            case ReadOptions.Data:
                CloseSlot(ReadOptions.Pdu);
                break;

            case ReadOptions.Pdv:
                // Writes the header of the PDV whose data is in the buffer. Its length is the data
                // plus 2 for the context ID and control byte, so 100 data bytes give length 102.
                // The PDV and Data limits then move on from the Data limit captured before the
                // header was written, with six bytes kept for the next PDV header, so more PDVs
                // can follow in the same PDU.
                if (buffers.GetAvailable(ReadOptions.Data) > 0)
                {
                    uint limit = buffers.GetLimit(ReadOptions.Data);
                    OutgoingPdv.Length = buffers.GetAvailable(ReadOptions.Data) + 2;
                    OutgoingPdv.PresentationContextId = PresentationContextId;
                    // The control byte gets the value-2 bit only while a slot is being ended, and
                    // the value-1 bit while a command set is being sent.
                    OutgoingPdv.IsCommand = messageEndPending;
                    OutgoingPdv.IsLastFragment = sendingCommandSet;
                    OutgoingPdv.TransferPdvHeader(this, LogCategory.Write);
                    buffers.SetLimit(ReadOptions.Pdv, limit);
                    buffers.SetLimit(ReadOptions.Data, limit + 6);
                }
                break;

            case ReadOptions.Pdu:
                // A PDU carries either association items or PDVs. With items buffered, its length
                // is the items plus the 6-byte header and its type comes from PduType. Otherwise
                // the open PDV is closed first, the PDV limit gives the PDU length, and the type
                // is data transfer.
                if (buffers.GetAvailable(ReadOptions.Items) > 0)
                {
                    pduLength = buffers.GetAvailable(ReadOptions.Items) + 6;
                    OutgoingPduHeader.PduType = this.PduType;
                }
                else
                {
                    CloseSlot(ReadOptions.Pdv);
                    pduLength = buffers.GetLimit(ReadOptions.Pdv);
                    OutgoingPduHeader.PduType = DataTfPdu;
                }

                // The length field leaves out the 6 header bytes: 74 bytes of items give pduLength
                // 80 and a length field of 74.
                OutgoingPduHeader.RemainingLength = pduLength - 6;
                OutgoingPduHeader.TransferHeader(this, LogCategory.Write);
                buffers.LogHeader(this, LogLevel.L_LIMITEDBYTESOUT, slot);
                buffers.LogHeader(this, LogLevel.L_ALLBYTESOUT, slot == ReadOptions.Data ? slot : ReadOptions.Items);

                // The whole PDU, header included, goes out in one write, and the counters reset
                // for the next PDU.
                buffers.WriteToStream(GetConnection().a(), (int)pduLength);
                ResetCounters();
                break;
        }

        // Cleared after every close, so only a close started by ProcessSlot sees the message-end
        // flag.
        messageEndPending = false;
    }

    /// <summary>
    /// Chooses the presentation context for the next outgoing message. A given contextId wins if it
    /// exists and matches the abstract syntax, or if the abstract syntax text is REPLY. Otherwise
    /// the first context that matches the abstract syntax and has transferSyntax as its accepted
    /// syntax is taken. Next comes one whose accepted syntax is in transferSyntaxes, then any
    /// context with a matching abstract syntax. If none matches, an error naming the abstract
    /// syntax is thrown.
    /// </summary>
    internal void AddPresentationContext(DicomUid abstractSyntax, byte contextId, DicomUid transferSyntax, IEnumerable<string> transferSyntaxes)
    {
        PresentationContextId = 0;

        if (PresentationContexts.Contains(contextId) &&
            (PresentationContexts[contextId].AbstractSyntaxValue.MatchesSyntax(abstractSyntax) || DicomUid.IsEqualToText(abstractSyntax, "REPLY")))
        {
            _ = PresentationContexts[contextId];
            PresentationContextId = contextId;
        }
        else
        {
            bool found = false;

            if (DicomUid.IsNotEqualToText(transferSyntax, ""))
            {
                foreach (DicomContext current in PresentationContexts)
                {
                    if (!current.AbstractSyntaxValue.MatchesSyntax(abstractSyntax))
                        continue;
                    if (!DicomUid.IsEqual(current.AcceptedSyntax.Uid, transferSyntax))
                        continue;

                    PresentationContextId = current.ContextNumber;
                    found = true;
                    break;
                }
            }

            if (!found && transferSyntaxes != null)
            {
                // The outer loop runs over the caller's list, so the caller's order, not the order
                // of the contexts, decides between several matches.
                foreach (string syntax in transferSyntaxes)
                {
                    foreach (DicomContext current in PresentationContexts)
                    {
                        if (!current.AbstractSyntaxValue.MatchesSyntax(abstractSyntax))
                            continue;
                        if (!DicomUid.IsEqualToText(current.AcceptedSyntax.Uid, syntax))
                            continue;

                        PresentationContextId = current.ContextNumber;
                        found = true;
                        break;
                    }
                    if (found) break;
                }
            }

            if (!found)
            {
                foreach (DicomContext current in PresentationContexts)
                {
                    if (!current.AbstractSyntaxValue.MatchesSyntax(abstractSyntax))
                        continue;

                    PresentationContextId = current.ContextNumber;
                    found = true;
                    break;
                }

                if (!found)
                    throw new DicomException(this, 15, DicomUid.ToText(abstractSyntax));
            }
        }

        if (PresentationContextId != 0)
            Logger.LogFormattedInt(this, LogCategory.Write, LogLevel.L_DETAILED, "PCID = {0:D}", PresentationContextId);
    }

    /// <summary>
    /// Builds N-EVENT-REPORT arguments from the command set's EventTypeID, hands the same instance
    /// first to the association and then to the server, skipping either one when it is null, and
    /// returns it.
    /// </summary>
    internal N_Event_ReportArgs CreateEventArgs(CommandMessage message, DicomAssociation association, bool isResponse, DicomServer server)
    {
        int v = 0;
        N_Event_ReportArgs eventArgs = new N_Event_ReportArgs(association, message.CommandSet.LookupAttribute(Keyword.EventTypeID).GetUInt16Value(), message, v);

        if (association != null)
            association.a(eventArgs);     // do callback

        if (server != null)
            server.a(eventArgs);

        return eventArgs;
    }

    internal void ConfigureTimeouts()
    {
        ApplyTimeouts(true, true);
    }

    /// <summary>
    /// Both values start from DicomGlobal.Timeout times 1000 with a floor of 20000: Timeout 5 gives
    /// 20000 for both, and Timeout 30 gives 30000. A false flag sends 0 instead. The first value
    /// goes to Connection.a and the second to Connection.b.
    /// </summary>
    internal void ApplyTimeouts(bool applyFirst, bool applySecond)
    {
        int firstTimeout = DicomGlobal.Timeout * 1000;
        if (firstTimeout < 20000)
            firstTimeout = 20000;

        int secondTimeout = firstTimeout;
        if (!applyFirst)
            firstTimeout = 0;
        if (!applySecond)
            secondTimeout = 0;

        Connection.a(firstTimeout);
        Connection.b(secondTimeout);
    }

    /// <summary>
    /// Turns association-reject codes into text: the raw numbers first, then the meaning of result,
    /// source and reason as defined for DICOM A-ASSOCIATE-RJ. For example (1, 1, 7) gives
    /// "Result=1, Source=1, Reason=7 Result = Permanent rejection, Source = Service-user, Reason =
    /// called-AE-title-not-recognized". An unknown source adds no reason text.
    /// </summary>
    protected internal string DescribeRejectReason(int result, int source, int reason)
    {
        string myErrString = string.Format("Result={0:D}, Source={1:D}, Reason={2:D} ",
                                           result, source, reason);

        if (result == 1)
            myErrString = myErrString + "Result = Permanent rejection, ";
        else if (result == 2)
            myErrString = myErrString + "Result = Transient rejection, ";
        else
            myErrString = myErrString + "Result = [illegal code], ";

        switch (source)
        {
            case 1:
                myErrString = myErrString + "Source = Service-user, ";
                switch (reason)
                {
                    case 1:
                        myErrString = myErrString + "Reason = no-reason-given";
                        break;
                    case 2:
                        myErrString = myErrString + "Reason = application-context-name-not-supported";
                        break;
                    case 3:
                        myErrString = myErrString + "Reason = calling-AE-title-not-recognized";
                        break;
                    case 4:
                    case 5:
                    case 6:
                        myErrString = myErrString + "Reason = reserved";
                        break;
                    case 7:
                        myErrString = myErrString + "Reason = called-AE-title-not-recognized";
                        break;
                    case 8:
                    case 9:
                    case 10:
                        myErrString = myErrString + "Reason = reserved";
                        break;
                    default:
                        myErrString = myErrString + "Reason = [illegal code]";
                        break;
                }
                break;

            case 2:
                myErrString = myErrString + "Source = Service-provider (ACSE related function), ";
                if (reason == 1)
                    myErrString = myErrString + "Reason = no-reason-given";
                else if (reason == 2)
                    myErrString = myErrString + "Reason = protocol-version-not-supported";
                else
                    myErrString = myErrString + "Reason = [illegal code]";
                break;

            case 3:
                myErrString = myErrString + "Source = Service-provider (Presentation related function), ";
                switch (reason)
                {
                    case 0:
                        myErrString = myErrString + "Reason = reserved";
                        break;
                    case 1:
                        myErrString = myErrString + "Reason = temporary-congestion";
                        break;
                    case 2:
                        myErrString = myErrString + "Reason = local-limit-exceeded";
                        break;
                    case 3:
                    case 4:
                    case 5:
                    case 6:
                    case 7:
                        myErrString = myErrString + "Reason = reserved";
                        break;
                    default:
                        myErrString = myErrString + "Reason = [illegal code]";
                        break;
                }
                break;

            default:
                myErrString = myErrString + "Source = [illegal code], ";
                break;
        }

        return myErrString;
    }

    /// <summary>
    /// Waits for the next PDU and branches on its type byte. A data PDU is read as a command
    /// message, with any identifier set, and returned with IsResponse false. A release request is
    /// read and answered with a release response, and the returned message has IsResponse true and
    /// no command set. Any other type throws with that type in the error.
    /// </summary>
    protected CommandMessage NegotiateAssociation(DicomAssociation association)	// read the next message or release request
    {
        CommandMessage message = new CommandMessage();

        byte type = 0x00;
        DicomDataSet commandSet = new DicomDataSet(ValidationTypes.None);

        // The type byte is read with the first timeout set to 0, and both are restored right
        // after, so only the wait for a new PDU runs under different timeouts.
        ApplyTimeouts(false, true);
        TransferByte(LogCategory.Read, ref type, ReadOptions.Raw);
        ApplyTimeouts(true, true);

        if (type == DataTfPdu)
        {
            isDirty = false;

            // get presentation data
            WriteDataSet(commandSet, LogCategory.Read, true);

            message.CommandSet = commandSet;
            // Priority carries the presentation context ID of the received message.
            message.Priority = PresentationContextId;
            message.IsResponse = false;
        }
        else if (type == ReleaseRqPdu)
        {
            ReleaseItem release = new ReleaseItem { MessageKind = ReleaseRqPdu };
            release.WriteRelease(this, LogCategory.Read);
            release.MessageKind = ReleaseRpPdu;
            release.WriteRelease(this, LogCategory.Write);
            message.IsResponse = true;
        }
        else
        {
            throw new DicomException(this, 78, type);
        }

        return message;
    }
    #endregion  // private
    #region nested classes

    /// <summary>
    /// Extended negotiation sub-item: a SOP class UID followed by opaque service data. Its item
    /// length covers the UID length field, the UID and the data; a 20-byte UID with 8 data bytes
    /// gives item length 30 and 34 bytes in all once type, reserved byte and length are added.
    /// </summary>
    internal class ExtendedNegotiationItem
    {
        internal DicomUid SopClassUid;
        internal byte[] Data;

        internal ExtendedNegotiationItem()
        {
            this.Data = null;
        }

        internal UInt32 WriteNegotiation(AssociationSession session, LogCategory category)
        {
            UInt16 itemLength = 0;
            UInt16 uidLength = 0;
            UInt16 dataLength = 0;

            // On read the lengths come from the stream, so the UID length is computed from the UID
            // only when writing or measuring.
            if (category != LogCategory.Read)
                uidLength = (UInt16)SopClassUid.Length();

            if (category == LogCategory.Write)
            {
                // Measure runs the same code without output, and subtracting 4 removes the type,
                // reserved and length bytes that the item length leaves out. The type byte is
                // written only on Write because on read the caller has already consumed it.
                itemLength = (UInt16)(WriteNegotiation(session, LogCategory.Measure) - 4);
                session.WriteByteValue(category, 0x56, ReadOptions.Items);
            }

            // The leading 1 counts the type byte in every mode, so the result is the full item
            // size the caller adds to its running total.
            UInt32 length = 1u + session.WriteUInt16Padding(category, 1, ReadOptions.Items)
                               + session.TransferUInt16Element(category, ref itemLength, ReadOptions.Items)
                               + session.TransferUInt16Element(category, ref uidLength, ReadOptions.Items)
                               + session.TransferTextValue(category, ref SopClassUid, uidLength, ReadOptions.Items);

            if (category == LogCategory.Read)
            {
                // The item length must cover the UID and its 2-byte length field, and the rest is
                // data: item length 30 with a 20-byte UID leaves 8 bytes.
                if (itemLength < uidLength + 2)
                    throw new DicomException(session, 444);
                dataLength = (UInt16)(itemLength - uidLength - 2);
                this.Data = DicomUtilities.AllocateBytes(dataLength);
            }

            return length + session.TransferByteArray(category, ref this.Data, (UInt32)this.Data.Length, ReadOptions.Items);
        }
    }

    /// <summary>
    /// Role selection sub-item for one SOP class. Each role is one byte, of which only the low bit
    /// is kept on read.
    /// </summary>
    internal class RoleSelectionItem
    {
        internal DicomUid SopClassUid;		// abstract syntax
        internal bool ScuRole;		// scu role
        internal bool ScpRole;		// scp role

        internal UInt32 WriteRoleSelection(AssociationSession session, LogCategory category)
        {
            UInt16 itemLength = 0;
            UInt16 uidLength = 0;

            if (category != LogCategory.Read)
                uidLength = (UInt16)SopClassUid.Length();

            if (category == LogCategory.Write)
            {
                itemLength = (UInt16)(this.WriteRoleSelection(session, LogCategory.Measure) - 4);
                session.WriteByteValue(category, ItemBase.RoleSelectionType, ReadOptions.Items);
            }

            session.WriteUInt16Padding(category, 1, ReadOptions.Items);
            session.TransferUInt16Element(category, ref itemLength, ReadOptions.Items);
            session.TransferUInt16Element(category, ref uidLength, ReadOptions.Items);
            session.TransferTextValue(category, ref SopClassUid, uidLength, ReadOptions.Items);

            byte scu = this.ScuRole ? (byte)1 : (byte)0;
            byte scp = this.ScpRole ? (byte)1 : (byte)0;
            session.TransferByte(category, ref scu, ReadOptions.Items);
            session.TransferByte(category, ref scp, ReadOptions.Items);
            this.ScuRole = (scu & 0x01) > 0;
            this.ScpRole = (scp & 0x01) > 0;

            // Size is 8 fixed bytes (type, reserved byte, 2-byte length, 2-byte UID length, two
            // role bytes) plus the UID. A 20-byte UID gives 28, and item length 24 after the 4
            // header bytes.
            return uidLength + 8u;
        }
    }

    /// <summary>
    /// Six-byte PDU header used for both reading and writing; RemainingLength is the body length
    /// after these six bytes.
    /// </summary>
    internal class PduHeader
    {
        internal byte PduType;
        internal UInt32 RemainingLength;

        internal PduHeader(byte pduType)
        {
            PduType = pduType;
            this.RemainingLength = 0;
        }

        internal UInt32 TransferHeader(DicomCodec codec, LogCategory category)
        {
            // The type byte goes through the Raw slot, while the reserved byte and length use the
            // Pdu slot.
            codec.TransferByte(category, ref PduType, ReadOptions.Raw);
            codec.WriteUInt16Padding(category, 1, ReadOptions.Pdu);
            codec.TransferUInt32Element(category, ref this.RemainingLength, ReadOptions.Pdu);
            return (6);
        }
    }

    /// <summary>
    /// Four-byte sub-item header: type, a reserved byte and a 2-byte length.
    /// </summary>
    internal class PduItem
    {
        internal byte ItemType;
        internal UInt16 ItemLength;

        internal UInt16 TransferItem(DicomCodec codec, LogCategory category)
        {
            if (category == LogCategory.Write)
                codec.TransferByte(category, ref ItemType, ReadOptions.Items);	// the type is read by the caller
            codec.WriteUInt16Padding(category, 1, ReadOptions.Items);
            codec.TransferUInt16Element(category, ref this.ItemLength, ReadOptions.Items);
            return 4;
        }
    }

    /// <summary>
    /// Base for sub-items whose body is one UID or text value; the type constants are the bytes the
    /// parsers check and write.
    /// </summary>
    internal abstract class ItemBase
    {
        internal DicomUid Uid;

        internal const byte ApplicationContextType = 0x10;
        internal const byte PresentationContextRqType = 0x20;
        internal const byte PresentationContextAcType = 0x21;
        internal const byte AbstractSyntaxType = 0x30;
        internal const byte TransferSyntaxType = 0x40;
        internal const byte UserInformationType = 0x50;
        internal const byte MaxLengthType = 0x51;
        internal const byte ImplementationClassType = 0x52;
        internal const byte RoleSelectionType = 0x54;
        internal const byte ImplementationVersionType = 0x55;
        internal const byte UserIdentityType = 0x56;

        internal ItemBase(string uid)
        {
            Uid = DicomUid.FromText(uid);
        }

        internal ItemBase()
        {
        }

        /// <summary>
        /// On read the item length comes from the stream and is used as the text length; on write
        /// it comes from a Measure pass minus the 4 header bytes. The result includes those 4
        /// bytes, so a 17-byte UID gives 21.
        /// </summary>
        internal UInt16 WriteItem(DicomCodec codec, LogCategory category)
        {
            PduItem header = new PduItem();
            header.ItemType = this.ItemType();

            if (category == LogCategory.Write)
                header.ItemLength = (UInt16)(this.WriteItem(codec, LogCategory.Measure) - 4);

            header.TransferItem(codec, category);
            return (UInt16)(codec.TransferTextValue(category, ref Uid, header.ItemLength, ReadOptions.Items) + 4);
        }

        internal abstract byte ItemType();
    }

    internal abstract class SizedItemBase
    {
        internal UInt32 MaxLength;

        /// <summary>
        /// Same header handling as ItemBase.WriteItem, but the body is a fixed 4-byte value, so the
        /// item is 8 bytes with item length 4.
        /// </summary>
        internal UInt16 WriteItem(DicomCodec codec, LogCategory category)
        {
            PduItem header = new PduItem();
            header.ItemType = this.ItemType();

            if (category == LogCategory.Write)
                header.ItemLength = (UInt16)(this.WriteItem(codec, LogCategory.Measure) - 4);

            header.TransferItem(codec, category);
            return (UInt16)(codec.TransferUInt32Element(category, ref MaxLength, ReadOptions.Items) + 4);
        }

        protected SizedItemBase()
        {
        }

        internal abstract byte ItemType();
    }

    internal class AbstractSyntaxItem : AssociationSession.ItemBase
    {
        /// <summary>
        /// Only the incoming syntax is passed through NormalizeWorklistUid; the stored UID is
        /// compared as it is.
        /// </summary>
        internal bool MatchesSyntax(DicomUid syntax)
        {
            return DicomUid.IsEqual(Uid, DicomUtilities.NormalizeWorklistUid(syntax));
        }

        internal override byte ItemType()
        {
            return AbstractSyntaxType;
        }

        internal AbstractSyntaxItem(string uid)
            : base(uid)
        {
        }

        internal AbstractSyntaxItem()
        {
        }
    }

    internal class ImplementationVersionItem : AssociationSession.ItemBase
    {
        internal override byte ItemType()
        {
            return ImplementationVersionType;
        }

        internal ImplementationVersionItem(string uid)
            : base(uid)
        {
        }

        internal ImplementationVersionItem()
        {
        }
    }

    internal class ImplementationClassItem : AssociationSession.ItemBase
    {
        internal override byte ItemType()
        {
            return ImplementationClassType;
        }

        /// <summary>
        /// Unlike the other text items, this constructor runs the text through NormalizeUid before
        /// storing it.
        /// </summary>
        internal ImplementationClassItem(string uid)
        {
            Uid = DicomUid.FromText(DicomUtilities.NormalizeUid(uid));
        }

        internal ImplementationClassItem()
        {
        }
    }

    /// <summary>
    /// Negotiate fills this 4-byte value with MaxPduLength on write and reads the peer's value into
    /// it.
    /// </summary>
    internal class MaxLengthItem : AssociationSession.SizedItemBase
    {
        internal override byte ItemType()
        {
            return ItemBase.MaxLengthType;
        }
    }

    internal class TransferSyntaxItem : AssociationSession.ItemBase
    {
        internal override byte ItemType()
        {
            return TransferSyntaxType;
        }

        internal TransferSyntaxItem(string uid)
            : base(uid)
        {
        }

        internal TransferSyntaxItem()
        {
        }
    }

    internal class ApplicationContextItem : AssociationSession.ItemBase
    {
        internal ApplicationContextItem(string uid)
            : base(uid)
        {
        }

        internal ApplicationContextItem()
        {
        }

        internal override byte ItemType()
        {
            return ApplicationContextType;
        }
    }

    /// <summary>
    /// User information item and its sub-items; Negotiate reaches it through
    /// PresentationContexts.syntaxLookup.
    /// </summary>
    internal class UserInformationItem
    {
        internal AssociationSession.MaxLengthItem MaxLengthItem;
        internal AssociationSession.ImplementationClassItem ImplementationClassItem;
        internal AssociationSession.ImplementationVersionItem ImplementationVersionItem;
        internal List<AssociationSession.RoleSelectionItem> RoleSelections;
        internal List<AssociationSession.ExtendedNegotiationItem> ExtendedNegotiations;
        internal bool IsRequestor;
        internal DicomUserIdentity UserIdentity;

        /// <summary>
        /// MemberwiseClone copies references, so the clone shares the max-length, implementation
        /// and identity objects. Only the two lists are new: adding or removing entries in the
        /// clone leaves this item's lists as they are, while the entries themselves stay shared.
        /// </summary>
        internal UserInformationItem Clone()
        {
            AssociationSession.UserInformationItem clone = this.MemberwiseClone() as AssociationSession.UserInformationItem;
            clone.RoleSelections = new List<AssociationSession.RoleSelectionItem>(this.RoleSelections);
            clone.ExtendedNegotiations = new List<AssociationSession.ExtendedNegotiationItem>(this.ExtendedNegotiations);
            return clone;
        }

        internal UserInformationItem()
        {
            this.MaxLengthItem = new AssociationSession.MaxLengthItem();
            this.ImplementationClassItem = new AssociationSession.ImplementationClassItem();
            this.ImplementationVersionItem = new AssociationSession.ImplementationVersionItem();
            this.RoleSelections = new List<AssociationSession.RoleSelectionItem>();
            this.ExtendedNegotiations = new List<AssociationSession.ExtendedNegotiationItem>();
            // IsRequestor decides whether extended negotiation sub-items are written.
            this.IsRequestor = true;
        }

        /// <summary>
        /// On read, sub-items are parsed until their summed sizes reach the item length, branching
        /// on each type byte. Role selections and extended negotiations are appended to the lists,
        /// and a user identity is stored on the session. On write, sub-items go out in a fixed
        /// order and only when present. Both paths return the body plus the 4-byte header.
        /// </summary>
        internal UInt32 WriteUserInformation(AssociationSession session, LogCategory category)
        {
            UInt32 length = 0;
            PduItem header = new PduItem();
            header.ItemType = ItemBase.UserInformationType;

            if (category == LogCategory.Write)
                header.ItemLength = (UInt16)(this.WriteUserInformation(session, LogCategory.Measure) - 4);

            header.TransferItem(session, category);
            Logger.LogDirectional(session, category, LogLevel.L_DETAILED, "  User information");

            if (category == LogCategory.Read)
            {
                // Each sub-item's returned size includes the type byte read just below, so the
                // total reaches the item length exactly when the data is well formed.
                while (length < header.ItemLength)
                {
                    byte itemType = 0x00;
                    session.TransferByte(category, ref itemType, ReadOptions.Items);

                    switch ((UserInfoItemType)itemType)
                    {
                        case UserInfoItemType.MaximumLength:
                            length += this.MaxLengthItem.WriteItem(session, category);
                            Logger.LogFormattedInt(session, category, LogLevel.L_DETAILED, "    Max length= {0:D}", (int)this.MaxLengthItem.MaxLength);
                            break;

                        case UserInfoItemType.ImplementationClassUid:
                            length += this.ImplementationClassItem.WriteItem(session, category);
                            Logger.LogDirectional(session, category, LogLevel.L_DETAILED, "    Imp UID= " + DicomUid.ToText(this.ImplementationClassItem.Uid));
                            break;

                        case UserInfoItemType.RoleSelection:
                            AssociationSession.RoleSelectionItem roleItem = new AssociationSession.RoleSelectionItem();
                            // Entries are appended in arrival order, and repeated SOP classes are
                            // kept as separate entries.
                            this.RoleSelections.Add(roleItem);
                            length += roleItem.WriteRoleSelection(session, category);
                            Logger.LogDirectional(session, category, LogLevel.L_DETAILED,
                                   "    SCU/SCP: " + DicomUid.ToText(roleItem.SopClassUid) + " SCU=" + ((roleItem.ScuRole) ? "1" : "0") + " SCP=" + ((roleItem.ScpRole) ? "1" : "0"));
                            break;

                        case UserInfoItemType.ImplementationVersionName:
                            length += this.ImplementationVersionItem.WriteItem(session, category);
                            Logger.LogDirectional(session, category, LogLevel.L_DETAILED, "    Imp Name= " + DicomUid.ToText(this.ImplementationVersionItem.Uid));
                            break;

                        case UserInfoItemType.ExtendedNegotiation:
                            AssociationSession.ExtendedNegotiationItem negotiation = new AssociationSession.ExtendedNegotiationItem();
                            this.ExtendedNegotiations.Add(negotiation);
                            length += negotiation.WriteNegotiation(session, category);
                            Logger.LogByteDump(session, category, LogLevel.L_DETAILED, "    Extended Negotiation: " + DicomUid.ToText(negotiation.SopClassUid) + " : ", negotiation.Data, (UInt32)negotiation.Data.Length);
                            break;

                        case UserInfoItemType.UserIdentityRequest:
                        case UserInfoItemType.UserIdentityResponse:
                            DicomUserIdentity identity = new DicomUserIdentity();
                            length += identity.Write(session, category);
                            // Each identity sub-item replaces the session's identity, so the last
                            // one read wins.
                            session.UserIdentity = identity;
                            Logger.LogDirectional(session, category, LogLevel.L_DETAILED, "    User Identity Present - not logged");
                            break;

                        default:
                            // unknown sub-items are read and skipped
                            AssociationSession.ImplementationVersionItem unknownItem = new AssociationSession.ImplementationVersionItem();
                            length += unknownItem.WriteItem(session, category);
                            break;
                    }
                }

                return length + 4;
            }

            length += this.MaxLengthItem.WriteItem(session, category);
            Logger.LogFormattedInt(session, category, LogLevel.L_DETAILED, "    Max length= {0:D}", (int)this.MaxLengthItem.MaxLength);

            // An empty implementation UID or version is left out, while the max-length item is
            // always sent.
            if (DicomUid.IsNotEqualToText(this.ImplementationClassItem.Uid, ""))
            {
                length += this.ImplementationClassItem.WriteItem(session, category);
                Logger.LogDirectional(session, category, LogLevel.L_DETAILED, "    Imp UID= " + DicomUid.ToText(this.ImplementationClassItem.Uid));
            }

            // Role selections are written unless the DisableRoleSelection setting is non-zero; the
            // setting is read on both the Measure and the Write pass.
            if (DicomGlobal.GetRegWord("DisableRoleSelection", 0) == 0)
            {
                foreach (AssociationSession.RoleSelectionItem current in this.RoleSelections)
                {
                    Logger.LogDirectional(session, category, LogLevel.L_DETAILED, "    SCU/SCP: " + DicomUid.ToText(current.SopClassUid) + " SCU=" + ((current.ScuRole) ? "1" : "0") + " SCP=" + ((current.ScpRole) ? "1" : "0"));
                    length += current.WriteRoleSelection(session, category);
                }
            }

            if (DicomUid.IsNotEqualToText(this.ImplementationVersionItem.Uid, ""))
            {
                length += this.ImplementationVersionItem.WriteItem(session, category);
                Logger.LogDirectional(session, category, LogLevel.L_DETAILED, "    Imp Name= " + DicomUid.ToText(this.ImplementationVersionItem.Uid));
            }

            if (this.IsRequestor)
            {
                foreach (AssociationSession.ExtendedNegotiationItem current in this.ExtendedNegotiations)
                {
                    Logger.LogByteDump(session, category, LogLevel.L_DETAILED, "    Extended Negotiation: " + DicomUid.ToText(current.SopClassUid) + " : ", current.Data, (UInt32)(current.Data != null ? current.Data.Length : 0));
                    length += current.WriteNegotiation(session, category);
                }
            }

            // The session's identity is stored on this item and written last.
            if (session.UserIdentity != null)
            {
                this.UserIdentity = session.UserIdentity;
                Logger.LogDirectional(session, category, LogLevel.L_DETAILED, "    User Identity Present - not logged");
                length += this.UserIdentity.Write(session, category);
            }

            return length + 4;
        }
    }

    /// <summary>
    /// Reads or writes the body of an associate request or accept PDU; the kind byte sets the PDU
    /// type stamped on the session and how the log names the PDU.
    /// </summary>
    internal class AssociationNegotiator
    {
        internal byte NegotiationKind;

        internal AssociationNegotiator(byte negotiationKind)
        {
            NegotiationKind = negotiationKind;
        }

        // used by both associate request and response
        internal UInt32 Negotiate(AssociationSession session, LogCategory category)
        {
            UInt32 result;
            // Fields in order: protocol version, 2 reserved bytes, called title, calling title, 32
            // bytes of padding (or, for a lenient accept, a third title and 16 bytes of padding),
            // application context, presentation contexts and user information. The PDU is ended at
            // the end of the call.
            object @lock = session.GetLock(category);
            lock (@lock)
            {
                try
                {
                    session.PduType = NegotiationKind;	// used by accompanying data..

                    UInt32 length = 0;
                    length += session.WriteUInt16Value(category, 256, ReadOptions.Items);
                    length += session.WriteUInt16Padding(category, 2, ReadOptions.Items);	// reserved
                    length += session.ReadCalledAeTitle(category, ref session.Parameters.FirstText, ReadOptions.Items);	// called AE title
                    length += session.ReadCalledAeTitle(category, ref session.Parameters.SecondText, ReadOptions.Items);	// calling AE title

                    // ThirdText is read or written only for an accept PDU when lenient is set;
                    // otherwise those 16 bytes are padding.
                    if (NegotiationKind == AssociateAcPdu && session.lenient)
                        length += session.ReadCalledAeTitle(category, ref session.Parameters.ThirdText, ReadOptions.Items);
                    else
                        length += session.WriteUInt16Padding(category, 16, ReadOptions.Items);
                    length += session.WriteUInt16Padding(category, 16, ReadOptions.Items);

                    Logger.LogDirectional(session, category, LogLevel.L_DETAILED, "Association " + (NegotiationKind == AssociateRequestPdu ? "request" : "acceptance"));
                    Logger.LogDirectional(session, category, LogLevel.L_DETAILED, "  Initiating AET=" + TextRecord.TrimmedText.ToText(session.Parameters.SecondText));
                    Logger.LogDirectional(session, category, LogLevel.L_DETAILED, "  Called AET=" + TextRecord.TrimmedText.ToText(session.Parameters.FirstText));

                    // On read, each item's type byte is consumed here before the item parser runs,
                    // since PduItem reads only the rest of the header. A wrong type is logged, but
                    // parsing goes on.
                    if (category == LogCategory.Read)
                    {
                        byte itemType = 0;
                        session.TransferByte(LogCategory.Read, ref itemType, ReadOptions.Items);
                        if (itemType != ItemBase.ApplicationContextType)
                            Logger.LogDirectional(session, category, LogLevel.L_WARN, "Incorrect Type! - not app cxt: " + itemType.ToString());
                    }

                    length += session.ApplicationContext.WriteItem(session, category);
                    Logger.LogDirectional(session, category, LogLevel.L_DETAILED, "  Application Context=" + session.ApplicationContext.Uid.ToString());

                    if (category == LogCategory.Read)
                    {
                        byte contextType = 0;
                        session.TransferByte(LogCategory.Read, ref contextType, ReadOptions.Items);

                        // Request-type contexts are collected, and accept-type contexts are
                        // matched against those offered. The byte that ends the loop is the next
                        // item's type, which should be user information.
                        while (contextType == ItemBase.PresentationContextRqType || contextType == ItemBase.PresentationContextAcType)
                        {
                            DicomContext context = new DicomContext(contextType, AssociationPhase.Negotiating, session.PresentationContexts.syntaxLookup);
                            length += context.WriteItem(session, category);

                            if (contextType == ItemBase.PresentationContextRqType)
                            {
                                session.PresentationContexts.Add(context);
                            }
                            else
                            {
                                // An accept for a context ID that was never offered is an error,
                                // and a rejected context is dropped. An accepted context must name
                                // one of the offered transfer syntaxes, which then becomes that
                                // context's accepted syntax.
                                DicomContext offered = session.PresentationContexts[context.ContextNumber];
                                if (offered == null)
                                    throw new DicomException(session, 88);

                                if (context.RejectReason != 0)
                                {
                                    session.PresentationContexts.Remove(context.ContextNumber);
                                }
                                else
                                {
                                    // does the accepted syntax match one of those offered?
                                    bool answer = false;
                                    foreach (AssociationSession.TransferSyntaxItem syntax in offered.OfferedSyntaxes)
                                        answer |= DicomUid.IsEqual(syntax.Uid, context.AcceptedSyntax.Uid);

                                    if (!answer)
                                        throw new DicomException(session, 445);

                                    offered.AcceptedSyntax = context.AcceptedSyntax;
                                }
                            }

                            session.TransferByte(LogCategory.Read, ref contextType, ReadOptions.Items);
                        }

                        if (contextType != ItemBase.UserInformationType)
                            Logger.LogDirectional(session, category, LogLevel.L_ERROR, "Incorrect Type! - not user info\n");
                    }
                    else
                    {
                        // Contexts go out in ascending ID order. A rejected context is still
                        // written, so the peer sees the rejection, and is then removed locally.
                        for (int contextNumber = 1; contextNumber <= 255; contextNumber++)
                        {
                            if (!session.PresentationContexts.Contains((byte)contextNumber))
                                continue;

                            DicomContext context = session.PresentationContexts[(byte)contextNumber];
                            length += context.WriteItem(session, category);
                            if (context.RejectReason != 0)
                                session.PresentationContexts.Remove((byte)contextNumber);
                        }
                    }

                    if (category == LogCategory.Write)
                        session.PresentationContexts.syntaxLookup.MaxLengthItem.MaxLength = session.MaxPduLength;

                    // User information follows the contexts in both modes; on write it carries the
                    // max length set just above.
                    length += session.PresentationContexts.syntaxLookup.WriteUserInformation(session, category);

                    // On read, a non-zero peer maximum shrinks the read buffer to the smaller of
                    // the two limits minus PduHeaderReserve: peer 16384 and own 32768 give 16372.
                    // A peer value of 0 leaves the buffer unchanged.
                    if (session.PresentationContexts.syntaxLookup.MaxLengthItem.MaxLength > 0 && category == LogCategory.Read)
                    {
                        uint bufferLength = Math.Min(session.PresentationContexts.syntaxLookup.MaxLengthItem.MaxLength, session.MaxPduLength) - PduHeaderReserve;	// leave room for the PDU header
                        session.buffers.ResizeBuffer(bufferLength);
                    }

                    session.ProcessSlot(ReadOptions.Pdu, category, false);
                    // Adds the 6-byte PDU header to the body length.
                    result = length + 6;
                }
                catch (Exception dicomError)
                {
                    // Any failure is logged, the association is aborted through SetStatusBytes,
                    // and a DicomException gets its abort flag set before the rethrow.
                    Logger.LogMessage(session, LogLevel.L_ERROR, "Error Location 1: " + dicomError.Message);
                    Logger.LogMessage(session, LogLevel.L_ERROR, dicomError.StackTrace);
                    Logger.LogMessage(session, LogLevel.L_ERROR, dicomError.ToString());
                    session.SetStatusBytes(0, 0);

                    if ((dicomError) is DicomException)
                        (dicomError as DicomException).abortFlag = true;

                    throw;
                }
            }

            return result;
        }
    }

    /// <summary>
    /// Associate-reject body: a reserved byte, then result, source and reason, the codes that
    /// DescribeRejectReason turns into text.
    /// </summary>
    internal class RejectItem
    {
        internal byte Result;
        internal byte Source;
        internal byte Reason;

        internal UInt32 WriteReject(AssociationSession session, LogCategory category)
        {
            lock (session)
            {
                session.PduType = AssociateRjPdu;	// allows printing of high-level messages
                // The reported size is the body; 6 more for the PDU header are added on return.
                UInt32 length = 0u + session.WriteUInt16Padding(category, 1, ReadOptions.Items) + session.TransferByte(category, ref Result, ReadOptions.Items) + session.TransferByte(category, ref Source, ReadOptions.Items) + session.TransferByte(category, ref Reason, ReadOptions.Items);

                session.ProcessSlot(ReadOptions.Pdu, category, false);	// end of PDU

                Logger.LogFormattedThreeInts(session, category, LogLevel.L_DETAILED,
                        "Association Rejected - result={0:D}, source={1:D}, reason={2:D}",
                        Result, Source, Reason);

                return length + 6;
            }
        }
    }

    /// <summary>
    /// Body of release request and response PDUs, four reserved bytes. MessageKind sets the PDU
    /// type, so one object can read a request and then send the response, as NegotiateAssociation
    /// does.
    /// </summary>
    internal class ReleaseItem
    {
        internal byte MessageKind;

        internal UInt32 WriteRelease(AssociationSession session, LogCategory category)
        {
            object @lock = session.GetLock(category);
            lock (@lock)
            {
                session.PduType = MessageKind;	// used by accompanying data..

                UInt32 length = 0u + session.WriteUInt16Padding(category, 4, ReadOptions.Items);

                session.ProcessSlot(ReadOptions.Pdu, category, false);	// end of PDU

                Logger.LogDirectional(session, category, LogLevel.L_DETAILED,
                       "Association Closed Normally");

                return length + 6;
            }
        }
    }

    /// <summary>
    /// Abort body: two single reserved bytes, then source and reason. SetStatusBytes writes it and
    /// ResetState reads it.
    /// </summary>
    internal class AbortItem
    {
        internal byte Source;
        internal byte Reason;

        internal UInt32 WriteAbort(AssociationSession session, LogCategory category)
        {
            object @lock = session.GetLock(category);
            lock (@lock)
            {
                session.PduType = AbortPdu;	// allows printing of high-level messages

                UInt32 length = 0u + session.WriteUInt16Padding(category, 1, ReadOptions.Items) + session.WriteUInt16Padding(category, 1, ReadOptions.Items) + session.TransferByte(category, ref Source, ReadOptions.Items) + session.TransferByte(category, ref Reason, ReadOptions.Items);

                session.ProcessSlot(ReadOptions.Pdu, category, false);	// end of PDU

                Logger.LogFormattedTwoInts(session, category, LogLevel.L_DETAILED,
                   "Association Aborted source={0:D}, reason={1:D}", Source, Reason);

                return length + 6;
            }
        }
    }

    /// <summary>
    /// Header of one presentation data value; Length counts the context ID and control byte plus
    /// the payload.
    /// </summary>
    internal class PdvHeader
    {
        internal UInt32 Length;
        internal byte PresentationContextId;
        internal byte MessageControl;
        internal bool IsCommand;
        internal bool IsLastFragment;

        internal PdvHeader()
        {
            IsLastFragment = false;
            IsCommand = false;
            Length = 0;
            PresentationContextId = 0xFF;
            MessageControl = 0;
        }

        internal UInt32 TransferPdvHeader(DicomCodec codec, LogCategory category)
        {
            codec.TransferUInt32Element(category, ref Length, ReadOptions.Pdv);	// item length
            codec.TransferByte(category, ref PresentationContextId, ReadOptions.Pdv);	// PCID

            // The control byte is rebuilt from the flags before the transfer, which is what a
            // write sends; after a read the flags are set back from the byte received. IsCommand
            // maps to value 2 and IsLastFragment to value 1, so both flags set give 3.
            MessageControl = (byte)(((IsCommand) ? 2 : 0)
                                  + ((IsLastFragment) ? 1 : 0));
            codec.TransferByte(category, ref MessageControl, ReadOptions.Pdv);

            // set back from the control byte
            IsCommand = (MessageControl & 2) > 0;
            IsLastFragment = (MessageControl & 1) > 0;

            return (6);
        }
    }

    #endregion   // nested classes

}
