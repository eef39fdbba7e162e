/*
 * Implements the DICOM upper-layer association protocol on top of FragmentedValueCodec: it encodes
 * and decodes PDUs, items and PDVs, negotiates presentation contexts, and releases or aborts
 * associations. Most encoders work in both directions: the same method reads on Phase.First and
 * sends on Phase.Second, and a Phase.Third pass returns the byte count used to fill length fields
 * before sending. Outgoing bytes are built in Fragments segments at fixed offsets and sent by
 * FinishSegment, while PrepareSegment pulls incoming headers and data off the transport and tracks
 * the bytes left in ReadPduHeader and ReadPdvHeader. Reads and writes take separate locks, and
 * message IDs and the active association list are static and shared by all instances.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using WelroVo;
using DicomUIDs = WelroVo.DicomUIDs;
using WelroVo.Enums;
using WelroVo.EventArguments;

internal abstract class AssociationProtocol : FragmentedValueCodec, IDisposable
{
	protected const byte StateIdle = 1;

	protected const byte StateAwaitingAcceptance = 2;

	protected const byte StateEstablished = 3;

	protected const byte StateAwaitingRelease = 4;

	protected const byte StateReleasePending = 5;

	protected const byte StateAborting = 6;

	protected const byte StateClosed = 7;

	/// <summary>
	/// Shared by every instance and advanced only through NextMessageId with Interlocked, so
	/// concurrent callers never get the same value before the 16-bit wrap.
	/// </summary>
	protected static int messageIdCounter;

	/// <summary>
	/// Transports of open associations across all instances; RunAssociation removes its entry while
	/// holding a lock on the list itself.
	/// </summary>
	protected static List<SocketWrapper> activeAssociations;

	/// <summary>
	/// Once set, IsActive reports false and FinishSegment stops sending; ResetState, FlushBuffers
	/// and RunAssociation set it.
	/// </summary>
	internal bool releaseRequested;

	internal AssociationProtocol.ApplicationContextItem ApplicationContext;

	protected DicomAssociation Association;

	internal FieldSpec Parameters;

	internal DicomUserIdentity UserIdentity;

	protected bool Closed;

	/// <summary>
	/// Set by each WriteValue call and cleared at the end of FinishSegment; FinishSegment copies it
	/// into the outgoing PDV header's IsCommand flag.
	/// </summary>
	private bool lastFragment;

	/// <summary>
	/// Copied into the outgoing PDV header's IsLast flag; on receive PrepareSegment sets it from
	/// the incoming header's IsLast bit.
	/// </summary>
	private bool commandMode;

	/// <summary>
	/// Largest PDU this side handles; the data buffer is sized to it minus the 12 header bytes
	/// before PDV data, and it is advertised in the max length item of outgoing association
	/// messages.
	/// </summary>
	internal uint MaximumPduSize;

	protected bool Connected;

	/// <summary>
	/// Context ID stamped on outgoing PDVs; each incoming PDV replaces it, and
	/// SetPresentationContext never leaves it at 0.
	/// </summary>
	internal byte PresentationContextId;

	/// <summary>
	/// Its Length counts bytes still unread in the current incoming PDU; PrepareSegment subtracts
	/// each PDV header and each data block.
	/// </summary>
	protected AssociationProtocol.PduHeader ReadPduHeader;

	protected AssociationProtocol.PduHeader WritePduHeader;

	/// <summary>
	/// PDU type FinishSegment uses when the item segment holds data; each message writer sets it
	/// before its final flush.
	/// </summary>
	internal byte PendingPduType;

	protected AssociationProtocol.PdvHeader ReadPdvHeader;

	protected AssociationProtocol.PdvHeader WritePdvHeader;

	internal DicomContextCollection Contexts;

	protected SocketWrapper Transport;

	internal Stream InputStream;

	/// <summary>
	/// Separate monitors for receiving and sending, handed out by GetSyncLock, so one thread can
	/// read while another writes.
	/// </summary>
	private readonly object readLock = new object();

	private readonly object writeLock = new object();

	internal abstract DicomServer GetServer();

	/// <summary>
	/// InitBuffers runs last because it sizes the fragment buffer from MaximumPduSize, which must
	/// already be set.
	/// </summary>
	internal AssociationProtocol()
	{
		this.Transport = null;
		this.PresentationContextId = 1;
		this.releaseRequested = false;
		this.Connected = false;
		this.MaximumPduSize = (uint)DicomGlobal.MaximumPDUSize;
		this.ApplicationContext = new AssociationProtocol.ApplicationContextItem((string)DicomUIDs.ApplicationContexts.DICOM30);
		this.Contexts = new DicomContextCollection();
		this.Parameters = new FieldSpec();
		this.Parameters.Label = "";
		this.Parameters.Description = "";
		this.Parameters.Position = 0;
		this.Parameters.Length = 0;
		this.ReadPdvHeader = new AssociationProtocol.PdvHeader();
		this.ReadPduHeader = new AssociationProtocol.PduHeader(0);
		this.WritePdvHeader = new AssociationProtocol.PdvHeader();
		this.WritePduHeader = new AssociationProtocol.PduHeader(0);
		this.InitBuffers();
	}

	static AssociationProtocol()
	{
		activeAssociations = new List<SocketWrapper>();
	}

	/// <summary>
	/// Uses the association's own behaviours, otherwise a clone of the global default; Association
	/// must be set before the first call.
	/// </summary>
	internal override ReadBehaviours GetReadBehaviours()
	{
		return this.Association.ReadBehaviour ?? ReadBehaviours.CloneBehaviours(DicomGlobal.DefaultReadBehaviour);
	}

	internal override WriteBehaviours GetWriteBehaviours()
	{
		return this.Association.WriteBehaviour ?? WriteBehaviours.CloneBehaviours(DicomGlobal.DefaultWriteBehaviour);
	}

	internal bool IsActive()
	{
		if (this.GetTransport() == null)
		{
			return false;
		}
		if (this.releaseRequested)
		{
			return false;
		}
		return !this.Closed;
	}

	/// <summary>
	/// Sends an abort only while Connected; ResetState clears Connected, so a repeated Dispose, or
	/// the Dispose that follows ResetState in WriteDataSet, sends nothing more.
	/// </summary>
	public virtual void Dispose()
	{
		if (this.Connected)
		{
			this.ResetState(0, 0);
		}
	}

	internal SocketWrapper GetTransport()
	{
		return this.Transport;
	}

	/// <summary>
	/// The cast wraps: when the shared counter reaches 65536 the ID becomes 0.
	/// </summary>
	internal static ushort NextMessageId()
	{
		return (ushort)Interlocked.Increment(ref messageIdCounter);
	}

	/// <summary>
	/// AE titles are 16-byte fields padded with spaces (byte 32). On send the stored title is
	/// trimmed and padded back to 16, so "STORE" goes out followed by 11 spaces; on receive an
	/// empty string is padded, filled by the 16-byte read and stored.
	/// </summary>
	internal uint WriteAeTitle(Phase phase, ref FieldSpec.PaddedText title, TagKind kind)
	{
		string text = "";
		if (phase != Phase.First)
		{
			text = FieldSpec.PaddedText.ToTrimmedString(title);
		}
		text = text.PadRight(16);
		uint length = this.ReadStringValue(phase, ref text, 16u, (byte)32, kind);
		if (phase == Phase.First)
		{
			title = FieldSpec.PaddedText.Create(text);
		}
		return length;
	}

	/// <summary>
	/// Buffered data bytes count first; otherwise it reads PDV headers until one has a length over
	/// 2, meaning data beyond the context ID and flags bytes, or until a header has IsCommand set,
	/// which returns false.
	/// </summary>
	internal override bool IsEncapsulatedValue()
	{
		if (this.Fragments.GetAvailable(TagKind.Default2) > 0u)
		{
			return true;
		}
		while (true)
		{
			if (this.ReadPdvHeader.Length > 2u)
			{
				return true;
			}
			if (this.ReadPdvHeader.IsCommand)
			{
				return false;
			}
			this.ReadPdvHeader.WriteHeader(this, Phase.First);
		}
	}

	internal override Stream OpenStream()
	{
		throw new NotImplementedException("Internal Error - StreamCopy");
	}

	/// <summary>
	/// Socket.Poll with zero wait does not block; it also returns true when the peer has closed the
	/// connection, so true does not guarantee data.
	/// </summary>
	internal bool HasIncomingData()
	{
		return this.GetTransport().Socket.Poll(0, SelectMode.SelectRead);
	}

	/// <summary>
	/// Sends a command without a data set through ReadElement with Phase.Second, the send direction
	/// of WriteDataSet.
	/// </summary>
	internal void SendCommandResponse(ushort messageId)
	{
		DicomDataSet response = new DicomDataSet(ValidationTypes.Basic);
		response.Add(Keyword.CommandField, 4095);
		response.Add(Keyword.MessageIDBeingRespondedTo, messageId);
		response.Add(Keyword.CommandDataSetType, 257);
		this.ReadElement(response, Phase.Second);
	}

	/// <summary>
	/// Splits on spaces, colons and semicolons and drops empty pieces; "1.2 ;1.3" yields "1.2" and
	/// "1.3".
	/// </summary>
	private static void SplitSyntaxList(List<string> list, DicomUid syntaxes)
	{
		char[] separators = new char[] { ' ', ':', ';' };
		string[] parts = DicomUid.ToText(syntaxes).Split(separators);
		for (int i = 0; i < parts.Length; i++)
		{
			string part = parts[i].Trim();
			if (part != "")
			{
				list.Add(part);
			}
		}
	}

	/// <summary>
	/// The "AbstractSyntax" setting overrides the list; its default is every cached SOP class
	/// joined by spaces.
	/// </summary>
	internal static List<string> GetSupportedAbstractSyntaxes()
	{
		List<string> list = new List<string>();
		string text = DicomGlobal.GetRegString("AbstractSyntax", string.Join(" ", DicomGlobal.SopClassCache.ToArray()) + " ");
		SplitSyntaxList(list, DicomUid.FromText(text));
		return list;
	}

	/// <summary>
	/// Releases the association under a lock on this instance: sends a type 5 PDU, reads one PDU
	/// type byte and, if it is 6, reads the rest of that reply; any other type is only logged, and
	/// the transport is closed either way. Exceptions are logged and not rethrown.
	/// </summary>
	internal void RunAssociation()
	{
		lock (this)
		{
			// When the transport's CheckConnection returns true, releaseRequested is set and the
			// release exchange below is skipped.
			if (this.GetTransport().CheckConnection())
			{
				this.releaseRequested = true;
			}
			try
			{
				if (this.releaseRequested || this.Closed)
				{
					return;
				}
				AssociationProtocol.ReleaseResponsePdu release = new AssociationProtocol.ReleaseResponsePdu();
				release.ResponseType = 5;
				release.WritePdu(this, Phase.Second);
				byte responseType = 0;
				this.ReadByteValue(Phase.First, ref responseType, TagKind.Unbuffered);
				if (responseType == 6)
				{
					release.ResponseType = responseType;
					release.WritePdu(this, Phase.First);
				}
				else
				{
					Logger.LogFormattedInt(this, Phase.First, LogLevel.L_WARN, "Release responses wrong - {0:D}\n", responseType);
				}
				this.Connected = false;
				this.GetTransport().Close2();
			}
			catch (DicomException ex)
			{
				Logger.LogDirection(this, Phase.First, LogLevel.L_LOG, "Caught DO exception: " + ex.Message);
			}
			catch (Exception ex)
			{
				Logger.LogDirection(this, Phase.First, LogLevel.L_LOG, "Caught generic exception: " + ex.Message);
			}
			finally
			{
				// The finally block also runs on the early return, so the transport always leaves
				// activeAssociations and Closed is always set.
				lock (activeAssociations)
				{
					activeAssociations.Remove(this.GetTransport());
				}
				this.Closed = true;
			}
		}
	}

	internal static List<string> GetAcceptedSyntaxes(DicomUid abstractSyntax, DicomUid syntaxes)
	{
		return CollectSyntaxes(abstractSyntax, syntaxes, true);
	}

	internal static List<string> GetOfferedSyntaxes(DicomUid abstractSyntax, DicomUid syntaxes)
	{
		return CollectSyntaxes(abstractSyntax, syntaxes, false);
	}

	/// <summary>
	/// Picks transfer syntaxes by priority: an explicit non-empty list, then the "TransferSyntax\"
	/// setting for this abstract syntax, then the general "TransferSyntax\" setting, and only when
	/// all are empty the defaults for the abstract syntax's group. The flag chooses the group's
	/// OfferedTransferSyntaxes when true and AcceptedTransferSyntaxes when false.
	/// </summary>
	internal static List<string> CollectSyntaxes(DicomUid abstractSyntax, DicomUid syntaxes, bool offered)
	{
		List<string> list = new List<string>();
		string text;
		if (DicomUid.Differs(syntaxes, ""))
		{
			text = DicomUid.ToText(syntaxes);
		}
		else
		{
			text = DicomGlobal.GetRegString("TransferSyntax\\" + DicomUid.ToText(abstractSyntax), "");
			if (text == "")
			{
				text = DicomGlobal.GetRegString("TransferSyntax\\", "");
			}
		}
		if (text != null && text != "")
		{
			SplitSyntaxList(list, DicomUid.FromText(text));
			return list;
		}
		SOPClassGroups group = DicomGlobal.FindGroup(DicomUid.ToText(abstractSyntax));
		if (offered)
		{
			return DicomGlobal.OfferedTransferSyntaxes(group);
		}
		return DicomGlobal.AcceptedTransferSyntaxes(group);
	}

	/// <summary>
	/// Sizes the segment table for a whole PDU and the data buffer to MaximumPduSize minus the 12
	/// bytes of PDU and PDV headers; with 16384 the data buffer holds 16372 bytes.
	/// </summary>
	private void InitBuffers()
	{
		this.Fragments.InitSegments(this.MaximumPduSize);
		this.Fragments.ResizeBuffer(this.MaximumPduSize - 12u);
		this.ResetSegments();
	}

	/// <summary>
	/// Outgoing layout: a 6-byte PDU header at 0, then either association items or a 6-byte PDV
	/// header from 6, and PDV data from 12; FinishSegment sends either the items or the PDVs, never
	/// both in one PDU.
	/// </summary>
	private void ResetSegments()
	{
		this.Fragments.SetWriteOffset(TagKind.PduHeaderSegment, 0u);
		this.Fragments.SetWriteOffset(TagKind.ItemSegment, 6u);
		this.Fragments.SetWriteOffset(TagKind.PdvHeaderSegment, 6u);
		this.Fragments.SetWriteOffset(TagKind.Default2, 12u);
		this.WritePduHeader.Length = 0u;
	}

	/// <summary>
	/// On receive, a call that ends a buffered segment clears the offsets and lengths of the first
	/// four TagKind segments and starts a fresh PDV header; keepPduHeader keeps the remaining PDU
	/// length so the next PDV can still be read from the same PDU. On send, ending the PDU header
	/// segment resets the write layout after the base call.
	/// </summary>
	internal override void WriteValue(TagKind kind, Phase phase, bool keepPduHeader)
	{
		this.lastFragment = true;
		base.WriteValue(kind, phase, keepPduHeader);
		if (phase == Phase.First)
		{
			if (this.CurrentSegment != TagKind.Unbuffered)
			{
				this.Fragments.InitSegments(this.MaximumPduSize);
				for (int i = 0; i < 4; i++)
				{
					this.Fragments.SetReadOffset((TagKind)i, 0u);
					this.Fragments.SetSegmentLength((TagKind)i, 0u);
				}
				this.ReadPdvHeader.Length = 0u;
				if (!keepPduHeader)
				{
					this.ReadPduHeader.Length = 0u;
				}
			}
			this.ReadPdvHeader.IsCommand = false;
			this.ReadPdvHeader = new AssociationProtocol.PdvHeader();
		}
		else if (phase == Phase.Second && kind == TagKind.PduHeaderSegment)
		{
			this.ResetSegments();
		}
	}

	/// <summary>
	/// Forwards to WriteDataSet; the phase decides the direction.
	/// </summary>
	internal override uint ReadElement(DicomDataSet dataSet, Phase phase)
	{
		return this.WriteDataSet(dataSet, phase, false);
	}

	internal object GetSyncLock(Phase phase)
	{
		if (phase == Phase.First)
		{
			return this.readLock;
		}
		return this.writeLock;
	}

	/// <summary>
	/// Reads or sends one whole message: the command in implicit VR little endian, then, if the
	/// command says a data set follows, that data set in the accepted transfer syntax of the
	/// current context. The direction's lock is held throughout. It returns 0; failures close the
	/// transport, set Closed and surface as DicomException.
	/// </summary>
	internal uint WriteDataSet(DicomDataSet command, Phase phase, bool unused)
	{
		lock (this.GetSyncLock(phase))
		{
			try
			{
				this.SetTransferSyntax((string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
				this.commandMode = true;
				// When sending, the old group length is dropped and a new one computed by a
				// Phase.Third pass over the command, so the value covers the attributes exactly as
				// written next.
				if (phase == Phase.Second)
				{
					command.Remove(Keyword.CommandGroupLength);
					command.Add(new DicomAttribute(Keyword.CommandGroupLength, command.WriteAttributes(this, Phase.Third), command));
				}
				command.WriteAttributes(this, phase);
				// Ends the command PDV but keeps the remaining PDU length, so a data PDV in the
				// same PDU can still be read.
				this.WriteValue(TagKind.PdvHeaderSegment, phase, true);
				if (command.DataSetPresent)
				{
					try
					{
						if (phase == Phase.First)
						{
							// On receive the data set starts empty and is labelled with the
							// implementation UID from the negotiated user information.
							command.ParentDataSet = new DicomDataSet(ValidationTypes.None);
							command.sourceLabel = DicomUid.ToText(this.Contexts.Options.ImplementationUid.Value);
						}
						else
						{
							// An empty data set gets one attribute with value 0 so at least one
							// element is written.
							if (command.ParentDataSet.Count == 0)
							{
								command.ParentDataSet.Add(new DicomAttribute((Keyword)0x00080000u, 0u, command.ParentDataSet));
							}
							// Without CombinePDVs the command PDU is sent here, so command and
							// data travel in separate PDUs.
							if (!DicomGlobal.CombinePDVs)
							{
								this.WriteValue(TagKind.PduHeaderSegment, phase, false);
							}
						}
						this.commandMode = false;
						// The context ID comes from negotiation or the last incoming PDV; if no
						// context has that ID, error 472 is raised.
						if (this.Contexts[this.PresentationContextId] == null)
						{
							throw new DicomException(this, 472);
						}
						this.SetTransferSyntax(DicomUid.ToText(this.Contexts[this.PresentationContextId].AcceptedSyntax.Value));
						command.ParentDataSet.WriteAttributes(this, phase);
						command.ParentDataSet.AnchorDataSet = command;
						command.ParentDataSet.WriteToFileStream();
						this.WriteValue(TagKind.PdvHeaderSegment, phase, false);
					}
					catch (Exception ex)
					{
						// Data failures abort the association: ResetState sends an abort and
						// clears Connected, so the following Dispose sends nothing more; the
						// exception is marked as having caused the abort and passes to the outer
						// handlers.
						Logger.LogMessage(this, LogLevel.L_ERROR, "Error during transfer:" + ex.Message);
						DicomException dicomException = ex as DicomException;
						if (dicomException != null)
						{
							dicomException.CausedAbort = true;
						}
						this.ResetState(0, 0);
						this.Dispose();
						throw;
					}
				}
				this.WriteValue(TagKind.PduHeaderSegment, phase, false);
			}
			catch (DicomException ex)
			{
				// Both handlers close the transport, ignoring close errors, and set Closed; other
				// exceptions are wrapped as code 50 with the original text and inner exception.
				ex.source = this;
				try
				{
					this.Transport.Close2();
				}
				catch (Exception)
				{
				}
				this.Closed = true;
				throw;
			}
			catch (Exception ex)
			{
				string details = ex.ToString();
				try
				{
					this.Transport.Close2();
				}
				catch (Exception)
				{
				}
				this.Closed = true;
				throw new DicomException(this, 50, details, ex);
			}
		}
		return 0u;
	}

	/// <summary>
	/// Reads the rest of an incoming abort PDU, marks the association as releasing and always
	/// throws error 94 with the peer's source and reason.
	/// </summary>
	internal override void FlushBuffers()
	{
		this.releaseRequested = true;
		AssociationProtocol.AbortPdu abort = new AssociationProtocol.AbortPdu();
		abort.WritePdu(this, Phase.First);
		throw new DicomException(this, 94, (int)abort.Source, (int)abort.Reason);
	}

	/// <summary>
	/// Sends an abort with the given reason and source and closes the socket, swallowing any
	/// failure, so the flags below are cleared even when the connection is already gone.
	/// </summary>
	internal override void ResetState(byte reason, byte source)
	{
		try
		{
			new AssociationProtocol.AbortPdu { Reason = reason, Source = source }.WritePdu(this, Phase.Second);
			this.GetTransport().CloseSafely();
		}
		catch
		{
		}
		this.releaseRequested = true;
		this.Connected = false;
	}

	/// <summary>
	/// Loads one incoming segment from the transport stream after working out its length: item
	/// segments take the whole PDU body, PDV header segments take 6 bytes of the current PDU
	/// (reading a new PDU header when none is left), and data segments take the current PDV's
	/// length minus 2.
	/// </summary>
	internal override void PrepareSegment(TagKind kind, uint size)
	{
		this.Fragments.SetReadOffset(kind, 0u);
		uint length = 0u;
		switch (kind)
		{
		case TagKind.Default2:
		{
			// Skips PDV headers without data until one has data or has IsCommand set.
			while (this.ReadPdvHeader.Length <= 2u && !this.ReadPdvHeader.IsCommand)
			{
				this.ReadPdvHeader.WriteHeader(this, Phase.First);
			}
			if (this.ReadPduHeader.Length == 0u)
			{
				throw new DicomException(this, 444);
			}
			// The 2 bytes are the context ID and flags counted in the PDV length: a PDV length of
			// 1002 gives 1000 data bytes, and data longer than what is left in the PDU is
			// rejected.
			if (this.ReadPdvHeader.Length < 2u || this.ReadPdvHeader.Length - 2u > this.ReadPduHeader.Length)
			{
				throw new InvalidDataException("PDV length does not fit inside the enclosing PDU");
			}
			this.commandMode = this.ReadPdvHeader.IsLast;
			if (this.PresentationContextId != this.ReadPdvHeader.ContextId)
			{
				Logger.LogFormattedInt(this, Phase.First, LogLevel.L_DETAILED, "PCID = {0:D}", this.ReadPdvHeader.ContextId);
			}
			this.PresentationContextId = this.ReadPdvHeader.ContextId;
			uint dataLength = this.ReadPdvHeader.Length - 2u;
			this.ReadPdvHeader.Length = 0u;
			// With 1000 data bytes taken from a PDU that had 1000 left, the remaining length
			// becomes 0 and the next PDV header read starts a new PDU.
			this.ReadPduHeader.Length -= dataLength;
			length = dataLength;
			break;
		}
		case TagKind.PdvHeaderSegment:
			if (this.ReadPduHeader.Length == 0u)
			{
				this.ReadPduHeader.WriteHeader(this, Phase.First);
			}
			// Only type 4 PDUs carry PDVs here; any other type raises error 12 with the received
			// type.
			if (this.ReadPduHeader.PduType != 4)
			{
				throw new DicomException(this, 12, (int)this.ReadPduHeader.PduType);
			}
			if (this.ReadPduHeader.Length < 6u)
			{
				throw new InvalidDataException("PDU length is too short for a PDV header");
			}
			this.ReadPduHeader.Length -= 6u;
			length = 6u;
			break;
		case TagKind.PduHeaderSegment:
			length = 6u;
			break;
		case TagKind.ItemSegment:
			this.ReadPduHeader.WriteHeader(this, Phase.First);
			length = this.ReadPduHeader.Length;
			break;
		}
		this.Fragments.ReadFromStream(this.GetTransport().BaseStream, length, kind, true);
		// Data is logged at the all-bytes level, header and item segments at the limited level.
		LogLevel level = LogLevel.L_LIMITEDBYTESIN;
		if (kind == TagKind.Default2)
		{
			level = LogLevel.L_ALLBYTESIN;
		}
		this.Fragments.LogSegment(this, level, kind);
	}

	/// <summary>
	/// Completes outgoing segments, and does nothing once a release or abort has started. Finishing
	/// data finishes the whole PDU, finishing a PDV header writes the header for the data gathered
	/// so far, and finishing the PDU writes its header and sends the bytes.
	/// </summary>
	internal override void FinishSegment(TagKind kind)
	{
		if (this.releaseRequested)
		{
			return;
		}
		switch (kind)
		{
		case TagKind.Default2:
			this.FinishSegment(TagKind.PduHeaderSegment);
			break;
		case TagKind.PdvHeaderSegment:
			// Only data gathered so far gets a header, with a length of the data bytes plus the
			// context ID and flags bytes (500 bytes give 502); a following PDV header goes at the
			// current data end and its data 6 bytes later.
			if (this.Fragments.GetRemaining(TagKind.Default2) > 0u)
			{
				uint offset = this.Fragments.GetWriteOffset(TagKind.Default2);
				this.WritePdvHeader.Length = this.Fragments.GetRemaining(TagKind.Default2) + 2u;
				this.WritePdvHeader.ContextId = this.PresentationContextId;
				// IsCommand takes lastFragment and IsLast takes commandMode; PdvHeader.WriteHeader
				// packs them as flag values 2 and 1.
				this.WritePdvHeader.IsCommand = this.lastFragment;
				this.WritePdvHeader.IsLast = this.commandMode;
				this.WritePdvHeader.WriteHeader(this, Phase.Second);
				this.Fragments.SetWriteOffset(TagKind.PdvHeaderSegment, offset);
				this.Fragments.SetWriteOffset(TagKind.Default2, offset + 6u);
			}
			break;
		case TagKind.PduHeaderSegment:
		{
			uint length;
			// Item data means an association message, sent under PendingPduType with the item
			// bytes plus 6; otherwise the open PDV is closed and a type 4 PDU runs to the PDV
			// header write offset. The header length excludes its own 6 bytes, so 74 bytes in all
			// give 68.
			if (this.Fragments.GetRemaining(TagKind.ItemSegment) > 0u)
			{
				length = this.Fragments.GetRemaining(TagKind.ItemSegment) + 6u;
				this.WritePduHeader.PduType = this.PendingPduType;
			}
			else
			{
				this.FinishSegment(TagKind.PdvHeaderSegment);
				length = this.Fragments.GetWriteOffset(TagKind.PdvHeaderSegment);
				this.WritePduHeader.PduType = 4;
			}
			this.WritePduHeader.Length = length - 6u;
			this.WritePduHeader.WriteHeader(this, Phase.Second);
			this.Fragments.LogSegmentDetails(this, LogLevel.L_LIMITEDBYTESOUT, kind);
			this.Fragments.LogSegmentDetails(this, LogLevel.L_ALLBYTESOUT, (kind == TagKind.Default2) ? kind : TagKind.ItemSegment);
			// Header and body go out in one write, then the layout is reset for the next PDU.
			this.Fragments.WriteToStream(this.GetTransport().BaseStream, (int)length);
			this.ResetSegments();
			break;
		}
		}
		this.lastFragment = false;
	}

	/// <summary>
	/// Returns the first match in this order: the given ID if it exists and either its abstract
	/// syntax matches or the abstract syntax is "REPLY"; a context with the abstract syntax and
	/// exactly the given transfer syntax; for each listed syntax in list order, a context accepting
	/// it; any context with the abstract syntax. It returns 0 when nothing matches, so list order
	/// outranks context order.
	/// </summary>
	internal byte NegotiatePresentationContext(DicomUid abstractSyntax, byte contextId, DicomUid transferSyntax, IEnumerable<string> transferSyntaxes)
	{
		if (this.Contexts.Contains(contextId))
		{
			if (this.Contexts[contextId].AbstractSyntaxValue.MatchesSyntax(abstractSyntax))
			{
				return contextId;
			}
			if (DicomUid.Matches(abstractSyntax, "REPLY"))
			{
				return contextId;
			}
		}
		if (DicomUid.Differs(transferSyntax, ""))
		{
			foreach (DicomContext context in this.Contexts)
			{
				if (context.AbstractSyntaxValue.MatchesSyntax(abstractSyntax) && DicomUid.Matches(context.AcceptedSyntax.Value, transferSyntax))
				{
					return context.ContextId;
				}
			}
		}
		if (transferSyntaxes != null)
		{
			foreach (string syntax in transferSyntaxes)
			{
				foreach (DicomContext context in this.Contexts)
				{
					if (context.AbstractSyntaxValue.MatchesSyntax(abstractSyntax) && DicomUid.Matches(context.AcceptedSyntax.Value, syntax))
					{
						return context.ContextId;
					}
				}
			}
		}
		foreach (DicomContext context in this.Contexts)
		{
			if (context.AbstractSyntaxValue.MatchesSyntax(abstractSyntax))
			{
				return context.ContextId;
			}
		}
		return 0;
	}

	internal void SetPresentationContext(DicomUid abstractSyntax, byte contextId, DicomUid transferSyntax, IEnumerable<string> transferSyntaxes)
	{
		this.PresentationContextId = this.NegotiatePresentationContext(abstractSyntax, contextId, transferSyntax, transferSyntaxes);
		// A 0 result means no usable context and raises error 15 naming the abstract syntax.
		if (this.PresentationContextId == 0)
		{
			throw new DicomException(this, 15, DicomUid.ToText(abstractSyntax));
		}
		Logger.LogFormattedInt(this, Phase.Second, LogLevel.L_DETAILED, "PCID = {0:D}", this.PresentationContextId);
	}

	/// <summary>
	/// Reads the event type from the command's data set and raises the event on the association,
	/// then on the server, skipping either when null; the same args object goes to both and is
	/// returned.
	/// </summary>
	internal N_Event_ReportArgs CreateEventArgs(CommandDescriptor command, DicomAssociation association, bool unused, DicomServer server)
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

	internal void ResetTimeouts()
	{
		this.ConfigureTimeouts(true, true);
	}

	/// <summary>
	/// Converts DicomGlobal.Timeout from seconds to milliseconds with a floor of 20000: 5 becomes
	/// 20000, 30 becomes 30000. A direction passed as false gets 0.
	/// </summary>
	internal void ConfigureTimeouts(bool receive, bool send)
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
		this.Transport.ReceiveTimeout = receiveTimeout;
		this.Transport.SendTimeout = sendTimeout;
	}

	/// <summary>
	/// Builds a readable text from rejection codes; unknown result, source or reason values read
	/// "[illegal code]", and an unknown source adds no reason text.
	/// </summary>
	protected internal string DescribeRejection(int result, int source, int reason)
	{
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
	/// Reads the next PDU type byte with the receive timeout set to 0, then restores both timeouts.
	/// Type 4 reads a full command and data set and returns it with Status set to the context ID;
	/// type 5 reads the release request, answers with type 6 and returns IsActive true; any other
	/// type raises error 78.
	/// </summary>
	protected CommandDescriptor NegotiateAssociation(DicomAssociation association)
	{
		CommandDescriptor command = new CommandDescriptor();
		byte pduType = 0;
		DicomDataSet dataSet = new DicomDataSet(ValidationTypes.None);
		this.ConfigureTimeouts(false, true);
		this.ReadByteValue(Phase.First, ref pduType, TagKind.Unbuffered);
		this.ConfigureTimeouts(true, true);
		if (pduType == 4)
		{
			this.IsComplete = false;
			this.WriteDataSet(dataSet, Phase.First, true);
			command.DataSet = dataSet;
			command.Status = this.PresentationContextId;
			command.IsActive = false;
		}
		else if (pduType == 5)
		{
			AssociationProtocol.ReleaseResponsePdu release = new AssociationProtocol.ReleaseResponsePdu { ResponseType = 5 };
			release.WritePdu(this, Phase.First);
			release.ResponseType = 6;
			release.WritePdu(this, Phase.Second);
			command.IsActive = true;
		}
		else
		{
			throw new DicomException(this, 78, (int)pduType);
		}
		return command;
	}

	internal class ExtendedNegotiation
	{
		internal DicomUid SopClassUid;

		internal byte[] Data;

		internal ExtendedNegotiation()
		{
			this.Data = null;
		}

		/// <summary>
		/// Layout: type, reserved byte, 2-byte length, 2-byte UID length, UID, data. The returned
		/// count includes the type byte even on receive, where the caller already read it.
		/// </summary>
		internal uint WriteNegotiation(AssociationProtocol protocol, Phase phase)
		{
			ushort length = 0;
			ushort uidLength = 0;
			if (phase != Phase.First)
			{
				uidLength = (ushort)this.SopClassUid.GetLength();
			}
			if (phase == Phase.Second)
			{
				// Phase.Third sizing pass; the item length excludes the 4 bytes of type, reserved
				// byte and length field.
				length = (ushort)(this.WriteNegotiation(protocol, Phase.Third) - 4u);
				protocol.WriteByteValue(phase, (byte)86, TagKind.ItemSegment);
			}
			uint total = 1u + protocol.WriteZeroedValue(phase, (ushort)1, TagKind.ItemSegment) + protocol.ReadUInt16Swapped(phase, ref length, TagKind.ItemSegment) + protocol.ReadUInt16Swapped(phase, ref uidLength, TagKind.ItemSegment) + protocol.ReadTextValue(phase, ref this.SopClassUid, (uint)uidLength, TagKind.ItemSegment);
			if (phase == Phase.First)
			{
				if (length < uidLength + 2)
				{
					throw new InvalidDataException("Extended negotiation item length is shorter than its SOP class UID");
				}
				// Data length is the item length less the UID and its 2-byte length field: length
				// 20 with a 10-byte UID gives 8 data bytes.
				ushort dataLength = (ushort)(length - uidLength - 2);
				this.Data = ImageUtilities.NewByteArray((long)dataLength);
			}
			return total + protocol.ReadByteArrayValue(phase, ref this.Data, (uint)this.Data.Length, TagKind.ItemSegment);
		}
	}

	internal class RoleSelection
	{
		internal DicomUid SopClassUid;

		internal bool ScuRole;

		internal bool ScpRole;

		/// <summary>
		/// Layout: type, reserved byte, 2-byte length, 2-byte UID length, UID, then one SCU and one
		/// SCP byte, so the result is the UID length plus 8, e.g. 18 for a 10-byte UID.
		/// </summary>
		internal uint WriteRoleSelection(AssociationProtocol protocol, Phase phase)
		{
			ushort length = 0;
			ushort uidLength = 0;
			if (phase != Phase.First)
			{
				uidLength = (ushort)this.SopClassUid.GetLength();
			}
			if (phase == Phase.Second)
			{
				length = (ushort)(this.WriteRoleSelection(protocol, Phase.Third) - 4u);
				protocol.WriteByteValue(phase, (byte)84, TagKind.ItemSegment);
			}
			protocol.WriteZeroedValue(phase, (ushort)1, TagKind.ItemSegment);
			protocol.ReadUInt16Swapped(phase, ref length, TagKind.ItemSegment);
			protocol.ReadUInt16Swapped(phase, ref uidLength, TagKind.ItemSegment);
			protocol.ReadTextValue(phase, ref this.SopClassUid, (uint)uidLength, TagKind.ItemSegment);
			// Current flags seed the bytes so a send writes them; on receive the reads overwrite
			// them and only the lowest bit of each counts.
			byte scu = (byte)(this.ScuRole ? 1 : 0);
			byte scp = (byte)(this.ScpRole ? 1 : 0);
			protocol.ReadByteValue(phase, ref scu, TagKind.ItemSegment);
			protocol.ReadByteValue(phase, ref scp, TagKind.ItemSegment);
			this.ScuRole = (scu & 1) > 0;
			this.ScpRole = (scp & 1) > 0;
			return uidLength + 8u;
		}
	}

	internal class PduHeader
	{
		internal uint Length;

		internal byte PduType;

		internal PduHeader(byte pduType)
		{
			this.PduType = pduType;
			this.Length = 0u;
		}

		/// <summary>
		/// The type byte uses the unbuffered path, then a reserved byte and a 4-byte length go into
		/// the PDU header segment; the length excludes these 6 bytes.
		/// </summary>
		internal uint WriteHeader(FragmentedValueCodec codec, Phase phase)
		{
			codec.ReadByteValue(phase, ref this.PduType, TagKind.Unbuffered);
			codec.WriteZeroedValue(phase, (ushort)1, TagKind.PduHeaderSegment);
			codec.ReadUInt32Swapped(phase, ref this.Length, TagKind.PduHeaderSegment);
			return 6u;
		}
	}

	internal class ItemHeader
	{
		internal ushort Length;

		internal byte ItemType;

		/// <summary>
		/// The type byte is written only when sending; on receive the caller already read it to
		/// pick the item class. Returning 4 either way keeps counts inclusive of the type byte.
		/// </summary>
		internal ushort WriteItemHeader(FragmentedValueCodec codec, Phase phase)
		{
			if (phase == Phase.Second)
			{
				codec.ReadByteValue(phase, ref this.ItemType, TagKind.ItemSegment);
			}
			codec.WriteZeroedValue(phase, (ushort)1, TagKind.ItemSegment);
			codec.ReadUInt16Swapped(phase, ref this.Length, TagKind.ItemSegment);
			return 4;
		}
	}

	internal abstract class ItemBase
	{
		internal const byte ApplicationContextType = 16;

		internal const byte PresentationRequestType = 32;

		internal const byte PresentationResultType = 33;

		internal const byte AbstractSyntaxType = 48;

		internal const byte PresentationAcType = 64;

		internal const byte UserInformationType = 80;

		internal const byte MaxLengthType = 81;

		internal const byte ImplementationUidType = 82;

		internal const byte RoleSelectionType = 84;

		internal const byte ImplementationVersionType = 85;

		internal const byte ExtendedNegotiationType = 86;

		internal DicomUid Value;

		internal abstract byte GetItemType();

		internal ItemBase(string value)
		{
			this.Value = DicomUid.FromText(value);
		}

		internal ItemBase()
		{
		}

		/// <summary>
		/// On send, a Phase.Third pass gives the full size and the header length is that minus the
		/// 4 header bytes; on receive the header length bounds the text read. Returns the text
		/// length plus 4.
		/// </summary>
		internal ushort WriteItem(FragmentedValueCodec codec, Phase phase)
		{
			AssociationProtocol.ItemHeader header = new AssociationProtocol.ItemHeader();
			header.ItemType = this.GetItemType();
			if (phase == Phase.Second)
			{
				header.Length = (ushort)(this.WriteItem(codec, Phase.Third) - 4);
			}
			header.WriteItemHeader(codec, phase);
			return (ushort)(codec.ReadTextValue(phase, ref this.Value, (uint)header.Length, TagKind.ItemSegment) + 4u);
		}
	}

	internal abstract class MaxLengthItemBase
	{
		internal uint MaxLength;

		internal abstract byte GetItemType();

		/// <summary>
		/// Like ItemBase.WriteItem, but the body is a 4-byte value, so the item takes 8 bytes with
		/// a length field of 4.
		/// </summary>
		internal ushort WriteItem(FragmentedValueCodec codec, Phase phase)
		{
			AssociationProtocol.ItemHeader header = new AssociationProtocol.ItemHeader();
			header.ItemType = this.GetItemType();
			if (phase == Phase.Second)
			{
				header.Length = (ushort)(this.WriteItem(codec, Phase.Third) - 4);
			}
			header.WriteItemHeader(codec, phase);
			return (ushort)(codec.ReadUInt32Swapped(phase, ref this.MaxLength, TagKind.ItemSegment) + 4u);
		}
	}

	internal class UnknownItem
	{
		/// <summary>
		/// Reads the header and consumes the body into a scratch buffer, so the stream stays
		/// aligned on the next item while the content is discarded.
		/// </summary>
		internal ushort WriteUnknownItem(FragmentedValueCodec codec, Phase phase)
		{
			AssociationProtocol.ItemHeader header = new AssociationProtocol.ItemHeader();
			header.WriteItemHeader(codec, phase);
			byte[] data = new byte[(int)header.Length];
			return (ushort)(codec.WriteByteArrayValue(phase, ref data, (uint)header.Length, TagKind.ItemSegment, 1u) + 4u);
		}
	}

	internal class AbstractSyntaxItem : AssociationProtocol.ItemBase
	{
		internal AbstractSyntaxItem(string value) : base(value)
		{
		}

		internal AbstractSyntaxItem()
		{
		}

		internal override byte GetItemType()
		{
			return AbstractSyntaxType;
		}

		internal bool MatchesSyntax(DicomUid syntax)
		{
			return DicomUid.Matches(this.Value, ImageUtilities.ToWorklistUid(syntax));
		}
	}

	internal class ImplementationVersionItem : AssociationProtocol.ItemBase
	{
		internal ImplementationVersionItem(string value) : base(value)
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

	internal class ImplementationUidItem : AssociationProtocol.ItemBase
	{
		/// <summary>
		/// TrimLastChar drops the value's last character before conversion, which the other item
		/// types do not do.
		/// </summary>
		internal ImplementationUidItem(string value)
		{
			this.Value = DicomUid.FromText(ImageUtilities.TrimLastChar(value));
		}

		internal ImplementationUidItem()
		{
		}

		internal override byte GetItemType()
		{
			return ImplementationUidType;
		}
	}

	internal class MaxLengthItem : AssociationProtocol.MaxLengthItemBase
	{
		internal override byte GetItemType()
		{
			return AssociationProtocol.ItemBase.MaxLengthType;
		}
	}

	internal class PresentationContextAcItem : AssociationProtocol.ItemBase
	{
		internal PresentationContextAcItem(string value) : base(value)
		{
		}

		internal PresentationContextAcItem()
		{
		}

		internal override byte GetItemType()
		{
			return PresentationAcType;
		}
	}

	internal class ApplicationContextItem : AssociationProtocol.ItemBase
	{
		internal ApplicationContextItem(string value) : base(value)
		{
		}

		internal ApplicationContextItem()
		{
		}

		internal override byte GetItemType()
		{
			return ApplicationContextType;
		}
	}

	internal class UserInformation
	{
		internal bool ExtendedNegotiationEnabled;

		internal List<AssociationProtocol.ExtendedNegotiation> ExtendedNegotiations;

		internal DicomUserIdentity Identity;

		internal AssociationProtocol.ImplementationVersionItem ImplementationVersion;

		internal AssociationProtocol.ImplementationUidItem ImplementationUid;

		internal AssociationProtocol.MaxLengthItem MaxLength;

		internal List<AssociationProtocol.RoleSelection> RoleSelections;

		internal UserInformation()
		{
			this.MaxLength = new AssociationProtocol.MaxLengthItem();
			this.ImplementationUid = new AssociationProtocol.ImplementationUidItem();
			this.ImplementationVersion = new AssociationProtocol.ImplementationVersionItem();
			this.RoleSelections = new List<AssociationProtocol.RoleSelection>();
			this.ExtendedNegotiations = new List<AssociationProtocol.ExtendedNegotiation>();
			this.ExtendedNegotiationEnabled = true;
		}

		/// <summary>
		/// MemberwiseClone is shallow: both lists are copied, but their entries and the MaxLength,
		/// ImplementationUid, ImplementationVersion and Identity objects stay shared, so changing
		/// MaxLength.MaxLength on a clone changes the original too.
		/// </summary>
		internal AssociationProtocol.UserInformation Clone()
		{
			AssociationProtocol.UserInformation copy = MemberwiseClone() as AssociationProtocol.UserInformation;
			copy.RoleSelections = new List<AssociationProtocol.RoleSelection>(this.RoleSelections);
			copy.ExtendedNegotiations = new List<AssociationProtocol.ExtendedNegotiation>(this.ExtendedNegotiations);
			return copy;
		}

		/// <summary>
		/// On receive, sub-items are parsed until the consumed count reaches the header length;
		/// each type byte is cast to JobState to pick a handler, and values without a case are
		/// skipped through UnknownItem. Role selections and extended negotiations are appended to
		/// the existing lists, and a user identity goes onto the protocol. On send the order is max
		/// length, implementation UID, role selections, implementation version, extended
		/// negotiations, user identity. The result adds the 4-byte header.
		/// </summary>
		internal uint WriteUserInformation(AssociationProtocol protocol, Phase phase)
		{
			uint length = 0u;
			AssociationProtocol.ItemHeader header = new AssociationProtocol.ItemHeader();
			header.ItemType = AssociationProtocol.ItemBase.UserInformationType;
			if (phase == Phase.Second)
			{
				header.Length = (ushort)(this.WriteUserInformation(protocol, Phase.Third) - 4u);
			}
			header.WriteItemHeader(protocol, phase);
			Logger.LogDirection(protocol, phase, LogLevel.L_DETAILED, "  User information");
			if (phase == Phase.First)
			{
				// Each handler's count includes the type byte read just below, so length tracks
				// the bytes consumed inside the item.
				while (length < header.Length)
				{
					byte itemType = 0;
					protocol.ReadByteValue(phase, ref itemType, TagKind.ItemSegment);
					switch ((JobState)itemType)
					{
					case JobState.Queued:
						length += this.MaxLength.WriteItem(protocol, phase);
						Logger.LogFormattedInt(protocol, phase, LogLevel.L_DETAILED, "    Max length= {0:D}", (int)this.MaxLength.MaxLength);
						break;
					case JobState.Waiting:
						length += this.ImplementationUid.WriteItem(protocol, phase);
						Logger.LogDirection(protocol, phase, LogLevel.L_DETAILED, "    Imp UID= " + DicomUid.ToText(this.ImplementationUid.Value));
						break;
					case JobState.Cancelled:
					{
						AssociationProtocol.RoleSelection role = new AssociationProtocol.RoleSelection();
						this.RoleSelections.Add(role);
						length += role.WriteRoleSelection(protocol, phase);
						Logger.LogDirection(protocol, phase, LogLevel.L_DETAILED, "    SCU/SCP: " + DicomUid.ToText(role.SopClassUid) + " SCU=" + (role.ScuRole ? "1" : "0") + " SCP=" + (role.ScpRole ? "1" : "0"));
						break;
					}
					case JobState.Timeout:
						length += this.ImplementationVersion.WriteItem(protocol, phase);
						Logger.LogDirection(protocol, phase, LogLevel.L_DETAILED, "    Imp Name= " + DicomUid.ToText(this.ImplementationVersion.Value));
						break;
					case JobState.Aborted:
					{
						AssociationProtocol.ExtendedNegotiation negotiation = new AssociationProtocol.ExtendedNegotiation();
						this.ExtendedNegotiations.Add(negotiation);
						length += negotiation.WriteNegotiation(protocol, phase);
						Logger.LogHexDump(protocol, phase, LogLevel.L_DETAILED, "    Extended Negotiation: " + DicomUid.ToText(negotiation.SopClassUid) + " : ", negotiation.Data, (uint)negotiation.Data.Length);
						break;
					}
					case JobState.Blocked:
					case JobState.Completed:
					{
						DicomUserIdentity identity = new DicomUserIdentity();
						length += identity.GetItemLength(protocol, phase);
						protocol.UserIdentity = identity;
						Logger.LogDirection(protocol, phase, LogLevel.L_DETAILED, "    User Identity Present - not logged ");
						break;
					}
					default:
					{
						AssociationProtocol.UnknownItem unknown = new AssociationProtocol.UnknownItem();
						length += unknown.WriteUnknownItem(protocol, phase);
						Logger.LogDirection(protocol, phase, LogLevel.L_DETAILED, string.Format("    Unknown item type = {0:X2} - ignored", itemType));
						break;
					}
					}
				}
			}
			else
			{
				length += this.MaxLength.WriteItem(protocol, phase);
				Logger.LogFormattedInt(protocol, phase, LogLevel.L_DETAILED, "    Max length= {0:D}", (int)this.MaxLength.MaxLength);
				// Items with empty values are left out; the max length item is always sent.
				if (DicomUid.Differs(this.ImplementationUid.Value, ""))
				{
					length += this.ImplementationUid.WriteItem(protocol, phase);
					Logger.LogDirection(protocol, phase, LogLevel.L_DETAILED, "    Imp UID= " + DicomUid.ToText(this.ImplementationUid.Value));
				}
				// A nonzero "DisableRoleSelection" setting suppresses every role selection item.
				if (DicomGlobal.GetRegWord("DisableRoleSelection", 0) == 0)
				{
					foreach (AssociationProtocol.RoleSelection role in this.RoleSelections)
					{
						Logger.LogDirection(protocol, phase, LogLevel.L_DETAILED, "    SCU/SCP: " + DicomUid.ToText(role.SopClassUid) + " SCU=" + (role.ScuRole ? "1" : "0") + " SCP=" + (role.ScpRole ? "1" : "0"));
						length += role.WriteRoleSelection(protocol, phase);
					}
				}
				if (DicomUid.Differs(this.ImplementationVersion.Value, ""))
				{
					length += this.ImplementationVersion.WriteItem(protocol, phase);
					Logger.LogDirection(protocol, phase, LogLevel.L_DETAILED, "    Imp Name= " + DicomUid.ToText(this.ImplementationVersion.Value));
				}
				if (this.ExtendedNegotiationEnabled)
				{
					foreach (AssociationProtocol.ExtendedNegotiation negotiation in this.ExtendedNegotiations)
					{
						Logger.LogHexDump(protocol, phase, LogLevel.L_DETAILED, "    Extended Negotiation: " + DicomUid.ToText(negotiation.SopClassUid) + " : ", negotiation.Data, (uint)((negotiation.Data != null) ? negotiation.Data.Length : 0));
						length += negotiation.WriteNegotiation(protocol, phase);
					}
				}
				if (protocol.UserIdentity != null)
				{
					this.Identity = protocol.UserIdentity;
					Logger.LogDirection(protocol, phase, LogLevel.L_DETAILED, "    User Identity Present - not logged ");
					length += this.Identity.GetItemLength(protocol, phase);
				}
			}
			return length + 4u;
		}
	}

	internal class PresentationContextNegotiation
	{
		internal byte MessageKind;

		internal PresentationContextNegotiation(byte messageKind)
		{
			this.MessageKind = messageKind;
		}

		/// <summary>
		/// Reads or sends an association message under the direction's lock; kind 1 is logged as a
		/// request, anything else as an acceptance. The fixed part is a 2-byte protocol version, 2
		/// reserved bytes, two 16-byte AE titles and 32 more bytes, followed by the application
		/// context, presentation context items and user information. It returns the counted bytes
		/// plus the 6-byte PDU header; any failure sends an abort through ResetState and rethrows.
		/// </summary>
		internal uint WriteAssociationMessage(AssociationProtocol protocol, Phase phase)
		{
			lock (protocol.GetSyncLock(phase))
			{
				try
				{
					// Set first so the final WriteValue flush sends the items under this message's
					// PDU type.
					protocol.PendingPduType = this.MessageKind;
					uint length = 0u;
					length += protocol.WriteUInt16Value(phase, (ushort)256, TagKind.ItemSegment);
					length += protocol.WriteZeroedValue(phase, (ushort)2, TagKind.ItemSegment);
					length += protocol.WriteAeTitle(phase, ref protocol.Parameters.Owner, TagKind.ItemSegment);
					length += protocol.WriteAeTitle(phase, ref protocol.Parameters.Alias, TagKind.ItemSegment);
					// Only an acceptance from a lenient protocol fills the first 16 of the 32
					// bytes with the Fallback title; otherwise they are zeros.
					if (this.MessageKind == 2 && protocol.IsLenient)
					{
						length += protocol.WriteAeTitle(phase, ref protocol.Parameters.Fallback, TagKind.ItemSegment);
					}
					else
					{
						length += protocol.WriteZeroedValue(phase, (ushort)16, TagKind.ItemSegment);
					}
					length += protocol.WriteZeroedValue(phase, (ushort)16, TagKind.ItemSegment);
					Logger.LogDirection(protocol, phase, LogLevel.L_DETAILED, "Association " + ((this.MessageKind == 1) ? "request" : "acceptance"));
					Logger.LogDirection(protocol, phase, LogLevel.L_DETAILED, "  Initiating AET=" + FieldSpec.PaddedText.ToTrimmedString(protocol.Parameters.Alias));
					Logger.LogDirection(protocol, phase, LogLevel.L_DETAILED, "  Called AET=" + FieldSpec.PaddedText.ToTrimmedString(protocol.Parameters.Owner));
					// On receive the item type byte is read and only checked here, because the
					// item reader does not read it.
					if (phase == Phase.First)
					{
						byte contextType = 0;
						protocol.ReadByteValue(Phase.First, ref contextType, TagKind.ItemSegment);
						if (contextType != 16)
						{
							Logger.LogDirection(protocol, phase, LogLevel.L_WARN, "Incorrect Type! - not app cxt: " + contextType);
						}
					}
					length += protocol.ApplicationContext.WriteItem(protocol, phase);
					Logger.LogDirection(protocol, phase, LogLevel.L_DETAILED, "  Application Context=" + DicomUid.ToText(protocol.ApplicationContext.Value));
					if (phase == Phase.First)
					{
						byte itemType = 0;
						protocol.ReadByteValue(Phase.First, ref itemType, TagKind.ItemSegment);
						// Type 32 items are offered contexts and are added; type 33 items are
						// results matched to the offered context with the same ID.
						while (itemType == 32 || itemType == 33)
						{
							DicomContext context = new DicomContext(itemType, RenderMode.Fast, protocol.Contexts.Options);
							length += context.WriteContext(protocol, phase);
							if (itemType == 32)
							{
								protocol.Contexts.Add(context);
							}
							else
							{
								// A result for an unknown ID raises 88, and a rejected result
								// removes the context; an accepted syntax must be one of those
								// offered, otherwise 445, and is then copied onto the offered
								// context.
								DicomContext offered = protocol.Contexts[context.ContextId];
								if (offered == null)
								{
									throw new DicomException(protocol, 88);
								}
								if (context.RejectReason != 0)
								{
									protocol.Contexts.Remove(context.ContextId);
								}
								else
								{
									bool found = false;
									foreach (AssociationProtocol.PresentationContextAcItem syntax in offered.OfferedSyntaxes)
									{
										found |= DicomUid.Matches(syntax.Value, context.AcceptedSyntax.Value);
									}
									if (!found)
									{
										throw new DicomException(protocol, 445);
									}
									offered.AcceptedSyntax = context.AcceptedSyntax;
								}
							}
							protocol.ReadByteValue(Phase.First, ref itemType, TagKind.ItemSegment);
						}
						// The loop stops at the first other type; one other than 80 is only
						// logged, and the user information reader then proceeds as if it were user
						// information.
						if (itemType != 80)
						{
							Logger.LogDirection(protocol, phase, LogLevel.L_ERROR, "Incorrect Type! - not user info\n");
						}
					}
					else
					{
						// IDs go out in ascending order; rejected contexts are still written, so
						// the peer sees the rejection, and are then removed locally.
						for (int id = 1; id <= 255; id++)
						{
							if (protocol.Contexts.Contains((byte)id))
							{
								DicomContext context = protocol.Contexts[(byte)id];
								length += context.WriteContext(protocol, phase);
								if (context.RejectReason != 0)
								{
									protocol.Contexts.Remove((byte)id);
								}
							}
						}
					}
					if (phase == Phase.Second)
					{
						// The local maximum PDU size is advertised when sending.
						protocol.Contexts.Options.MaxLength.MaxLength = protocol.MaximumPduSize;
					}
					length += protocol.Contexts.Options.WriteUserInformation(protocol, phase);
					// On receive the data buffer shrinks to the smaller of the peer's limit and
					// ours, minus 12: peer 16384 with local 65536 gives 16372. A peer limit of 0
					// leaves the buffer as it was.
					if (protocol.Contexts.Options.MaxLength.MaxLength > 0u && phase == Phase.First)
					{
						uint bufferSize = Math.Min(protocol.Contexts.Options.MaxLength.MaxLength, protocol.MaximumPduSize) - 12u;
						protocol.Fragments.ResizeBuffer(bufferSize);
					}
					protocol.WriteValue(TagKind.PduHeaderSegment, phase, false);
					return length + 6u;
				}
				catch (Exception ex)
				{
					Logger.LogException(null, ex, "Error Location 1: ");
					protocol.ResetState(0, 0);
					DicomException dicomException = ex as DicomException;
					if (dicomException != null)
					{
						dicomException.CausedAbort = true;
					}
					throw;
				}
			}
		}
	}

	/// <summary>
	/// Body is a reserved byte then result, source and reason, 10 bytes with the header. It locks
	/// the protocol instance itself, the monitor RunAssociation holds, rather than a direction
	/// lock.
	/// </summary>
	internal class AssociationRejectPdu
	{
		internal byte Reason;

		internal byte Result;

		internal byte Source;

		internal uint WritePdu(AssociationProtocol protocol, Phase phase)
		{
			lock (protocol)
			{
				protocol.PendingPduType = 3;
				uint length = protocol.WriteZeroedValue(phase, (ushort)1, TagKind.ItemSegment) + protocol.ReadByteValue(phase, ref this.Result, TagKind.ItemSegment) + protocol.ReadByteValue(phase, ref this.Source, TagKind.ItemSegment) + protocol.ReadByteValue(phase, ref this.Reason, TagKind.ItemSegment);
				protocol.WriteValue(TagKind.PduHeaderSegment, phase, false);
				Logger.LogFormattedThreeInts(protocol, phase, LogLevel.L_DETAILED, "Association Rejected - result={0:D}, source={1:D}, reason={2:D}", this.Result, this.Source, this.Reason);
				return length + 6u;
			}
		}
	}

	/// <summary>
	/// One class serves both release PDU types: ResponseType becomes the PDU type, and the body is
	/// 4 reserved bytes, 10 bytes in all.
	/// </summary>
	internal class ReleaseResponsePdu
	{
		internal byte ResponseType;

		internal uint WritePdu(AssociationProtocol protocol, Phase phase)
		{
			lock (protocol.GetSyncLock(phase))
			{
				protocol.PendingPduType = this.ResponseType;
				uint length = protocol.WriteZeroedValue(phase, (ushort)4, TagKind.ItemSegment);
				protocol.WriteValue(TagKind.PduHeaderSegment, phase, false);
				Logger.LogDirection(protocol, phase, LogLevel.L_DETAILED, "Association Closed Normally");
				return length + 6u;
			}
		}
	}

	/// <summary>
	/// Body is 2 reserved bytes, source and reason under PDU type 7; on receive the peer's source
	/// and reason land in these fields.
	/// </summary>
	internal class AbortPdu
	{
		internal byte Reason;

		internal byte Source;

		internal uint WritePdu(AssociationProtocol protocol, Phase phase)
		{
			lock (protocol.GetSyncLock(phase))
			{
				protocol.PendingPduType = 7;
				uint length = protocol.WriteZeroedValue(phase, (ushort)1, TagKind.ItemSegment) + protocol.WriteZeroedValue(phase, (ushort)1, TagKind.ItemSegment) + protocol.ReadByteValue(phase, ref this.Source, TagKind.ItemSegment) + protocol.ReadByteValue(phase, ref this.Reason, TagKind.ItemSegment);
				protocol.WriteValue(TagKind.PduHeaderSegment, phase, false);
				Logger.LogFormattedTwoInts(protocol, phase, LogLevel.L_DETAILED, "Association Aborted source={0:D}, reason={1:D}", this.Source, this.Reason);
				return length + 6u;
			}
		}
	}

	internal class PdvHeader
	{
		internal bool IsLast;

		internal bool IsCommand;

		internal uint Length;

		internal byte Flags;

		internal byte ContextId;

		/// <summary>
		/// ContextId stays 255 until a header is read or the field is set.
		/// </summary>
		internal PdvHeader()
		{
			this.IsLast = false;
			this.IsCommand = false;
			this.Length = 0u;
			this.ContextId = 255;
			this.Flags = 0;
		}

		/// <summary>
		/// Layout: 4-byte length, context ID, flags. Flags come from the booleans before the byte
		/// call so a send writes them; on receive the read overwrites Flags and the booleans are
		/// recomputed, value 2 as IsCommand and value 1 as IsLast, so 3 sets both and 2 only
		/// IsCommand.
		/// </summary>
		internal uint WriteHeader(FragmentedValueCodec codec, Phase phase)
		{
			codec.ReadUInt32Swapped(phase, ref this.Length, TagKind.PdvHeaderSegment);
			codec.ReadByteValue(phase, ref this.ContextId, TagKind.PdvHeaderSegment);
			this.Flags = (byte)((this.IsCommand ? 2 : 0) + (this.IsLast ? 1 : 0));
			codec.ReadByteValue(phase, ref this.Flags, TagKind.PdvHeaderSegment);
			this.IsCommand = (this.Flags & 2) > 0;
			this.IsLast = (this.Flags & 1) > 0;
			return 6u;
		}
	}
}
