/*
 * Implements the wire layer shared by both ends of a DICOM association. Outgoing commands and data
 * sets are framed into P-DATA PDUs with PDV headers, and incoming PDU and PDV headers are parsed
 * back into segments. The association, reject, release and abort PDUs are read or written here
 * along with their items. Most item and PDU methods take a direction and use one code path for
 * reading (Left) and writing (Center); when writing, they first run a Right pass whose returned
 * byte count becomes the length field. Outgoing bytes are staged in Segments behind 12 bytes of
 * header room, and CloseContext fills in the headers and sends the buffer. Reads and writes take
 * separate locks, and all instances share a static message counter and a static list of open
 * connections.
 */
using WelroVo;
using WelroVo.Enums;
using WelroVo.EventArguments;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;

/// <summary>
/// Subclasses supply GetServer. The overrides below connect the DicomElementCodec base to the
/// network: WriteBlock fills segments from the socket, and CloseContext completes headers and sends
/// finished PDUs.
/// </summary>
internal abstract class AssociationBase : DicomElementCodec, IDisposable
{
    #region priv - Variables (Private)

    /// <summary>Size of the PDU header plus the PDV header.</summary>
    private const uint PduOverhead = 12u;

    // PDU types

    /// <summary>PDU type -
    /// Associate-RQ.</summary>
    protected const byte AssociateRequestType = 0x01;

    /// <summary>PDU type -
    /// Associate-AC.</summary>
    protected const byte AssociateAcceptType = 0x02;

    /// <summary>PDU type -
    /// Associate-RJ.</summary>
    protected const byte AssociateRejectType = 0x03;

    /// <summary>PDU type -
    /// P-DATA.</summary>
    protected const byte PDataType = 0x04;

    /// <summary>PDU type -
    /// Release-RQ.</summary>
    protected const byte ReleaseRequestType = 0x05;

    /// <summary>PDU type -
    /// Release-RP.</summary>
    protected const byte ReleaseResponseType = 0x06;

    /// <summary>PDU type -
    /// Abort.</summary>
    protected const byte AbortType = 0x07;

    /// <summary>
    /// A static count of messages.</summary>
    protected static int MessageIdCounter;

    /// <summary>
    /// List containing all the connections that are currently open.</summary>
    protected static List<SocketStream> ActiveAssociations;

    #endregion priv - Variables (Private)

    #region internal - Fields (Internal)

    /// <summary>
    /// Is the association being closed.</summary>
    internal bool IsClosing;

    /// <summary>
    /// The application context item.</summary>
    internal ApplicationContextItem ApplicationContext;

    /// <summary>
    /// Contains the information about the association.</summary>
    protected DicomAssociation Association;

    /// <summary>
    /// Contains the information about the far end.</summary>
    internal AssociationSettings Parameters;

    /// <summary>
    /// User ID information.</summary>
    internal DicomUserIdentity UserIdentity;

    /// <summary>
    /// Has the socket been closed?</summary>
    protected bool IsFaulted;

    /// <summary>
    /// Flag written into bit 1 of the next outgoing PDV header.</summary>
    private bool lastFragment;

    /// <summary>
    /// Flag written into bit 0 of the next outgoing PDV header.</summary>
    private bool commandFragment;

    /// <summary>
    /// Maximum pdu size we will send in this association.</summary>
    internal uint MaxPduLength;

    /// <summary>
    /// Is the connection still open?</summary>
    protected bool IsConnected;

    /// <summary>
    /// Contains the PCID for the data being transferred.</summary>
    internal byte PresentationContextId;

    /// <summary>
    /// Header of the PDU being read.</summary>
    protected PduHeader IncomingHeader;

    /// <summary>
    /// Header of the PDU being written.</summary>
    protected PduHeader OutgoingHeader;

    /// <summary>
    /// Type of the PDU being written.</summary>
    internal byte PduType;

    /// <summary>
    /// Read the PDV information.</summary>
    protected PresentationDataValue IncomingDataValue;

    /// <summary>
    /// The PDV writing information.</summary>
    protected PresentationDataValue OutgoingDataValue;

    /// <summary>
    /// Map containing the contexts.</summary>
    internal DicomContextCollection PresentationContexts;

    /// <summary>
    /// The network connection.</summary>
    protected SocketStream Connection;

    /// <summary>
    /// The stream object in which the received data is stored.</summary>
    internal Stream DataStream;

    #endregion internal - Fields (Internal)

    #region priv - Variables (NonPublic)

    /// <summary>
    /// The reading lock.</summary>
    private readonly object readLock = new object();

    /// <summary>
    /// The writing lock.</summary>
    private readonly object writeLock = new object();

    #endregion priv - Variables (NonPublic)

    #region constructors (Internal)

    /// <summary>
    /// Initializes a new instance of the <see cref="AssociationBase"/> class.</summary>
    internal AssociationBase()
    {
        // Sets defaults before InitBuffers runs, because InitBuffers sizes the buffers from
        // MaxPduLength. The far-end settings start with empty host and port and zero timeouts.
        // Association is not assigned here, so GetReadBehaviours and GetWriteBehaviours need it
        // set first.
        this.Connection = null;
        // Context id 1 is used until SetPresentationContext or an incoming PDV replaces it.
        this.PresentationContextId = 1;
        IsClosing = false;
        this.IsConnected = false;
        // Must be assigned before InitBuffers at the end of the constructor, which allocates the
        // segment buffers and the write buffer from this value.
        this.MaxPduLength = (uint)DicomGlobal.MaximumPDUSize;

        ApplicationContext = new ApplicationContextItem((string)DicomUIDs.ApplicationContexts.DICOM30);
        this.PresentationContexts = new DicomContextCollection();
        this.Parameters = new AssociationSettings();
        this.Parameters.HostName = "";
        this.Parameters.ServerPort = "";
        this.Parameters.ReadTimeout = 0;
        this.Parameters.ConnectTimeout = 0;

        // Each direction keeps its own PDU and PDV header objects, matching the separate read and
        // write locks, so a read and a write running at once do not share header state.
        this.IncomingDataValue = new PresentationDataValue();
        this.IncomingHeader = new PduHeader(0);
        this.OutgoingDataValue = new PresentationDataValue();
        this.OutgoingHeader = new PduHeader(0);

        this.InitBuffers();
    }

    static AssociationBase()
    {
        // Runs once before any instance is used, so every association adds to and removes from
        // this one list.
        ActiveAssociations = new List<SocketStream>();
    }

    #endregion constructors (Internal)

    #region internal - Properties (Related)

    /// <summary>
    /// Gets the DICOM server.</summary>
    internal abstract DicomServer GetServer();

    /// <summary>
    /// Gets the read behaviour.</summary>
    internal override ReadBehaviours GetReadBehaviours()
    {
        // Falls back to the global default read behaviour when the association has none of its
        // own. Association must be assigned before this is called, or dereferencing it fails.
        return this.Association.ReadBehaviour
            ?? ReadBehaviours.a(DicomGlobal.DefaultReadBehaviour);
    }

    /// <summary>
    /// Gets the write behaviour.</summary>
    internal override WriteBehaviours GetWriteBehaviours()
    {
        // Uses the same fallback as GetReadBehaviours, taking the global default write behaviour
        // when none is set on the association.
        return this.Association.WriteBehaviour
            ?? WriteBehaviours.a(DicomGlobal.DefaultWriteBehaviour);
    }

    /// <summary>
    /// Gets a value indicating whether this association can still be used.</summary>
    internal bool IsOperational()
    {
        // An association is usable only with a connection that is neither closing nor faulted.
        // ReleaseAssociation always ends by setting IsFaulted, so a released association reports
        // false from then on.
        if (this.GetConnection() == null || IsClosing)
        {
            return false;
        }

        return !this.IsFaulted;
    }

    #endregion internal - Properties (Related)

    #region Public Methods

    /// <summary>
    /// Aborts the association if it is still connected.</summary>
    public virtual void Dispose()
    {
        // Only a connected association sends an abort. ReportFailure clears IsConnected, so a
        // second Dispose, as in WriteDataSet's error path where ReportFailure runs first, sends
        // nothing more.
        if (this.IsConnected)
        {
            this.ReportFailure(0, 0);
        }
    }

    #endregion Public Methods

    #region internal - Methods (Related)

    /// <summary>
    /// Gets the socket connection.</summary>
    internal SocketStream GetConnection()
    {
        return this.Connection;
    }

    /// <summary>Increment the message counter.</summary>
    /// <returns>A unique message identifier.</returns>
    internal static ushort NextMessageId()
    {
        // Interlocked.Increment gives concurrent callers distinct counter values. The cast keeps
        // only the low 16 bits, so ids repeat every 65536 calls, e.g. the call after 65535 returns
        // 0.
        return (ushort)Interlocked.Increment(ref MessageIdCounter);
    }

    /// <summary>
    /// Reads or writes an AE title as a 16 byte padded string.</summary>
    internal uint ExchangeAeTitle(Alignment2 direction, ref AssociationSettings.AeTitle title, ByteOrder context)
    {
        // The caller's title is taken only when writing or measuring. When reading, the empty
        // string is padded and then replaced by the received text.
        string text = "";
        if (direction != Alignment2.Left)
        {
            text = title;
        }

        // Padding makes a shorter title 16 characters wide before the transfer, e.g. an
        // 8-character title gains 8 trailing spaces.
        text = text.PadRight(16);

        uint length = this.TransferString(direction, ref text, 16u, 32, context);
        // Only a read stores the received text back into the caller's title, which is why it is
        // passed by ref.
        if (direction == Alignment2.Left)
        {
            title = text;
        }

        return length;
    }

    /// <summary>
    /// Checks whether more data is available from the current PDV.</summary>
    internal override bool IsSeekable()
    {
        // If unread bytes remain in ByteOrder.a, more data is available without touching the
        // network.
        if (Segments.GetUnreadLength(ByteOrder.a) > 0)
        {
            return true;
        }

        // A PDV length of 2 or less covers only the context id and flags, so such headers are
        // consumed one after another until one carries data. A header whose bit-1 flag (IsCommand)
        // is set ends the search with false instead.
        while (this.IncomingDataValue.Length <= 2u)
        {
            if (this.IncomingDataValue.IsCommand)
            {
                return false;
            }

            // Reads the next 6-byte PDV header into IncomingDataValue, updating its Length and
            // flags for the loop test.
            this.IncomingDataValue.WriteDataValue(this, Alignment2.Left);
        }

        return true;
    }

    /// <summary>
    /// Stream copying is not supported on an association.</summary>
    internal override Stream OpenStream()
    {
        throw new NotImplementedException("Internal Error - StreamCopy");
    }

    /// <summary>Poll the socket to check if data is available.</summary>
    /// <returns>Returns true if data is available</returns>
    internal bool HasPendingData()
    {
        // A zero timeout makes Poll return at once. For SelectRead, Poll is also true when the
        // peer has closed or reset the connection, so a true result does not guarantee that
        // readable data is waiting.
        return this.GetConnection().Socket().Poll(0, SelectMode.SelectRead);
    }

    /// <summary>Sends a cancel request for the given message.</summary>
    /// <param name="messageId">The id of the message being cancelled.</param>
    internal void SendMessageResponse(ushort messageId)
    {
        // Builds a three-element command for the given message id and passes it to ReadElement
        // with Center, which sends it through WriteDataSet as an outgoing command.
        DicomDataSet command = new DicomDataSet(ValidationTypes.Basic);
        command.Add(Keyword.CommandField, 0x0FFF);
        command.Add(Keyword.MessageIDBeingRespondedTo, messageId);
        command.Add(Keyword.CommandDataSetType, 0x0101);
        this.ReadElement(command, Alignment2.Center);
    }

    #endregion internal - Methods (Related)

    #region Syntax Lists

    /// <summary>
    /// Splits a list of UIDs separated by spaces, colons or semicolons.</summary>
    private static void SplitInto(List<string> target, AeTitle text)
    {
        // Spaces, colons and semicolons are all separators and can be mixed. For example, "1.2.3
        // ;1.2.4::1.2.5 " yields three entries.
        char[] separators = new char[] { ' ', ':', ';' };
        string[] parts = AeTitle.c(text).Split(separators);

        for (int index = 0; index < parts.Length; index++)
        {
            string part = parts[index].Trim();
            // Empty pieces from repeated or trailing separators are dropped here, including the
            // trailing space that GetAbstractSyntaxes appends to its default text.
            if (part != "")
            {
                target.Add(part);
            }
        }
    }

    /// <summary>
    /// Gets the abstract syntaxes to be offered.</summary>
    internal static List<string> GetAbstractSyntaxes()
    {
        List<string> syntaxes = new List<string>();
        // The second argument to GetRegString is the default text: the built-in SOP class list
        // joined by spaces, plus a trailing space that SplitInto discards.
        string configured = DicomGlobal.GetRegString("AbstractSyntax", string.Join(" ", DicomGlobal.defaultSopClasses.ToArray()) + " ");
        SplitInto(syntaxes, AeTitle.b(configured));
        return syntaxes;
    }

    /// <summary>
    /// Gets the transfer syntaxes to offer for an abstract syntax.</summary>
    internal static List<string> GetOfferedTransferSyntaxes(AeTitle abstractSyntax, AeTitle transferSyntax)
    {
        // Only the last fallback in GetTransferSyntaxes depends on this: offered=true makes it use
        // DicomGlobal.OfferedTransferSyntaxes for the group.
        return GetTransferSyntaxes(abstractSyntax, transferSyntax, true);
    }

    /// <summary>
    /// Gets the transfer syntaxes to accept for an abstract syntax.</summary>
    internal static List<string> GetAcceptedTransferSyntaxes(AeTitle abstractSyntax, AeTitle transferSyntax)
    {
        // With offered=false, the final fallback uses DicomGlobal.AcceptedTransferSyntaxes for the
        // abstract syntax's group.
        return GetTransferSyntaxes(abstractSyntax, transferSyntax, false);
    }

    /// <summary>
    /// Gets the transfer syntaxes for an abstract syntax, from the explicit value,
    /// the registry or the defaults of its group.</summary>
    internal static List<string> GetTransferSyntaxes(AeTitle abstractSyntax, AeTitle transferSyntax, bool offered)
    {
        // Sources are tried in this order: the transferSyntax argument, the
        // TransferSyntax\<abstract syntax> setting, the general TransferSyntax\ setting, and
        // finally the defaults of the SOP class group the abstract syntax belongs to.
        List<string> syntaxes = new List<string>();
        string configured;

        // When this check on the explicit value passes, its text is used as given and no setting
        // is looked up.
        if (AeTitle.b(transferSyntax, ""))
        {
            configured = AeTitle.c(transferSyntax);
        }
        else
        {
            configured = DicomGlobal.GetRegString("TransferSyntax\\" + AeTitle.c(abstractSyntax), "");
            if (configured == "")
            {
                configured = DicomGlobal.GetRegString("TransferSyntax\\", "");
            }
        }

        // A null lookup result is treated like an empty one. Any non-empty text is split and
        // returned even if it yields no entries, e.g. " ; " returns an empty list rather than the
        // group defaults.
        if (configured != null && configured != "")
        {
            SplitInto(syntaxes, AeTitle.b(configured));
            return syntaxes;
        }

        // Reached only when nothing was configured. The group found for the abstract syntax
        // selects the default list.
        SOPClassGroups group = DicomGlobal.FindGroup(AeTitle.c(abstractSyntax));
        if (offered)
        {
            return DicomGlobal.OfferedTransferSyntaxes(group);
        }

        return DicomGlobal.AcceptedTransferSyntaxes(group);
    }

    #endregion Syntax Lists

    #region Release

    /// <summary>
    /// Releases the association and closes the connection.</summary>
    internal void ReleaseAssociation()
    {
        // Locks the association object itself, the same lock AssociationRejectPdu takes. The
        // ReleasePdu calls below also take the read or write lock for their direction.
        lock (this)
        {
            // When TryDisconnect returns true, the association is marked closing, and the check
            // below then skips the release exchange and goes straight to the finally block.
            if (this.GetConnection().TryDisconnect())
            {
                IsClosing = true;
            }

            try
            {
                // No Release-RQ is sent once closing or faulted. The finally block still removes
                // the connection from the shared list and marks the association faulted.
                if (IsClosing || this.IsFaulted)
                {
                    return;
                }

                // Sends a Release-RQ, then reads one PDU type byte from the reply before deciding
                // how to parse the rest.
                ReleasePdu release = new ReleasePdu();
                release.PduType = ReleaseRequestType;
                release.WriteRelease(this, Alignment2.Center);

                byte responseType = 0;
                base.TransferByte(Alignment2.Left, ref responseType, ByteOrder.e);
                // Only a Release-RP has its remaining bytes read. Any other type is logged as a
                // warning, and the connection is closed without reading further.
                if (responseType == ReleaseResponseType)
                {
                    release.PduType = responseType;
                    release.WriteRelease(this, Alignment2.Left);
                }
                else
                {
                    LogWriter.LogFormat(this, Alignment2.Left, LogLevel.L_WARN, "Release responses wrong - {0:D}\n", (int)responseType);
                }

                // Reached after either branch above, so the connection is closed whatever response
                // arrived.
                this.IsConnected = false;
                this.GetConnection().Close2();
            }
            catch (DicomException ex)
            {
                // Exceptions are logged and not rethrown, so a failed release still ends with the
                // cleanup in the finally block.
                LogWriter.LogDirection(this, Alignment2.Left, LogLevel.L_LOG, "Caught DO exception: " + ex.Message);
            }
            catch (Exception ex)
            {
                LogWriter.LogDirection(this, Alignment2.Left, LogLevel.L_LOG, "Caught generic exception: " + ex.Message);
            }
            finally
            {
                // The static list is shared by all associations, so the removal takes a lock on
                // the list itself.
                lock (ActiveAssociations)
                {
                    ActiveAssociations.Remove(this.GetConnection());
                }

                this.IsFaulted = true;
            }
        }
    }

    #endregion Release

    #region Buffers

    /// <summary>
    /// Allocates the segment buffers.</summary>
    private void InitBuffers()
    {
        // Allocates the segments for one full PDU, then sizes the write buffer to MaxPduLength
        // minus the 12 header bytes, e.g. 16384 leaves 16372 bytes of staged data.
        Segments.InitSegmentBuffers(this.MaxPduLength);
        Segments.ResizeWriteBuffer(this.MaxPduLength - PduOverhead);
        this.ResetWriteOffsets();
    }

    /// <summary>
    /// Resets the write offsets to leave space for the headers.</summary>
    private void ResetWriteOffsets()
    {
        // PduHeader writes its reserved byte and length into ByteOrder.c at 0. PDU writers put
        // their bodies in ByteOrder.d and PDV headers go to ByteOrder.b, both starting right after
        // those 6 bytes. ByteOrder.a starts 6 bytes further, at PduOverhead.
        Segments.ResetWriteOffset(ByteOrder.c, 0u);
        Segments.ResetWriteOffset(ByteOrder.d, 6u);
        Segments.ResetWriteOffset(ByteOrder.b, 6u);
        Segments.ResetWriteOffset(ByteOrder.a, PduOverhead);
        this.OutgoingHeader.Length = 0u;
    }

    internal override void WriteElementValue(ByteOrder context, Alignment2 direction, bool keepHeader)
    {
        // Set before the base flush so the next outgoing PDV header gets its bit-1 flag. Every
        // CloseContext call clears it again.
        this.lastFragment = true;
        base.WriteElementValue(context, direction, keepHeader);

        // After a read completes, the incoming state is reset so the next message starts clean.
        if (direction == Alignment2.Left)
        {
            // When Context is ByteOrder.e, the segment buffers are left as they are. Otherwise all
            // four segments are reallocated and their read offsets and lengths set to 0.
            if (Context != ByteOrder.e)
            {
                Segments.InitSegmentBuffers(this.MaxPduLength);
                for (int segment = 0; segment < 4; segment++)
                {
                    Segments.SetReadOffset((ByteOrder)segment, 0u);
                    Segments.SetSegmentLength((ByteOrder)segment, 0u);
                }

                this.IncomingDataValue.Length = 0u;
                // WriteDataSet passes keepHeader true after the command part. The remaining PDU
                // length then survives, so the data set part can continue within the PDU already
                // being read.
                if (!keepHeader)
                {
                    this.IncomingHeader.Length = 0u;
                }
            }

            // A fresh PDV header object replaces the old one, so no flags, length or context id
            // carry over to the next read.
            this.IncomingDataValue.IsCommand = false;
            this.IncomingDataValue = new PresentationDataValue();
        }
        else if (direction == Alignment2.Center && context == ByteOrder.c)
        {
            // A write flush with ByteOrder.c resets the write offsets, so the next PDU is staged
            // from the start of the buffer with header room reserved.
            this.ResetWriteOffsets();
        }
    }

    internal override uint ReadElement(DicomDataSet dataSet, Alignment2 direction)
    {
        // Both directions go through WriteDataSet with flag false.
        return this.WriteDataSet(dataSet, direction, false);
    }

    /// <summary>
    /// Gets the lock for reading or writing.</summary>
    internal object GetSyncLock(Alignment2 direction)
    {
        // Reading (Left) takes readLock. Writing and any other direction, including Right, share
        // writeLock.
        if (direction == Alignment2.Left)
        {
            return this.readLock;
        }

        return this.writeLock;
    }

    /// <summary>
    /// Transfers a command and its data set.</summary>
    internal uint WriteDataSet(DicomDataSet dataSet, Alignment2 direction, bool flag)
    {
        // Holds only the lock for its direction, so one thread can receive a message while another
        // sends on the same association.
        lock (this.GetSyncLock(direction))
        {
            uint result = 0u;
            try
            {
                // The command part is always transferred as Implicit VR Little Endian. The data
                // set part switches to the negotiated syntax further down.
                this.SetTransferSyntax((string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
                this.commandFragment = true;

                // When writing, CommandGroupLength is rebuilt: the old attribute is removed, and a
                // Right pass over the remaining elements returns the value for the new one.
                if (direction == Alignment2.Center)
                {
                    dataSet.Remove(Keyword.CommandGroupLength);
                    dataSet.Add(new DicomAttribute(Keyword.CommandGroupLength, dataSet.WriteElements(this, Alignment2.Right), dataSet));
                }

                // Transfers the command elements, then completes the command part with keepHeader
                // true so a following data set can continue the same incoming PDU.
                dataSet.WriteElements(this, direction);
                this.WriteElementValue(ByteOrder.b, direction, true);

                // DataSetPresent decides whether a data set follows the command. Without one, only
                // the final ByteOrder.c flush below runs.
                if (dataSet.DataSetPresent)
                {
                    try
                    {
                        if (direction == Alignment2.Left)
                        {
                            // On reading, a new empty data set receives the incoming data. Its
                            // InstanceUid is set from the implementation class UID held by the
                            // context collection.
                            dataSet.Parent = new DicomDataSet(ValidationTypes.None);
                            dataSet.InstanceUid = AeTitle.c(this.PresentationContexts.b.ImplementationClassUid.Uid);
                        }
                        else
                        {
                            // When the outgoing data set has no elements, one attribute with tag
                            // 0x00080000 and value 0 is added before it is written.
                            if (dataSet.Parent.Count == 0)
                            {
                                dataSet.Parent.Add(new DicomAttribute((Keyword)0x00080000, 0u, dataSet.Parent));
                            }

                            // Unless CombinePDVs is set, the command is flushed as its own PDU
                            // before any data set bytes are staged. With it set, command and data
                            // PDVs can share one PDU.
                            if (!DicomGlobal.CombinePDVs)
                            {
                                this.WriteElementValue(ByteOrder.c, direction, false);
                            }
                        }

                        // From here on, outgoing PDV headers get bit 0 cleared, which separates
                        // the data set part from the command part.
                        this.commandFragment = false;

                        // A message needs a context chosen by SetPresentationContext or received
                        // from the peer. If none exists, the transfer stops with an exception.
                        if (this.PresentationContexts[this.PresentationContextId] == null)
                        {
                            throw new DicomException(this, 472);
                        }

                        // The data set is transferred in the transfer syntax accepted for the
                        // current presentation context.
                        this.SetTransferSyntax(AeTitle.c(this.PresentationContexts[this.PresentationContextId].transferSyntax.Uid));
                        dataSet.Parent.WriteElements(this, direction);
                        // The parent data set is linked back to the command data set before
                        // WriteAllAttributes runs on it.
                        dataSet.Parent.Sibling = dataSet;
                        dataSet.Parent.WriteAllAttributes();
                        this.WriteElementValue(ByteOrder.b, direction, false);
                    }
                    catch (Exception ex)
                    {
                        // Any failure in the data set part is logged. DicomExceptions are marked
                        // as having caused an abort. The association is then aborted and disposed,
                        // and the exception is rethrown to the outer handlers, which close the
                        // connection and mark it faulted.
                        LogWriter.LogMessage(this, LogLevel.L_ERROR, "Error during transfer:" + ex.Message);
                        if (ex is DicomException)
                        {
                            (ex as DicomException).CausedAbort = true;
                        }

                        this.ReportFailure(0, 0);
                        Dispose();
                        throw;
                    }
                }

                // Ends the message with a ByteOrder.c flush, which for writing resets the write
                // offsets in WriteElementValue.
                this.WriteElementValue(ByteOrder.c, direction, false);
            }
            catch (DicomException ex)
            {
                // A DicomException keeps its type. Its Source is set to this association, the
                // connection is closed with close errors ignored, and it is rethrown.
                ex.Source = this;
                try
                {
                    this.Connection.Close2();
                }
                catch (Exception)
                {
                }

                this.IsFaulted = true;
                throw;
            }
            catch (Exception ex)
            {
                // Any other exception is wrapped in a DicomException whose text is the full
                // ToString of the original. This happens after the same close and faulted marking.
                string text = ex.ToString();
                try
                {
                    this.Connection.Close2();
                }
                catch (Exception)
                {
                }

                this.IsFaulted = true;
                throw new DicomException(this, 50, text, ex);
            }

            return result;
        }
    }

    /// <summary>
    /// Reads an abort from the far end and reports it.</summary>
    internal override void PrepareWrite()
    {
        // Marks the association closing before the abort body is read, so CloseContext sends
        // nothing afterwards. The source and reason read from the wire are always passed on in an
        // exception.
        IsClosing = true;
        AbortPdu abort = new AbortPdu();
        abort.WriteAbort(this, Alignment2.Left);
        throw new DicomException(this, 94, (int)abort.Source, (int)abort.Reason);
    }

    /// <summary>
    /// Sends an abort and disconnects.</summary>
    internal override void ReportFailure(byte reason, byte source)
    {
        try
        {
            // Best effort: the abort is written and the connection dropped, but any exception from
            // either is swallowed. The flags below are set in every case.
            new AbortPdu() { Reason = reason, Source = source }.WriteAbort(this, Alignment2.Center);
            this.GetConnection().Disconnect();
        }
        catch
        {
        }

        IsClosing = true;
        this.IsConnected = false;
    }

    /// <summary>
    /// Reads the next block of a segment from the network.</summary>
    internal override void WriteBlock(ByteOrder context, uint size)
    {
        // Each call refills one segment from the socket. The switch works out how many bytes that
        // segment needs, and FillSegment then reads them starting at offset 0.
        Segments.SetReadOffset(context, 0u);
        uint length = 0u;

        switch (context)
        {
            case ByteOrder.a:
                // Empty PDVs of length 2 or less hold only context id and flags and are skipped.
                // The loop stops early at a header whose bit-1 flag is set.
                while (this.IncomingDataValue.Length <= 2u && !this.IncomingDataValue.IsCommand)
                {
                    this.IncomingDataValue.WriteDataValue(this, Alignment2.Left);
                }

                // If the current PDU has no bytes left, there is nothing to read as PDV data, so
                // the read fails with an exception.
                if (this.IncomingHeader.Length == 0u)
                {
                    throw new DicomException(this, 444);
                }

                // The incoming bit-0 flag is kept in commandFragment. The PDV's context id becomes
                // the current PresentationContextId, and a change is logged.
                this.commandFragment = this.IncomingDataValue.IsLastFragment;
                if (this.PresentationContextId != this.IncomingDataValue.ContextId)
                {
                    LogWriter.LogFormat(this, Alignment2.Left, LogLevel.L_DETAILED, "PCID = {0:D}", (int)this.IncomingDataValue.ContextId);
                }

                this.PresentationContextId = this.IncomingDataValue.ContextId;
                // The PDV length counts the context id and flags bytes, so 2 is subtracted, e.g. a
                // length of 1026 means 1024 data bytes. A PDV claiming more than the PDU still
                // holds is rejected.
                uint dataLength = this.IncomingDataValue.Length - 2u;
                if (dataLength > this.IncomingHeader.Length)
                {
                    throw new InvalidDataException("PDV length exceeds the remaining PDU length");
                }
                // Zeroing the PDV length makes the next ByteOrder.a refill read a new PDV header.
                // The PDU's remaining length shrinks by the data bytes about to be read.
                this.IncomingDataValue.Length = 0u;
                this.IncomingHeader.Length -= dataLength;
                length = dataLength;
                break;

            case ByteOrder.b:
                // A new PDU header is read only when the current PDU is used up, so several PDVs
                // packed in one PDU are read one after another.
                if (this.IncomingHeader.Length == 0u)
                {
                    this.IncomingHeader.WriteHeader(this, Alignment2.Left);
                }

                // Only P-DATA PDUs carry PDVs. Any other type here, such as an abort or release,
                // raises an exception carrying the type.
                if (this.IncomingHeader.PduType != PDataType)
                {
                    throw new DicomException(this, 12, (int)this.IncomingHeader.PduType);
                }

                // At least 6 bytes must remain for the PDV header. They are then deducted from the
                // remaining PDU length.
                if (this.IncomingHeader.Length < 6u)
                {
                    throw new InvalidDataException("PDU length is shorter than a PDV header");
                }

                this.IncomingHeader.Length -= 6u;
                length = 6u;
                break;

            case ByteOrder.c:
                length = 6u;
                break;

            case ByteOrder.d:
                // For ByteOrder.d, a fresh PDU header is read and its whole body is fetched in one
                // fill.
                this.IncomingHeader.WriteHeader(this, Alignment2.Left);
                length = this.IncomingHeader.Length;
                break;
        }

        // Reads length bytes from the connection's stream into the chosen segment.
        Segments.FillSegment(this.GetConnection().Stream(), length, context, true);

        // Data reads into ByteOrder.a are logged at the all-bytes level. Header-sized and body
        // reads use the limited level.
        LogLevel level = LogLevel.L_LIMITEDBYTESIN;
        if (context == ByteOrder.a)
        {
            level = LogLevel.L_ALLBYTESIN;
        }

        Segments.LogSegment(this, level, context);
    }

    /// <summary>
    /// Completes a segment and sends the PDU when it is finished.</summary>
    internal override void CloseContext(ByteOrder context)
    {
        // Nothing more is sent once the association is closing, after an abort, a release failure
        // or ReportFailure. lastFragment is then left as it was.
        if (IsClosing)
        {
            return;
        }

        switch (context)
        {
            case ByteOrder.a:
                // Finishing ByteOrder.a completes the whole PDU through the ByteOrder.c case.
                this.CloseContext(ByteOrder.c);
                break;

            case ByteOrder.b:
                // A PDV header is written only when data has been staged, so an empty segment does
                // not produce an empty PDV.
                if (Segments.GetRemaining(ByteOrder.a) > 0u)
                {
                    uint offset = Segments.GetWriteOffset(ByteOrder.a);
                    // The length is the staged data plus 2 for the context id and flags, e.g. 500
                    // staged bytes give a PDV length of 502.
                    this.OutgoingDataValue.Length = Segments.GetRemaining(ByteOrder.a) + 2u;
                    this.OutgoingDataValue.ContextId = this.PresentationContextId;
                    // IsCommand (flag value 2) takes lastFragment, and IsLastFragment (flag value
                    // 1) takes commandFragment.
                    this.OutgoingDataValue.IsCommand = this.lastFragment;
                    this.OutgoingDataValue.IsLastFragment = this.commandFragment;
                    this.OutgoingDataValue.WriteDataValue(this, Alignment2.Center);
                    // The next PDV header is placed at the current end of the staged data, with
                    // its data 6 bytes later, so further PDVs are appended within the same PDU.
                    Segments.ResetWriteOffset(ByteOrder.b, offset);
                    Segments.ResetWriteOffset(ByteOrder.a, offset + 6u);
                }

                break;

            case ByteOrder.c:
                uint pduLength;
                // Bytes in ByteOrder.d mean an association, reject, release or abort body was
                // written. Its size plus the 6 header bytes is the PDU size, and PduType gives the
                // header type.
                if (Segments.GetRemaining(ByteOrder.d) > 0u)
                {
                    pduLength = Segments.GetRemaining(ByteOrder.d) + 6u;
                    this.OutgoingHeader.PduType = this.PduType;
                }
                else
                {
                    // Otherwise the last PDV is completed first. The write offset of ByteOrder.b,
                    // now just past the last PDV's data, is the PDU size, sent as P-DATA.
                    this.CloseContext(ByteOrder.b);
                    pduLength = Segments.GetWriteOffset(ByteOrder.b);
                    this.OutgoingHeader.PduType = PDataType;
                }

                // The header length leaves out the 6-byte PDU header itself, e.g. a 1036-byte
                // buffer is sent with length 1030.
                this.OutgoingHeader.Length = pduLength - 6u;
                this.OutgoingHeader.WriteHeader(this, Alignment2.Center);
                Segments.LogWriteBuffer(this, LogLevel.L_LIMITEDBYTESOUT, context);
                // In this case context is always ByteOrder.c, so the all-bytes log is taken from
                // ByteOrder.d.
                Segments.LogWriteBuffer(this, LogLevel.L_ALLBYTESOUT, context == ByteOrder.a ? context : ByteOrder.d);
                // Only the first pduLength bytes of the write buffer go out. The offsets are then
                // reset so the next PDU starts with fresh header room.
                Segments.WriteBufferTo(this.GetConnection().Stream(), (int)pduLength);
                this.ResetWriteOffsets();
                break;
        }

        // Cleared after every completed segment, so only the first PDV header after a
        // WriteElementValue call gets the bit-1 flag.
        this.lastFragment = false;
    }

    #endregion Buffers

    #region Presentation Contexts

    /// <summary>
    /// Finds the presentation context to use for an abstract syntax.</summary>
    /// <returns>The context id, or 0 if none matches.</returns>
    internal byte NegotiatePresentationContext(AeTitle abstractSyntax, byte contextId, AeTitle transferSyntax, IEnumerable<string> transferSyntaxes)
    {
        // Preference order: the requested context id if it matches the abstract syntax, then a
        // context matching both the abstract syntax and the explicit transfer syntax, then the
        // first match in transferSyntaxes order, then any context with the abstract syntax.
        if (this.PresentationContexts.Contains(contextId))
        {
            // When the test against "REPLY" passes, the requested id is returned whatever abstract
            // syntax that context holds.
            if (this.PresentationContexts[contextId].abstractSyntax.MatchesSyntax(abstractSyntax) || AeTitle.c(abstractSyntax, "REPLY"))
            {
                return contextId;
            }
        }

        if (AeTitle.b(transferSyntax, ""))
        {
            foreach (DicomContext context in this.PresentationContexts)
            {
                if (context.abstractSyntax.MatchesSyntax(abstractSyntax) && AeTitle.c(context.transferSyntax.Uid, transferSyntax))
                {
                    return context.contextId;
                }
            }
        }

        if (transferSyntaxes != null)
        {
            // The outer loop runs over the preferred syntaxes, so list order, not context order,
            // decides which context wins.
            foreach (string syntax in transferSyntaxes)
            {
                foreach (DicomContext context in this.PresentationContexts)
                {
                    if (context.abstractSyntax.MatchesSyntax(abstractSyntax) && AeTitle.c(context.transferSyntax.Uid, syntax))
                    {
                        return context.contextId;
                    }
                }
            }
        }

        foreach (DicomContext context in this.PresentationContexts)
        {
            if (context.abstractSyntax.MatchesSyntax(abstractSyntax))
            {
                return context.contextId;
            }
        }

        // 0 means no match. The association writer only serializes ids 1 to 255.
        return 0;
    }

    /// <summary>
    /// Selects the presentation context for the next message.</summary>
    internal void SetPresentationContext(AeTitle abstractSyntax, byte contextId, AeTitle transferSyntax, IEnumerable<string> transferSyntaxes)
    {
        // Throws rather than keeping 0, so after a successful call PresentationContextId names a
        // context found in PresentationContexts.
        this.PresentationContextId = this.NegotiatePresentationContext(abstractSyntax, contextId, transferSyntax, transferSyntaxes);
        if (this.PresentationContextId == 0)
        {
            throw new DicomException(this, 15, AeTitle.c(abstractSyntax));
        }

        LogWriter.LogFormat(this, Alignment2.Center, LogLevel.L_DETAILED, "PCID = {0:D}", (int)this.PresentationContextId);
    }

    #endregion Presentation Contexts

    #region Events and Timeouts

    /// <summary>
    /// Creates the arguments for an event report and raises it.</summary>
    internal N_Event_ReportArgs CreateReportArgs(DicomCommand command, DicomAssociation association, bool flag, DicomServer server)
    {
        // The event type is the first 16-bit value of EventTypeID, so that attribute must be in
        // the command's data set.
        N_Event_ReportArgs args = new N_Event_ReportArgs(association, command.DataSet.GetAttribute(Keyword.EventTypeID).FirstUInt16(), command, 0);

        // Handlers on the association run before those on the server. Both get the same args
        // object, so changes made by the first are seen by the second.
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

    /// <summary>
    /// Applies the read and write timeouts.</summary>
    internal void ApplyTimeouts()
    {
        this.ConfigureTimeouts(true, true);
    }

    /// <summary>
    /// Sets the socket timeouts; a disabled timeout is set to 0.</summary>
    internal void ConfigureTimeouts(bool receive, bool send)
    {
        // DicomGlobal.Timeout is multiplied by 1000 with a floor of 20000 ms, e.g. 5 gives 20000
        // and 30 gives 30000. Send and receive start from the same value before either is
        // disabled.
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

        this.Connection.ReceiveTimeout(receiveTimeout);
        this.Connection.SendTimeout(sendTimeout);
    }

    /// <summary>
    /// Describes the reason for an association rejection.</summary>
    protected internal string DescribeRejection(int result, int source, int reason)
    {
        // The numeric codes always come first, followed by their text, e.g. 1, 1, 7 ends with
        // "Result = Permanent rejection, Source = Service-user, Reason =
        // called-AE-title-not-recognized".
        string text = string.Format("Result={0:D}, Source={1:D}, Reason={2:D} ", result, source, reason);

        if (result == 1)
        {
            text += "Result = Permanent rejection, ";
        }
        else if (result == 2)
        {
            text += "Result = Transient rejection, ";
        }
        else
        {
            text += "Result = [illegal code], ";
        }

        // Reason text is added only for sources 1 to 3. Any other source gets only the
        // illegal-source note.
        switch (source)
        {
            case 1:
                text += "Source = Service-user, ";
                switch (reason)
                {
                    case 1:
                        text += "Reason = no-reason-given";
                        break;
                    case 2:
                        text += "Reason = application-context-name-not-supported";
                        break;
                    case 3:
                        text += "Reason = calling-AE-title-not-recognized";
                        break;
                    case 4:
                    case 5:
                    case 6:
                        text += "Reason = reserved";
                        break;
                    case 7:
                        text += "Reason = called-AE-title-not-recognized";
                        break;
                    case 8:
                    case 9:
                    case 10:
                        text += "Reason = reserved";
                        break;
                    default:
                        text += "Reason = [illegal code]";
                        break;
                }

                break;

            case 2:
                text += "Source = Service-provider (ACSE related function), ";
                if (reason == 1)
                {
                    text += "Reason = no-reason-given";
                }
                else if (reason == 2)
                {
                    text += "Reason = protocol-version-not-supported";
                }
                else
                {
                    text += "Reason = [illegal code]";
                }

                break;

            case 3:
                text += "Source = Service-provider (Presentation related function), ";
                switch (reason)
                {
                    case 0:
                        text += "Reason = reserved";
                        break;
                    case 1:
                        text += "Reason = temporary-congestion";
                        break;
                    case 2:
                        text += "Reason = local-limit-exceeded";
                        break;
                    case 3:
                    case 4:
                    case 5:
                    case 6:
                    case 7:
                        text += "Reason = reserved";
                        break;
                    default:
                        text += "Reason = [illegal code]";
                        break;
                }

                break;

            default:
                text += "Source = [illegal code], ";
                break;
        }

        return text;
    }

    /// <summary>
    /// Reads the next PDU: either a command with its data or a release request.</summary>
    protected DicomCommand NegotiateAssociation(DicomAssociation association)
    {
        // Reads one PDU type byte and branches. P-DATA returns the received command. Release-RQ is
        // answered with a Release-RP. Any other type throws with the type.
        DicomCommand command = new DicomCommand();
        byte pduType = 0;
        DicomDataSet dataSet = new DicomDataSet(ValidationTypes.None);

        // Only the receive timeout is disabled while waiting for the first byte of the next PDU,
        // so an idle peer does not end the wait. Both timeouts are restored for the rest of the
        // PDU.
        this.ConfigureTimeouts(false, true);
        base.TransferByte(Alignment2.Left, ref pduType, ByteOrder.e);
        this.ConfigureTimeouts(true, true);

        if (pduType == PDataType)
        {
            IsFinished = false;
            // The command and any data set are read into dataSet, and the context they arrived on
            // is copied into Flags.
            this.WriteDataSet(dataSet, Alignment2.Left, true);
            command.DataSet = dataSet;
            command.Flags = this.PresentationContextId;
            // IsSet is false for a received command and true for a handled release.
            command.IsSet = false;
        }
        else if (pduType == ReleaseRequestType)
        {
            // The rest of the Release-RQ is read first. The same ReleasePdu then has its type
            // switched and is written back as the Release-RP.
            ReleasePdu release = new ReleasePdu() { PduType = ReleaseRequestType };
            release.WriteRelease(this, Alignment2.Left);
            release.PduType = ReleaseResponseType;
            release.WriteRelease(this, Alignment2.Center);
            command.IsSet = true;
        }
        else
        {
            throw new DicomException(this, 78, (int)pduType);
        }

        return command;
    }

    #endregion Events and Timeouts

    #region Concrete Read Classes

    /// <summary>
    /// SOP Class Extended Negotiation sub-item.</summary>
    internal class ExtendedNegotiationItem
    {
        /// <summary>
        /// Transferred with the length given by the preceding 16-bit UID length field.
        /// </summary>
        internal AeTitle SopClassUid;
        /// <summary>
        /// Holds whatever follows the UID inside the item. On reading, its size comes from the item
        /// length.
        /// </summary>
        internal byte[] ServiceData;

        internal ExtendedNegotiationItem()
        {
            ServiceData = null;
        }

        /// <summary>
        /// Reads or writes the extended negotiation information.</summary>
        /// <returns>Number of bytes in packet added.</returns>
        internal uint WriteExtendedNegotiation(AssociationBase association, Alignment2 direction)
        {
            ushort itemLength = 0;
            ushort uidLength = 0;
            ushort dataLength = 0;

            // Writing or measuring takes the UID length from the current value. Reading gets it
            // from the wire.
            if (direction != Alignment2.Left)
            {
                uidLength = (ushort)SopClassUid.b();
            }

            if (direction == Alignment2.Center)
            {
                // The Right pass returns the whole item size, including the 4 header bytes, which
                // are taken off for the length field.
                itemLength = (ushort)(WriteExtendedNegotiation(association, Alignment2.Right) - 4u);
                association.TransferByteValue(direction, UidItem.ExtendedNegotiationType, ByteOrder.d);
            }

            // The leading 1 counts the item type byte. It is written above on a write, or was
            // already read by WriteUserInformation before this call.
            uint length = 1u + association.ClearBytes(direction, 1, ByteOrder.d)
                + association.TransferUInt16Fragmented(direction, ref itemLength, ByteOrder.d)
                + association.TransferUInt16Fragmented(direction, ref uidLength, ByteOrder.d)
                + association.TransferDicomString(direction, ref SopClassUid, uidLength, ByteOrder.d);

            if (direction == Alignment2.Left)
            {
                // The item length must cover the 2-byte UID length field and the UID; the rest is
                // service data. For example, an item length of 30 with a 20-byte UID leaves 8
                // bytes.
                if (itemLength < uidLength + 2)
                {
                    throw new InvalidDataException("Extended negotiation item length is shorter than its SOP class UID");
                }

                dataLength = (ushort)(itemLength - uidLength - 2);
                ServiceData = ArrayFactory.g(dataLength);
            }

            // ServiceData.Length sets the byte count, so ServiceData must be assigned before
            // writing or measuring.
            return length + association.TransferBytes(direction, ref ServiceData, (uint)ServiceData.Length, ByteOrder.d);
        }
    }

    /// <summary>
    /// SCP/SCU Role Selection sub-item.</summary>
    internal class RoleSelectionItem
    {
        internal AeTitle SopClassUid;
        /// <summary>
        /// Each flag travels as one byte. On reading, only bit 0 of that byte is kept.
        /// </summary>
        internal bool IsScu;
        internal bool IsScp;

        /// <summary>
        /// Reads or writes the SCU/SCP role information.</summary>
        /// <returns>Number of bytes in packet added.</returns>
        internal uint WriteRoleSelection(AssociationBase association, Alignment2 direction)
        {
            ushort itemLength = 0;
            ushort uidLength = 0;

            if (direction != Alignment2.Left)
            {
                uidLength = (ushort)SopClassUid.b();
            }

            if (direction == Alignment2.Center)
            {
                // The item length is the total size minus the 4 header bytes, which is the UID
                // length plus 4.
                itemLength = (ushort)(this.WriteRoleSelection(association, Alignment2.Right) - 4u);
                association.TransferByteValue(direction, UidItem.RoleSelectionType, ByteOrder.d);
            }

            association.ClearBytes(direction, 1, ByteOrder.d);
            association.TransferUInt16Fragmented(direction, ref itemLength, ByteOrder.d);
            association.TransferUInt16Fragmented(direction, ref uidLength, ByteOrder.d);
            association.TransferDicomString(direction, ref SopClassUid, uidLength, ByteOrder.d);

            byte scuRole = (byte)(IsScu ? 1 : 0);
            byte scpRole = (byte)(IsScp ? 1 : 0);
            association.TransferByte(direction, ref scuRole, ByteOrder.d);
            association.TransferByte(direction, ref scpRole, ByteOrder.d);

            // Only bit 0 counts, e.g. a received byte of 0x03 still reads as true.
            IsScu = (scuRole & 1) > 0;
            IsScp = (scpRole & 1) > 0;

            // The total is type, reserved, 2-byte item length, 2-byte UID length, the UID and two
            // role bytes. For example, a 17-byte UID gives 25.
            return uidLength + 8u;
        }
    }

    /// <summary>
    /// The header of a PDU.</summary>
    internal class PduHeader
    {
        internal uint Length;
        internal byte PduType;

        /// <summary>
        /// Initializes a new instance of the <see cref="PduHeader"/> class.</summary>
        internal PduHeader(byte pduType)
        {
            this.PduType = pduType;
            Length = 0u;
        }

        /// <summary>
        /// Reads or writes the PDU type and length.</summary>
        /// <returns>Number of bytes in packet added.</returns>
        internal uint WriteHeader(DicomElementCodec codec, Alignment2 direction)
        {
            // The type byte goes to ByteOrder.e, and the reserved byte and 4-byte length go to
            // ByteOrder.c. The count is always 6.
            codec.TransferByte(direction, ref this.PduType, ByteOrder.e);
            codec.ClearBytes(direction, 1, ByteOrder.c);
            codec.TransferUInt32Fragmented(direction, ref Length, ByteOrder.c);
            return 6u;
        }
    }

    /// <summary>
    /// The header of an item.</summary>
    internal class ItemHeader
    {
        internal ushort ItemLength;
        internal byte ItemType;

        /// <summary>
        /// Reads or writes the item header; the type is only written,
        /// as it has already been read.</summary>
        /// <returns>Number of bytes in packet added.</returns>
        internal ushort WriteItemHeader(DicomElementCodec codec, Alignment2 direction)
        {
            // Only a write transfers the type byte. Readers must consume it first, which is why
            // the association and user information readers read a type byte before calling item
            // readers.
            if (direction == Alignment2.Center)
            {
                codec.TransferByte(direction, ref this.ItemType, ByteOrder.d);
            }

            codec.ClearBytes(direction, 1, ByteOrder.d);
            codec.TransferUInt16Fragmented(direction, ref ItemLength, ByteOrder.d);
            // Returns 4 in both directions, so on reading the count includes the type byte the
            // caller consumed.
            return 4;
        }
    }

    /// <summary>
    /// An item holding a UID or name.</summary>
    internal abstract class UidItem
    {
        internal const byte ApplicationContextItemType = 0x10;
        internal const byte PresentationContextRqType = 0x20;
        internal const byte PresentationContextAcType = 0x21;
        internal const byte AbstractSyntaxType = 0x30;
        internal const byte TransferSyntaxType = 0x40;
        internal const byte UserInformationType = 0x50;
        internal const byte MaxLengthType = 0x51;
        internal const byte ImplementationClassUidType = 0x52;
        internal const byte RoleSelectionType = 0x54;
        internal const byte ImplementationVersionType = 0x55;
        internal const byte ExtendedNegotiationType = 0x56;
        internal AeTitle Uid;

        /// <summary>Gets the item type.</summary>
        internal abstract byte GetItemType();

        internal UidItem(string uid)
        {
            this.Uid = AeTitle.b(uid);
        }

        internal UidItem()
        {
        }

        /// <summary>
        /// Reads or writes the item.</summary>
        /// <returns>Number of bytes in packet added.</returns>
        internal ushort WriteItem(DicomElementCodec codec, Alignment2 direction)
        {
            // When writing, a Right pass measures the item first. When reading, ItemLength comes
            // from the wire and bounds the UID string.
            ItemHeader header = new ItemHeader();
            header.ItemType = this.GetItemType();

            if (direction == Alignment2.Center)
            {
                header.ItemLength = (ushort)(this.WriteItem(codec, Alignment2.Right) - 4);
            }

            header.WriteItemHeader(codec, direction);
            // The result is the string bytes plus the 4 header bytes, e.g. a 21-byte UID gives 25.
            return (ushort)(codec.TransferDicomString(direction, ref this.Uid, header.ItemLength, ByteOrder.d) + 4u);
        }
    }

    /// <summary>
    /// An item holding a 32 bit value.</summary>
    internal abstract class ValueItemBase
    {
        internal uint MaxLength;

        /// <summary>Gets the item type.</summary>
        internal abstract byte GetItemType();

        protected ValueItemBase()
        {
        }

        /// <summary>
        /// Reads or writes the item.</summary>
        /// <returns>Number of bytes in packet added.</returns>
        internal ushort WriteItem(DicomElementCodec codec, Alignment2 direction)
        {
            // As with UidItem, a Right pass supplies the item length when writing. The returned
            // count is the value's bytes plus 4 header bytes.
            ItemHeader header = new ItemHeader();
            header.ItemType = this.GetItemType();

            if (direction == Alignment2.Center)
            {
                header.ItemLength = (ushort)(this.WriteItem(codec, Alignment2.Right) - 4);
            }

            header.WriteItemHeader(codec, direction);
            return (ushort)(codec.TransferUInt32Fragmented(direction, ref MaxLength, ByteOrder.d) + 4u);
        }
    }

    /// <summary>
    /// An item of unknown type, which is read and ignored.</summary>
    internal class UnknownItem
    {
        /// <summary>
        /// Reads the item.</summary>
        /// <returns>Number of bytes in packet added.</returns>
        internal ushort WriteUnknownItem(DicomElementCodec codec, Alignment2 direction)
        {
            ItemHeader header = new ItemHeader();
            header.WriteItemHeader(codec, direction);
            // The payload is read into a throwaway buffer sized from the item length, so an
            // unknown item of any size is skipped without being kept.
            byte[] data = new byte[(int)header.ItemLength];
            return (ushort)(codec.TransferBytesFragmented(direction, ref data, (uint)header.ItemLength, ByteOrder.d, 1u) + 4u);
        }
    }

    /// <summary>
    /// Abstract syntax sub-item.</summary>
    internal class AbstractSyntaxItem : UidItem
    {
        internal AbstractSyntaxItem(string uid) : base(uid)
        {
        }

        internal AbstractSyntaxItem()
        {
        }

        internal override byte GetItemType()
        {
            return AbstractSyntaxType;
        }

        /// <summary>
        /// Checks whether this item holds the given syntax.</summary>
        internal bool MatchesSyntax(AeTitle syntax)
        {
            return AeTitle.c(this.Uid, ArrayFactory.b(syntax));
        }
    }

    /// <summary>
    /// Implementation version name sub-item.</summary>
    internal class ImplementationVersionItem : UidItem
    {
        internal ImplementationVersionItem(string name) : base(name)
        {
        }

        internal ImplementationVersionItem()
        {
        }

        internal override byte GetItemType()
        {
            return ImplementationVersionType;
        }
    }

    /// <summary>
    /// Implementation class UID sub-item.</summary>
    internal class ImplementationClassUidItem : UidItem
    {
        internal ImplementationClassUidItem(string uid)
        {
            this.Uid = AeTitle.b(ArrayFactory.i(uid));
        }

        internal ImplementationClassUidItem()
        {
        }

        internal override byte GetItemType()
        {
            return ImplementationClassUidType;
        }
    }

    /// <summary>
    /// Maximum length sub-item.</summary>
    internal class MaxLengthItem : ValueItemBase
    {
        internal override byte GetItemType()
        {
            return UidItem.MaxLengthType;
        }
    }

    /// <summary>
    /// Transfer syntax sub-item.</summary>
    internal class TransferSyntaxItem : UidItem
    {
        internal TransferSyntaxItem(string uid) : base(uid)
        {
        }

        internal TransferSyntaxItem()
        {
        }

        internal override byte GetItemType()
        {
            return TransferSyntaxType;
        }
    }

    /// <summary>
    /// Application context item.</summary>
    internal class ApplicationContextItem : UidItem
    {
        internal ApplicationContextItem(string uid) : base(uid)
        {
        }

        internal ApplicationContextItem()
        {
        }

        internal override byte GetItemType()
        {
            return ApplicationContextItemType;
        }
    }

    /// <summary>
    /// User information item.</summary>
    internal class UserInformation
    {
        /// <summary>
        /// On writing, this flag decides whether ExtendedNegotiations are sent. Role selection
        /// sub-items depend on the DisableRoleSelection setting instead.
        /// </summary>
        internal bool AllowsRoleSelection;
        internal List<ExtendedNegotiationItem> ExtendedNegotiations;
        /// <summary>
        /// Filled from the association's UserIdentity when writing. When reading, a received
        /// identity is stored on the association, not here.
        /// </summary>
        internal DicomUserIdentity UserIdentity;
        internal ImplementationVersionItem ImplementationVersion;
        internal ImplementationClassUidItem ImplementationClassUid;
        internal MaxLengthItem MaxLength;
        internal List<RoleSelectionItem> RoleSelections;

        /// <summary>
        /// Initializes a new instance of the <see cref="UserInformation"/> class.</summary>
        internal UserInformation()
        {
            // Starts with empty sub-items and empty lists. AllowsRoleSelection defaults to true,
            // so extended negotiations are written unless it is turned off.
            this.MaxLength = new MaxLengthItem();
            this.ImplementationClassUid = new ImplementationClassUidItem();
            this.ImplementationVersion = new ImplementationVersionItem();
            this.RoleSelections = new List<RoleSelectionItem>();
            this.ExtendedNegotiations = new List<ExtendedNegotiationItem>();
            AllowsRoleSelection = true;
        }

        /// <summary>
        /// Clones this instance.</summary>
        /// <returns>Returns the copy of this item.</returns>
        internal UserInformation Clone()
        {
            // MemberwiseClone copies references, so MaxLength, the implementation items and the
            // identity stay shared with the original. Only the two lists are new, so adding or
            // removing entries in the copy leaves the original's lists unchanged, but the items in
            // them are still shared.
            UserInformation copy = MemberwiseClone() as UserInformation;
            copy.RoleSelections = new List<RoleSelectionItem>(this.RoleSelections);
            copy.ExtendedNegotiations = new List<ExtendedNegotiationItem>(this.ExtendedNegotiations);
            return copy;
        }

        /// <summary>
        /// Reads or writes the user information item.</summary>
        /// <returns>Number of bytes in packet added.</returns>
        internal uint WriteUserInformation(AssociationBase association, Alignment2 direction)
        {
            uint length = 0u;
            ItemHeader header = new ItemHeader();
            header.ItemType = UidItem.UserInformationType;

            if (direction == Alignment2.Center)
            {
                // The Right pass gives the full item size, and the 4 header bytes are removed for
                // the length field.
                header.ItemLength = (ushort)(this.WriteUserInformation(association, Alignment2.Right) - 4u);
            }

            header.WriteItemHeader(association, direction);
            LogWriter.LogDirection(association, direction, LogLevel.L_DETAILED, "  User information");

            // Writing and the Right pass emit sub-items in a fixed order: max length,
            // implementation class UID, role selections, implementation version, extended
            // negotiations, then user identity.
            if (direction != Alignment2.Left)
            {
                length += this.MaxLength.WriteItem(association, direction);
                LogWriter.LogFormat(association, direction, LogLevel.L_DETAILED, "    Max length= {0:D}", (int)this.MaxLength.MaxLength);

                // The implementation class UID, and the version name below, are sent only when
                // their check against the empty string passes.
                if (AeTitle.b(this.ImplementationClassUid.Uid, ""))
                {
                    length += this.ImplementationClassUid.WriteItem(association, direction);
                    LogWriter.LogDirection(association, direction, LogLevel.L_DETAILED, "    Imp UID= " + AeTitle.c(this.ImplementationClassUid.Uid));
                }

                // A nonzero DisableRoleSelection setting suppresses every role selection sub-item,
                // in the measuring pass as well as the write.
                if (DicomGlobal.GetRegWord("DisableRoleSelection", 0) == 0)
                {
                    foreach (RoleSelectionItem role in this.RoleSelections)
                    {
                        LogWriter.LogDirection(association, direction, LogLevel.L_DETAILED, "    SCU/SCP: " + AeTitle.c(role.SopClassUid) + " SCU=" + (role.IsScu ? "1" : "0") + " SCP=" + (role.IsScp ? "1" : "0"));
                        length += role.WriteRoleSelection(association, direction);
                    }
                }

                if (AeTitle.b(this.ImplementationVersion.Uid, ""))
                {
                    length += this.ImplementationVersion.WriteItem(association, direction);
                    LogWriter.LogDirection(association, direction, LogLevel.L_DETAILED, "    Imp Name= " + AeTitle.c(this.ImplementationVersion.Uid));
                }

                if (AllowsRoleSelection)
                {
                    foreach (ExtendedNegotiationItem negotiation in this.ExtendedNegotiations)
                    {
                        LogWriter.LogBytes(association, direction, LogLevel.L_DETAILED, "    Extended Negotiation: " + AeTitle.c(negotiation.SopClassUid) + " : ", negotiation.ServiceData, (uint)(negotiation.ServiceData != null ? negotiation.ServiceData.Length : 0));
                        length += negotiation.WriteExtendedNegotiation(association, direction);
                    }
                }

                // The association's identity is copied into this item before it is written.
                if (association.UserIdentity != null)
                {
                    this.UserIdentity = association.UserIdentity;
                    LogWriter.LogDirection(association, direction, LogLevel.L_DETAILED, "    User Identity Present in Assoication Request ");
                    length += this.UserIdentity.Write(association, direction);
                }

                // 4 is added for this item's own header, so the value matches what the Right pass
                // reports.
                return length + 4u;
            }

            // Reading loops until the consumed sub-item bytes reach ItemLength. Each sub-item's
            // count includes the type byte read here, so the totals line up.
            while (length < header.ItemLength)
            {
                byte itemType = 0;
                // The type byte is read here, before the sub-item's own reader runs, because
                // ItemHeader does not read it.
                association.TransferByte(direction, ref itemType, ByteOrder.d);

                switch (itemType)
                {
                    case UidItem.MaxLengthType:
                        length += this.MaxLength.WriteItem(association, direction);
                        LogWriter.LogFormat(association, direction, LogLevel.L_DETAILED, "    Max length= {0:D}", (int)this.MaxLength.MaxLength);
                        break;

                    case UidItem.ImplementationClassUidType:
                        length += this.ImplementationClassUid.WriteItem(association, direction);
                        LogWriter.LogDirection(association, direction, LogLevel.L_DETAILED, "    Imp UID= " + AeTitle.c(this.ImplementationClassUid.Uid));
                        break;

                    case UidItem.RoleSelectionType:
                        // Each role selection or extended negotiation read is appended, so
                        // repeated items accumulate in the lists rather than replacing earlier
                        // ones.
                        RoleSelectionItem role = new RoleSelectionItem();
                        this.RoleSelections.Add(role);
                        length += role.WriteRoleSelection(association, direction);
                        LogWriter.LogDirection(association, direction, LogLevel.L_DETAILED, "    SCU/SCP: " + AeTitle.c(role.SopClassUid) + " SCU=" + (role.IsScu ? "1" : "0") + " SCP=" + (role.IsScp ? "1" : "0"));
                        break;

                    case UidItem.ImplementationVersionType:
                        length += this.ImplementationVersion.WriteItem(association, direction);
                        LogWriter.LogDirection(association, direction, LogLevel.L_DETAILED, "    Imp Name= " + AeTitle.c(this.ImplementationVersion.Uid));
                        break;

                    case UidItem.ExtendedNegotiationType:
                        ExtendedNegotiationItem negotiation = new ExtendedNegotiationItem();
                        this.ExtendedNegotiations.Add(negotiation);
                        length += negotiation.WriteExtendedNegotiation(association, direction);
                        LogWriter.LogBytes(association, direction, LogLevel.L_DETAILED, "    Extended Negotiation: " + AeTitle.c(negotiation.SopClassUid) + " : ", negotiation.ServiceData, (uint)negotiation.ServiceData.Length);
                        break;

                    case 0x58: // user identity
                        DicomUserIdentity identity = new DicomUserIdentity();
                        length += identity.Write(association, direction);
                        association.UserIdentity = identity;
                        LogWriter.LogDirection(association, direction, LogLevel.L_DETAILED, "    User Identity Present in Association Request");
                        break;

                    default:
                        // Sub-items of an unrecognised type are consumed and logged by type but
                        // not kept.
                        UnknownItem unknown = new UnknownItem();
                        length += unknown.WriteUnknownItem(association, direction);
                        LogWriter.LogDirection(association, direction, LogLevel.L_DETAILED, string.Format("    Unknown item type = {0:X2} - ignored", itemType));
                        break;
                }
            }

            // When the sub-items exactly fill the item, this returns ItemLength plus 4.
            return length + 4u;
        }
    }

    /// <summary>
    /// Associate request or accept PDU.</summary>
    internal class AssociationPdu
    {
        internal byte AssociationKind;

        /// <summary>
        /// Initializes a new instance of the <see cref="AssociationPdu"/> class.</summary>
        /// <param name="kind">The PDU type, request or accept.</param>
        internal AssociationPdu(byte kind)
        {
            AssociationKind = kind;
        }

        /// <summary>
        /// Reads or writes the association PDU.</summary>
        /// <returns>Number of bytes in packet added.</returns>
        internal uint WriteAssociation(AssociationBase association, Alignment2 direction)
        {
            // Takes the direction's lock for the whole PDU, so no other transfer in the same
            // direction is interleaved with it.
            lock (association.GetSyncLock(direction))
            {
                try
                {
                    // PduType is set first so the final flush sends this body under the request or
                    // accept type.
                    association.PduType = AssociationKind;

                    uint length = 0u;
                    // The fixed part is 68 bytes: a 2-byte version, 2 reserved bytes, 16-byte
                    // called and calling AE titles, a third 16-byte field and 16 more reserved
                    // bytes.
                    length += association.TransferUInt16Value(direction, 0x0100, ByteOrder.d);
                    length += association.ClearBytes(direction, 2, ByteOrder.d);
                    length += association.ExchangeAeTitle(direction, ref association.Parameters.CalledAeTitle, ByteOrder.d);
                    length += association.ExchangeAeTitle(direction, ref association.Parameters.CallingAeTitle, ByteOrder.d);

                    // Only an accept with TolerateTruncation uses the third 16-byte field for the
                    // peer AE title. Otherwise those 16 bytes are cleared.
                    if (AssociationKind == AssociateAcceptType && association.TolerateTruncation)
                    {
                        length += association.ExchangeAeTitle(direction, ref association.Parameters.PeerAeTitle, ByteOrder.d);
                    }
                    else
                    {
                        length += association.ClearBytes(direction, 16, ByteOrder.d);
                    }

                    length += association.ClearBytes(direction, 16, ByteOrder.d);

                    LogWriter.LogDirection(association, direction, LogLevel.L_DETAILED, "Association " + (AssociationKind == AssociateRequestType ? "request" : "acceptance"));
                    LogWriter.LogDirection(association, direction, LogLevel.L_DETAILED, "  Initiating AET=" + (string)association.Parameters.CallingAeTitle);
                    LogWriter.LogDirection(association, direction, LogLevel.L_DETAILED, "  Called AET=" + (string)association.Parameters.CalledAeTitle);

                    if (direction == Alignment2.Left)
                    {
                        // The reader consumes the item type byte itself because ItemHeader skips
                        // it when reading. A wrong type is only logged, and the item is still
                        // parsed as the application context.
                        byte contextType = 0;
                        association.TransferByte(Alignment2.Left, ref contextType, ByteOrder.d);
                        if (contextType != UidItem.ApplicationContextItemType)
                        {
                            LogWriter.LogDirection(association, direction, LogLevel.L_WARN, "Incorrect Type! - not app cxt: " + contextType);
                        }
                    }

                    length += association.ApplicationContext.WriteItem(association, direction);
                    LogWriter.LogDirection(association, direction, LogLevel.L_DETAILED, "  Application Context=" + AeTitle.c(association.ApplicationContext.Uid));

                    if (direction != Alignment2.Left)
                    {
                        // Contexts are written in id order from 1 to 255. Rejected ones are still
                        // written, then removed so no later message can use them.
                        for (int id = 1; id <= 255; id++)
                        {
                            if (!association.PresentationContexts.Contains((byte)id))
                            {
                                continue;
                            }

                            DicomContext context = association.PresentationContexts[(byte)id];
                            length += context.Serialize(association, direction);
                            if (context.rejectReason != 0)
                            {
                                association.PresentationContexts.Remove((byte)id);
                            }
                        }
                    }
                    else
                    {
                        byte itemType = 0;
                        // Presentation context items are read while the type byte says request or
                        // accept. The first other byte ends the loop and is expected to be user
                        // information.
                        association.TransferByte(Alignment2.Left, ref itemType, ByteOrder.d);

                        while (itemType == UidItem.PresentationContextRqType || itemType == UidItem.PresentationContextAcType)
                        {
                            DicomContext context = new DicomContext(itemType, Ordering.Second, association.PresentationContexts.b);
                            length += context.Serialize(association, direction);

                            if (itemType == UidItem.PresentationContextRqType)
                            {
                                // Requested contexts are stored as received, under the ids the
                                // peer chose.
                                association.PresentationContexts.Add(context);
                            }
                            else
                            {
                                // An accept must answer an id that was offered, and its transfer
                                // syntax must be one offered for that context. Otherwise an
                                // exception is thrown, which also aborts through the catch below.
                                DicomContext offered = association.PresentationContexts[context.contextId];
                                if (offered == null)
                                {
                                    throw new DicomException(association, 88);
                                }

                                if (context.rejectReason != 0)
                                {
                                    // A rejected context is dropped so it cannot be chosen for
                                    // messages.
                                    association.PresentationContexts.Remove(context.contextId);
                                }
                                else
                                {
                                    bool accepted = false;
                                    foreach (TransferSyntaxItem syntax in offered.offeredTransferSyntaxes)
                                    {
                                        accepted |= AeTitle.c(syntax.Uid, context.transferSyntax.Uid);
                                    }

                                    if (!accepted)
                                    {
                                        throw new DicomException(association, 445);
                                    }

                                    // The accepted syntax is stored on the offered context.
                                    // WriteDataSet later applies it to data sets sent on that
                                    // context.
                                    offered.transferSyntax = context.transferSyntax;
                                }
                            }

                            association.TransferByte(Alignment2.Left, ref itemType, ByteOrder.d);
                        }

                        // A wrong type is logged but parsing continues, treating what follows as
                        // user information.
                        if (itemType != UidItem.UserInformationType)
                        {
                            LogWriter.LogDirection(association, direction, LogLevel.L_ERROR, "Incorrect Type! - not user info\n");
                        }
                    }

                    if (direction == Alignment2.Center)
                    {
                        // When writing, our MaxPduLength is advertised in the max length sub-item.
                        association.PresentationContexts.b.MaxLength.MaxLength = association.MaxPduLength;
                    }

                    length += association.PresentationContexts.b.WriteUserInformation(association, direction);

                    // After reading, a nonzero peer maximum shrinks the write buffer to the
                    // smaller of both maxima minus 12, e.g. peer 16384 with ours 65536 gives
                    // 16372. A peer value of 0 leaves the buffer unchanged.
                    if (association.PresentationContexts.b.MaxLength.MaxLength > 0u && direction == Alignment2.Left)
                    {
                        uint bufferSize = Math.Min(association.PresentationContexts.b.MaxLength.MaxLength, association.MaxPduLength) - PduOverhead;
                        association.Segments.ResizeWriteBuffer(bufferSize);
                    }

                    // Flushes with ByteOrder.c, which uses the PduType set above as the header
                    // type because the body sits in ByteOrder.d.
                    association.WriteElementValue(ByteOrder.c, direction, false);
                    // 6 is added for the PDU header.
                    return length + 6u;
                }
                catch (Exception ex)
                {
                    // Any failure aborts the association before rethrowing, and DicomExceptions
                    // are marked as having caused that abort.
                    LogWriter.LogException(null, ex, "Error Location 1: ");
                    association.ReportFailure(0, 0);

                    if (ex is DicomException)
                    {
                        (ex as DicomException).CausedAbort = true;
                    }

                    throw;
                }
            }
        }
    }

    /// <summary>
    /// Associate reject PDU.</summary>
    internal class AssociationRejectPdu
    {
        internal byte Reason;
        internal byte Result;
        internal byte Source;

        /// <summary>
        /// Reads or writes the rejection.</summary>
        /// <returns>Number of bytes in packet added.</returns>
        internal uint WriteReject(AssociationBase association, Alignment2 direction)
        {
            // Locks the association object rather than a direction lock, the same lock
            // ReleaseAssociation takes.
            lock (association)
            {
                association.PduType = AssociateRejectType;
                // The body is one reserved byte then result, source and reason, 4 bytes in all, or
                // 10 with the PDU header.
                uint length = 0u + association.ClearBytes(direction, 1, ByteOrder.d)
                    + association.TransferByte(direction, ref this.Result, ByteOrder.d)
                    + association.TransferByte(direction, ref this.Source, ByteOrder.d)
                    + association.TransferByte(direction, ref Reason, ByteOrder.d);

                association.WriteElementValue(ByteOrder.c, direction, false);
                LogWriter.LogFormatTriple(association, direction, LogLevel.L_DETAILED, "Association Rejected - result={0:D}, source={1:D}, reason={2:D}", (int)this.Result, (int)this.Source, (int)Reason);
                return length + 6u;
            }
        }
    }

    /// <summary>
    /// Release request or response PDU.</summary>
    internal class ReleasePdu
    {
        internal byte PduType;

        /// <summary>
        /// Reads or writes the release.</summary>
        /// <returns>Number of bytes in packet added.</returns>
        internal uint WriteRelease(AssociationBase association, Alignment2 direction)
        {
            // The same method handles request and response in either direction. The body is 4
            // reserved bytes, 10 with the header, and the "closed normally" log line is written in
            // every case.
            lock (association.GetSyncLock(direction))
            {
                association.PduType = PduType;
                uint length = 0u + association.ClearBytes(direction, 4, ByteOrder.d);
                association.WriteElementValue(ByteOrder.c, direction, false);
                LogWriter.LogDirection(association, direction, LogLevel.L_DETAILED, "Association Closed Normally");
                return length + 6u;
            }
        }
    }

    /// <summary>
    /// Abort PDU.</summary>
    internal class AbortPdu
    {
        internal byte Reason;
        internal byte Source;

        /// <summary>
        /// Reads or writes a connection abort.</summary>
        /// <returns>Number of bytes in packet added.</returns>
        internal uint WriteAbort(AssociationBase association, Alignment2 direction)
        {
            lock (association.GetSyncLock(direction))
            {
                association.PduType = AbortType;
                // The body is two reserved bytes then source and reason, 10 bytes with the PDU
                // header.
                uint length = 0u + association.ClearBytes(direction, 1, ByteOrder.d)
                    + association.ClearBytes(direction, 1, ByteOrder.d)
                    + association.TransferByte(direction, ref this.Source, ByteOrder.d)
                    + association.TransferByte(direction, ref Reason, ByteOrder.d);

                association.WriteElementValue(ByteOrder.c, direction, false);
                LogWriter.LogFormatPair(association, direction, LogLevel.L_DETAILED, "Association Aborted source={0:D}, reason={1:D}", (int)this.Source, (int)Reason);
                return length + 6u;
            }
        }
    }

    /// <summary>
    /// Presentation data value header.</summary>
    internal class PresentationDataValue
    {
        internal bool IsLastFragment;
        internal bool IsCommand;
        internal uint Length;
        internal byte Flags;
        internal byte ContextId;

        /// <summary>
        /// Initializes a new instance of the <see cref="PresentationDataValue"/> class.</summary>
        internal PresentationDataValue()
        {
            IsLastFragment = false;
            this.IsCommand = false;
            this.Length = 0u;
            // A Length of 0 makes IsSeekable and WriteBlock read a PDV header before any data. The
            // context id starts at 0xFF.
            this.ContextId = 0xFF;
            this.Flags = 0;
        }

        /// <summary>
        /// Reads or writes the PDV header.</summary>
        /// <returns>Number of bytes in packet added.</returns>
        internal uint WriteDataValue(DicomElementCodec codec, Alignment2 direction)
        {
            // Layout: 4-byte length, 1-byte context id and 1-byte flags, all in ByteOrder.b, 6
            // bytes in total.
            codec.TransferUInt32Fragmented(direction, ref this.Length, ByteOrder.b);
            codec.TransferByte(direction, ref this.ContextId, ByteOrder.b);
            // Flags are built from the booleans before the transfer and decoded back after it.
            // Writing sends the booleans, and reading replaces them, e.g. a received 0x02 gives
            // IsCommand true and IsLastFragment false.
            this.Flags = (byte)((this.IsCommand ? 2 : 0) + (IsLastFragment ? 1 : 0));
            codec.TransferByte(direction, ref this.Flags, ByteOrder.b);
            this.IsCommand = (this.Flags & 2) > 0;
            IsLastFragment = (this.Flags & 1) > 0;
            return 6u;
        }
    }

    #endregion Concrete Read Classes
}
