/*
 * Runs one DICOM upper-layer association over a socket connection, encoding and decoding the
 * association request, accept, reject, release and abort PDUs and the P-DATA fragments that carry
 * command and data sets. The field walkers take a Priority2 mode. Lowest fills fields from the
 * incoming stream, Low writes them out, and each Low path first calls itself in High mode to learn
 * an item's encoded length. Outgoing bytes collect in ChunkStore segments until FlushState wraps
 * them in PDV and PDU headers and writes them to the connection. FillBuffer reads the same headers
 * and payload back in. Reads and writes hold separate locks, so sending and receiving don't block
 * each other.
 */
using System;
using System.Collections.Generic;
using System.IO;

using WelroVo;
using WelroVo.Enums;
using WelroVo.EventArguments;

/// <summary>
/// Subclasses supply GetServer. The static message counter and open-connection list are shared by
/// every session in the process.
/// </summary>
internal abstract class AssociationSession : DicomDataCodec, IDisposable
{
   /// <summary>
   /// PDU type codes. Outgoing non-data PDUs take their type from protocolState, which the nested
   /// request, accept, reject, release and abort writers set to the matching value before flushing.
   /// </summary>
   protected const byte AssociateRequestPdu = 1;
   protected const byte AssociateAcceptPdu = 2;
   protected const byte AssociateRejectPdu = 3;
   protected const byte DataTransferPdu = 4;
   protected const byte ReleaseRequestPdu = 5;
   protected const byte ReleaseResponsePdu = 6;
   protected const byte AbortPdu = 7;
   /// <summary>
   /// Group length element added with value 0 to an outgoing identifier data set that has no
   /// elements, so the data set part always carries at least one element.
   /// </summary>
   private const Keyword IdentifyingGroupLength = ( Keyword)0x00080000;
   /// <summary>
   /// Process-wide counter read only through Interlocked in NextMessageId, so concurrent sessions
   /// never get the same id from one increment.
   /// </summary>
   protected static int messageIdCounter;
   /// <summary>
   /// Shared across all sessions. RunSession locks on the list before removing its own connection.
   /// </summary>
   protected static List<SocketConnection> openConnections;

   internal bool isAborted;

   internal ApplicationContextItem applicationContext;
   protected DicomAssociation association;
   internal ViewerState parameters;
   internal DicomUserIdentity userIdentity;
   protected bool hasFailed;
   /// <summary>
   /// Set true by WriteElement and copied into the outgoing PDV header's IsReleased flag by
   /// FlushState. Every flush clears it, so only the fragment flushed by that WriteElement is
   /// marked as the last one.
   /// </summary>
   private bool isLastFragment;
   /// <summary>
   /// True while a command set is being encoded and false for the data set that follows. It is
   /// copied into bit 0 of the outgoing PDV flags and taken from bit 0 of incoming ones.
   /// </summary>
   private bool usesImplicitVr;
   /// <summary>
   /// Sizes the ChunkStore segments. The usable payload per PDU is this value minus 12, the 6-byte
   /// PDU header plus the 6-byte PDV header.
   /// </summary>
   internal uint maxPduLength;
   protected bool isOpen;
   /// <summary>
   /// Context used for outgoing PDVs and for choosing the data set transfer syntax.
   /// EnsurePresentationContext sets it before sending, and FillBuffer replaces it with the context
   /// id of each received PDV.
   /// </summary>
   internal byte presentationContextId;
   /// <summary>
   /// Header of the PDU being read. FillBuffer lowers Length as it consumes PDV headers and
   /// payload, and reads a fresh PDU header when it reaches 0.
   /// </summary>
   protected PduHeader sendBuffer;
   /// <summary>
   /// Header written in front of each outgoing PDU by FlushState. ResetBuffers zeroes its Length
   /// after every flush.
   /// </summary>
   protected PduHeader receiveBuffer;
   /// <summary>
   /// PDU type byte FlushState puts on a PDU built in segment d. P-DATA PDUs always get type 4
   /// instead.
   /// </summary>
   internal byte protocolState;
   /// <summary>
   /// PDV item header of the fragment being read. PayloadRemaining includes the 2 bytes of context
   /// id and flags, so a value of 2 or less means no payload.
   /// </summary>
   protected ContextState receiveState;
   /// <summary>
   /// PDV item header template filled from session fields just before FlushState writes it.
   /// </summary>
   protected ContextState sendState;
   internal DicomContextCollection presentationContexts;
   /// <summary>
   /// Returned by GetSyncLock for Lowest (reading). Every other mode uses writeLock.
   /// </summary>
   private readonly object readLock = new object();
   protected SocketConnection connection;
   internal Stream stream;
   private readonly object writeLock = new object();

   internal abstract DicomServer GetServer();

   /// <summary>
   /// InitializeBuffers must run last, because it sizes the segments from maxPduLength set above.
   /// </summary>
   internal AssociationSession()
      : base()
   {
      this.connection = null;
      this.presentationContextId = 1;
      this.isAborted = false;
      this.isOpen = false;
      this.maxPduLength = ( uint)DicomGlobal.MaximumPDUSize;
      this.applicationContext = new ApplicationContextItem( ( string)DicomUIDs.ApplicationContexts.DICOM30);
      this.presentationContexts = new DicomContextCollection();
      this.parameters = new ViewerState();
      this.parameters.Title = "";
      this.parameters.Subtitle = "";
      this.parameters.Flags = 0;
      this.parameters.PageCount = 0;
      this.receiveState = new ContextState();
      this.sendBuffer = new PduHeader( ( byte)0);
      this.sendState = new ContextState();
      this.receiveBuffer = new PduHeader( ( byte)0);
      this.InitializeBuffers();
   }

   /// <summary>
   /// association must already be set. When it has no read behaviour of its own, a copy of the
   /// global default is returned.
   /// </summary>
   internal override ReadBehaviours GetReadBehaviours()
   {
      return this.association.ReadBehaviour ?? ReadBehaviours.CopyOrCreate( DicomGlobal.DefaultReadBehaviour);
   }

   /// <summary>
   /// Same fallback as GetReadBehaviours, using a duplicate of the global default write behaviour.
   /// </summary>
   internal override WriteBehaviours GetWriteBehaviours()
   {
      return this.association.WriteBehaviour ?? WriteBehaviours.Duplicate( DicomGlobal.DefaultWriteBehaviour);
   }

   /// <summary>
   /// True only when a connection exists and the session has neither been aborted nor marked
   /// failed.
   /// </summary>
   internal bool IsReadyToSend()
   {
      if( this.GetConnection() == null)
      {
         return false;
      }
      if( this.isAborted)
      {
         return false;
      }
      return !this.hasFailed;
   }

   /// <summary>
   /// Sends an abort only while the association is open. WriteEmptyTag clears isOpen, so a second
   /// Dispose, or one after an abort, sends nothing.
   /// </summary>
   public virtual void Dispose()
   {
      if( this.isOpen)
      {
         this.WriteEmptyTag( ( byte)0, ( byte)0);
      }
   }

   internal SocketConnection GetConnection()
   {
      return this.connection;
   }

   /// <summary>
   /// Interlocked returns an int that is cut to ushort. The 65536th call yields 0, the next yields
   /// 1 again.
   /// </summary>
   internal static ushort NextMessageId()
   {
      return ( ushort)System.Threading.Interlocked.Increment( ref AssociationSession.messageIdCounter);
   }

   /// <summary>
   /// AE titles occupy exactly 16 bytes, padded with spaces (byte 32). When writing, the title text
   /// is padded, so "SCP" goes out followed by 13 spaces. When reading (Lowest), the text read
   /// replaces A_1 through TrimmedText.FromString.
   /// </summary>
   internal uint WriteAeTitle( Priority2 A_0, ref ViewerState.TrimmedText A_1, ReadOptions A_2)
   {
      string text;
      text = "";
      if( A_0 != Priority2.Lowest)
      {
         text = ViewerState.TrimmedText.ToText( A_1);
      }
      text = text.PadRight( 16);
      uint ret = this.ReadStringValue( A_0, ref text, ( uint)16, ( byte)32, A_2);
      if( A_0 == Priority2.Lowest)
      {
         A_1 = ViewerState.TrimmedText.FromString( text);
      }
      return ret;
   }

   /// <summary>
   /// Returns true at once if payload bytes are still buffered in segment a. Otherwise it reads PDV
   /// headers until one carries payload (length above the 2-byte id and flags) or one is marked
   /// last. A last fragment with no payload left gives false.
   /// </summary>
   internal override bool HasPendingData()
   {
      if( this.ChunkStore.GetRemaining( ReadOptions.a) > 0U)
      {
         return true;
      }
      while( true)
      {
         if( this.receiveState.PayloadRemaining > 2U)
         {
            return true;
         }
         if( this.receiveState.IsReleased)
         {
            return false;
         }
         this.receiveState.TransferState( this, Priority2.Lowest);
      }
   }

   /// <summary>
   /// Any call throws NotImplementedException.
   /// </summary>
   internal override Stream GetStream()
   {
      throw new NotImplementedException( "Internal Error - StreamCopy");
   }

   /// <summary>
   /// Socket.Poll with a zero timeout returns immediately. SelectRead is true when data is waiting
   /// and also when the peer has closed or reset the connection.
   /// </summary>
   internal bool IsSocketReadable()
   {
      return this.GetConnection().Connection().Poll( 0, System.Net.Sockets.SelectMode.SelectRead);
   }

   /// <summary>
   /// Builds a command-only set answering message A_0 and sends it through ReadSequenceItem in Low
   /// (write) mode, which ends in SendDataSetLocked.
   /// </summary>
   internal void SendCommandResponse( ushort A_0)
   {
      DicomDataSet a;
      a = DicomDataSet.CreateBasic();
      a.Add( Keyword.CommandField, 4095);
      a.Add( Keyword.MessageIDBeingRespondedTo, A_0);
      a.Add( Keyword.CommandDataSetType, 257);
      this.ReadSequenceItem( a, Priority2.Low);
   }

   /// <summary>
   /// Splits the UID text on space, colon and semicolon, trims each part and drops empty ones.
   /// "1.2; 1.3:" yields "1.2" and "1.3".
   /// </summary>
   private static void AddSplitValues( List<string> A_0, DicomUid A_1)
   {
      char[] separators = new char[]{' ', ':', ';'};
      string[] parts = DicomUid.c( A_1).Split( separators);
      for( int i = 0; i < parts.Length; i++)
      {
         string part = parts[i].Trim();
         if( part != "")
         {
            A_0.Add( part);
         }
      }
   }

   /// <summary>
   /// The registry string "AbstractSyntax" falls back to the built-in SOP class list joined with
   /// spaces. Either form is split by AddSplitValues.
   /// </summary>
   internal static List<string> LoadAbstractSyntaxes()
   {
      List<string> ret;
      ret = new List<string>();
      string a;
      a = DicomGlobal.GetRegString( "AbstractSyntax", string.Join( " ", DicomGlobal.defaultSopClassList.ToArray()) + " ");
      AddSplitValues( ret, DicomUid.b( a));
      return ret;
   }

   /// <summary>
   /// Releases the association. It sends a release request (type 5), reads one PDU type byte, and
   /// reads the release response body only when that byte is 6. Any other type is logged and the
   /// connection is still closed. Exceptions are logged, not rethrown. The finally block always
   /// drops the connection from openConnections and sets hasFailed, so IsReadyToSend is false
   /// afterwards whether or not the release worked.
   /// </summary>
   internal void RunSession()
   {
      lock( this)
      {
         if( this.GetConnection().HasFailed())
         {
            this.isAborted = true;
         }
         try
         {
            if( this.isAborted || this.hasFailed)
            {
               return;
            }
            AssociationRelease release;
            byte pduType;
            release = new AssociationRelease();
            release.CloseState = ( byte)5;
            release.WriteRelease( this, Priority2.Low);
            pduType = ( byte)0;
            base.ReadByteValue( Priority2.Lowest, ref pduType, ReadOptions.e);
            if( pduType == 6)
            {
               release.CloseState = pduType;
               release.WriteRelease( this, Priority2.Lowest);
            }
            else
            {
               Logger.LogFormatInt( this, Priority2.Lowest, LogLevel.L_WARN, "Release responses wrong - {0:D}\n", ( int)pduType);
            }
            this.isOpen = false;
            this.GetConnection().CloseAll();
         }
         catch( DicomException e)
         {
            Logger.LogDirection( this, Priority2.Lowest, LogLevel.L_LOG, "Caught DO exception: " + e.Message);
         }
         catch( Exception e)
         {
            Logger.LogDirection( this, Priority2.Lowest, LogLevel.L_LOG, "Caught generic exception: " + e.Message);
         }
         finally
         {
            lock( openConnections)
            {
               openConnections.Remove( this.GetConnection());
            }
            this.hasFailed = true;
         }
      }
   }

   /// <summary>
   /// Passes true, which makes ResolveTransferSyntaxes fall back to
   /// DicomGlobal.OfferedTransferSyntaxes when no explicit list is found.
   /// </summary>
   internal static List<string> GetAcceptedSyntaxes( DicomUid A_0, DicomUid A_1)
   {
      return AssociationSession.ResolveTransferSyntaxes( A_0, A_1, true);
   }

   /// <summary>
   /// Passes false, so the fallback is DicomGlobal.AcceptedTransferSyntaxes.
   /// </summary>
   internal static List<string> GetOfferedSyntaxes( DicomUid A_0, DicomUid A_1)
   {
      return AssociationSession.ResolveTransferSyntaxes( A_0, A_1, false);
   }

   /// <summary>
   /// Sources are tried in order. When DicomUid.b(A_1, "") holds, A_1's own text is used. Otherwise
   /// the registry key "TransferSyntax\" plus the abstract syntax is read, then the bare
   /// "TransferSyntax\" key. The first non-empty string is split into the list. With none, the
   /// defaults for A_0's SOP class group are returned, offered or accepted according to A_2.
   /// </summary>
   internal static List<string> ResolveTransferSyntaxes( DicomUid A_0, DicomUid A_1, bool A_2)
   {
      string a;
      SOPClassGroups group;
      List<string> ret;
      ret = new List<string>();
      if( DicomUid.b( A_1, ""))
      {
         a = DicomUid.c( A_1);
      }
      else
      {
         a = DicomGlobal.GetRegString( "TransferSyntax\\" + DicomUid.c( A_0), "");
      }
      if( a == "")
      {
         a = DicomGlobal.GetRegString( "TransferSyntax\\", "");
      }
      if( a != null && a != "")
      {
         AddSplitValues( ret, DicomUid.b( a));
         return ret;
      }
      group = DicomGlobal.FindGroup( DicomUid.c( A_0));
      if( A_2)
      {
         return DicomGlobal.OfferedTransferSyntaxes( group);
      }
      return DicomGlobal.AcceptedTransferSyntaxes( group);
   }

   /// <summary>
   /// The header size of maxPduLength minus 12 leaves room for the 6-byte PDU header and the 6-byte
   /// PDV header inside one PDU.
   /// </summary>
   private void InitializeBuffers()
   {
      this.ChunkStore.InitSegments( this.maxPduLength);
      this.ChunkStore.SetHeaderSize( this.maxPduLength - 12U);
      this.ResetBuffers();
   }

   /// <summary>
   /// Lays out an empty outgoing PDU. Segment c (PDU header) starts at 0, segments d and b start
   /// after its 6 bytes, and segment a (PDV payload) starts at 12, after both headers.
   /// </summary>
   private void ResetBuffers()
   {
      this.ChunkStore.SetReadOffset( ReadOptions.c, ( uint)0);
      this.ChunkStore.SetReadOffset( ReadOptions.d, ( uint)6);
      this.ChunkStore.SetReadOffset( ReadOptions.b, ( uint)6);
      this.ChunkStore.SetReadOffset( ReadOptions.a, ( uint)12);
      this.receiveBuffer.Length = ( uint)0;
   }

   /// <summary>
   /// isLastFragment is set before the base call so the fragment it flushes is flagged as last. In
   /// Lowest (read) mode, unless CurrentState is e, it reinitialises the segments, zeroes the
   /// offsets and lengths of the first four, and clears the remaining PDV payload. When A_2 is
   /// false it also zeroes the PDU length still to read, so the next read starts a new PDU. A fresh
   /// receiveState follows in every Lowest call. In Low mode with segment c, the buffers are reset
   /// for the next outgoing PDU.
   /// </summary>
   internal override void WriteElement( ReadOptions A_0, Priority2 A_1, bool A_2)
   {
      this.isLastFragment = true;
      base.WriteElement( A_0, A_1, A_2);
      if( A_1 == Priority2.Lowest)
      {
         if( this.CurrentState != ReadOptions.e)
         {
            this.ChunkStore.InitSegments( this.maxPduLength);
            for( int i = 0; i < 4; i++)
            {
               this.ChunkStore.SetWriteOffset( ( ReadOptions)i, ( uint)0);
               this.ChunkStore.SetLength( ( ReadOptions)i, ( uint)0);
            }
            this.receiveState.PayloadRemaining = 0U;
            if( !A_2)
            {
               this.sendBuffer.Length = ( uint)0;
            }
         }
         this.receiveState.IsReleased = false;
         this.receiveState = new ContextState();
      }
      if( A_1 == Priority2.Low && A_0 == ReadOptions.c)
      {
         this.ResetBuffers();
      }
   }

   /// <summary>
   /// Always treats the data set as a complete message, passing false for A_2.
   /// </summary>
   internal override uint ReadSequenceItem( DicomDataSet A_0, Priority2 A_1)
   {
      return this.SendDataSetLocked( A_0, A_1, false);
   }

   /// <summary>
   /// Reads use readLock and writes use writeLock. A receive in progress doesn't hold up a send on
   /// the same session.
   /// </summary>
   internal object GetSyncLock( Priority2 A_0)
   {
      if( A_0 == Priority2.Lowest)
      {
         return this.readLock;
      }
      else
      {
         return this.writeLock;
      }
   }

   /// <summary>
   /// Command sets are always encoded as Implicit VR Little Endian. In Low mode, CommandGroupLength
   /// is removed and re-added with the length from a High pass, so it never counts itself twice.
   /// The command is walked and ended as a last fragment. Any data set then follows in the accepted
   /// transfer syntax of the current presentation context. The returned value is 0 on every path.
   /// </summary>
   internal uint SendDataSetLocked( DicomDataSet A_0, Priority2 A_1, bool A_2)
   {
      uint ret = 0U;
      lock( this.GetSyncLock( A_1))
      {
         try
         {
            this.SetTransferSyntax( ( string)DicomUIDs.TransferSyntaxes.ImplicitVRLittleEndian);
            this.usesImplicitVr = true;
            if( A_1 == Priority2.Low)
            {
               // Removing first keeps the High pass from measuring a stale group length element.
               A_0.Remove( Keyword.CommandGroupLength);
               A_0.Add( new DicomAttribute( Keyword.CommandGroupLength, A_0.ReadAttributes( this, Priority2.High), A_0));
            }
            A_0.ReadAttributes( this, A_1);
            // A_2 true here tells WriteElement, in read mode, to keep the remaining PDU length, so
            // a data set in the same PDU can still be read.
            this.WriteElement( ReadOptions.b, A_1, true);
            if( A_0.DataSetPresent)
            {
               try
               {
                  // Reading builds a fresh identifier data set to receive the incoming elements
                  // and records the implementation UID from the user information as its source.
                  if( A_1 == Priority2.Lowest)
                  {
                     A_0.IdentifierParent = new DicomDataSet( ValidationTypes.None);
                     A_0.sourceName = DicomUid.c( this.presentationContexts.registry.ImplementationUid.Uid);
                  }
                  else
                  {
                     if( A_0.IdentifierParent.Count == 0)
                     {
                        A_0.IdentifierParent.Add( new DicomAttribute( IdentifyingGroupLength, 0U, A_0.IdentifierParent));
                     }
                     // Unless PDVs are combined, the command PDU is flushed here so the data set
                     // starts in a new PDU.
                     if( !DicomGlobal.CombinePDVs)
                     {
                        this.WriteElement( ReadOptions.c, A_1, false);
                     }
                  }
                  this.usesImplicitVr = false;
                  // A context number with no negotiated context gives exception 472 before any
                  // data set bytes are written or read.
                  if( this.presentationContexts[this.presentationContextId] == null)
                  {
                     throw new DicomException( this, 472);
                  }
                  this.SetTransferSyntax( DicomUid.c( this.presentationContexts[this.presentationContextId].AcceptedTransferSyntax.Uid));
                  A_0.IdentifierParent.ReadAttributes( this, A_1);
                  A_0.IdentifierParent.CommandSet = A_0;
                  A_0.IdentifierParent.WriteBulkDataStream();
                  this.WriteElement( ReadOptions.b, A_1, false);
               }
               catch( Exception e)
               {
                  Logger.Log( this, LogLevel.L_ERROR, "Error during transfer:" + e.Message);
                  if( e is DicomException)
                  {
                     ( e as DicomException).CausedAbort = true;
                  }
                  // Aborts with source 0 and reason 0. WriteEmptyTag clears isOpen, so the Dispose
                  // that follows sends no second abort. The rethrow reaches the outer
                  // DicomException handler, which closes the connection and marks the session
                  // failed.
                  this.WriteEmptyTag( ( byte)0, ( byte)0);
                  Dispose();
                  throw;
               }
            }
            this.WriteElement( ReadOptions.c, A_1, false);
         }
         catch( DicomException e)
         {
            // Ties the exception to this session before the connection is closed. Close errors are
            // ignored so the original exception is the one rethrown.
            e.b = this;
            try
            {
               this.connection.CloseAll();
            }
            catch( Exception)
            {
            }
            this.hasFailed = true;
            throw;
         }
         catch( Exception e)
         {
            // Any non-DICOM exception is wrapped as DicomException 50, carrying the original text
            // and inner exception.
            string text = e.ToString();
            try
            {
               this.connection.CloseAll();
            }
            catch( Exception)
            {
            }
            this.hasFailed = true;
            throw new DicomException( this, 50, text, e);
         }
      }
      return ret;
   }

   /// <summary>
   /// Reads an abort PDU body from the stream, marks the session aborted and always throws
   /// DicomException 94 with the peer's abort source and reason.
   /// </summary>
   internal override void BeginWrite()
   {
      AssociationAbortPdu a;
      this.isAborted = true;
      a = new AssociationAbortPdu();
      a.WriteAbort( this, Priority2.Lowest);
      throw new DicomException( this, 94, ( int)a.AbortSource, ( int)a.AbortReason);
   }

   /// <summary>
   /// Sends an abort PDU with reason A_0 and source A_1, then shuts the socket down. Send and
   /// shutdown errors are swallowed, so isAborted and isOpen are always updated even on a dead
   /// connection.
   /// </summary>
   internal override void WriteEmptyTag( byte A_0, byte A_1)
   {
      AssociationAbortPdu a;
      try
      {
         a = new AssociationAbortPdu();
         a.AbortReason = A_0;
         a.AbortSource = A_1;
         a.WriteAbort( this, Priority2.Low);
         this.GetConnection().Shutdown();
      }
      catch
      {
      }
      this.isAborted = true;
      this.isOpen = false;
   }

   /// <summary>
   /// Reads into one segment the number of bytes its kind needs. Segment a takes the PDV payload, b
   /// a 6-byte PDV header, c a 6-byte PDU header, and d a whole PDU body whose length comes from
   /// the header just read.
   /// </summary>
   internal override void FillBuffer( ReadOptions A_0, uint A_1)
   {
      uint a;
      uint payload;
      LogLevel level;
      this.ChunkStore.SetWriteOffset( A_0, ( uint)0);
      a = ( uint)0;
      switch( A_0)
      {
         case ReadOptions.a:
            // Skips empty PDVs. It stops at the first PDV with payload or the first marked last.
            while( this.receiveState.PayloadRemaining <= 2U && !this.receiveState.IsReleased)
            {
               this.receiveState.TransferState( this, Priority2.Lowest);
            }
            // A zero remaining PDU length at this point is treated as malformed input (444).
            if( this.sendBuffer.Length == 0U)
            {
               throw new DicomException( this, 444);
            }
            this.usesImplicitVr = this.receiveState.UsesImplicitVr;
            if( this.presentationContextId != this.receiveState.ContextId)
            {
               Logger.LogFormatInt( this, Priority2.Lowest, LogLevel.L_DETAILED, "PCID = {0:D}", ( int)this.receiveState.ContextId);
            }
            this.presentationContextId = this.receiveState.ContextId;
            // The PDV length includes the 2-byte context id and flags. Suppose the PDU length is
            // 1000. Case b leaves 994 after a 6-byte PDV header, a PDV length of 500 gives 498
            // payload bytes, and 496 PDU bytes remain.
            payload = this.receiveState.PayloadRemaining - 2U;
            if( payload > this.sendBuffer.Length)
            {
               throw new DicomException( this, 444);
            }
            this.receiveState.PayloadRemaining = 0U;
            this.sendBuffer.Length -= payload;
            a = payload;
            break;
         case ReadOptions.b:
            // No bytes left in the current PDU means the next PDV header belongs to a new PDU,
            // whose 6-byte header is read first.
            if( this.sendBuffer.Length == 0U)
            {
               this.sendBuffer.WriteHeader( this, Priority2.Lowest);
            }
            // Only P-DATA PDUs (type 4) may carry PDVs. Any other type gives exception 12 with the
            // type received.
            if( this.sendBuffer.ItemType != 4)
            {
               throw new DicomException( this, 12, ( int)this.sendBuffer.ItemType);
            }
            // Fewer than 6 bytes left can't hold a PDV header, so the input is malformed (444).
            if( this.sendBuffer.Length < 6U)
            {
               throw new DicomException( this, 444);
            }
            this.sendBuffer.Length -= 6U;
            a = ( uint)6;
            break;
         case ReadOptions.c:
            a = ( uint)6;
            break;
         case ReadOptions.d:
            this.sendBuffer.WriteHeader( this, Priority2.Lowest);
            a = this.sendBuffer.Length;
            break;
      }
      this.ChunkStore.ReadFromStream( this.GetConnection().DataStream(), a, A_0, true);
      level = LogLevel.L_LIMITEDBYTESIN;
      if( A_0 == ReadOptions.a)
      {
         // Payload is logged at the all-bytes level, while headers use the limited level.
         level = LogLevel.L_ALLBYTESIN;
      }
      this.ChunkStore.LogSegment( this, level, A_0);
   }

   /// <summary>
   /// Does nothing once aborted. Flushing a (payload) or c (PDU) writes a whole PDU. Flushing b
   /// only writes a PDV header in front of the pending payload.
   /// </summary>
   internal override void FlushState( ReadOptions A_0)
   {
      uint a;
      uint offset;
      if( this.isAborted)
      {
         return;
      }
      switch( A_0)
      {
         case ReadOptions.a:
            this.FlushState( ReadOptions.c);
            break;
         case ReadOptions.b:
            // With payload waiting, the PDV length is the payload size plus 2 for context id and
            // flags. The header is written from the current context, last-fragment flag and VR
            // flag. Segment b is then moved to the former payload offset and segment a six bytes
            // past it, matching the 6-byte PDV header.
            if( this.ChunkStore.GetAvailable( ReadOptions.a) > 0U)
            {
               offset = this.ChunkStore.GetReadOffset( ReadOptions.a);
               this.sendState.PayloadRemaining = this.ChunkStore.GetAvailable( ReadOptions.a) + 2U;
               this.sendState.ContextId = this.presentationContextId;
               this.sendState.IsReleased = this.isLastFragment;
               this.sendState.UsesImplicitVr = this.usesImplicitVr;
               this.sendState.TransferState( this, Priority2.Low);
               this.ChunkStore.SetReadOffset( ReadOptions.b, offset);
               this.ChunkStore.SetReadOffset( ReadOptions.a, offset + 6U);
            }
            break;
         case ReadOptions.c:
            // Bytes in segment d make a non-data PDU of type protocolState, sized as its body plus
            // the 6-byte header. Otherwise pending payload is closed into a PDV and a type 4 PDU
            // is sized from segment b's offset. An association body of 68 bytes gives a total of
            // 74 and a header length of 68.
            if( this.ChunkStore.GetAvailable( ReadOptions.d) > 0U)
            {
               a = this.ChunkStore.GetAvailable( ReadOptions.d) + 6U;
               this.receiveBuffer.ItemType = this.protocolState;
            }
            else
            {
               this.FlushState( ReadOptions.b);
               a = this.ChunkStore.GetReadOffset( ReadOptions.b);
               this.receiveBuffer.ItemType = ( byte)4;
            }
            this.receiveBuffer.Length = a - 6U;
            this.receiveBuffer.WriteHeader( this, Priority2.Low);
            this.ChunkStore.LogHeader( this, LogLevel.L_LIMITEDBYTESOUT, A_0);
            this.ChunkStore.LogHeader( this, LogLevel.L_ALLBYTESOUT, ReadOptions.d);
            this.ChunkStore.WriteToStream( this.GetConnection().DataStream(), ( int)a);
            // Resets offsets so the next PDU is laid out from byte 0 again.
            this.ResetBuffers();
            break;
      }
      this.isLastFragment = false;
   }

   /// <summary>
   /// Picks a presentation context id in priority order. First comes A_1, if that context exists
   /// and either its abstract syntax matches A_0 or A_0 compares equal to "REPLY". Next, when
   /// DicomUid.b(A_2, "") holds, a context matching both A_0 and transfer syntax A_2. Then each
   /// syntax in A_3, in list order. Last, any context matching A_0. Ties go to the first context in
   /// collection order. Returns 0 when nothing matches.
   /// </summary>
   internal byte NegotiatePresentationContext( DicomUid A_0, byte A_1, DicomUid A_2, IEnumerable<string> A_3)
   {
      if( this.presentationContexts.Contains( A_1))
      {
         if( this.presentationContexts[A_1].AbstractSyntaxItem.MatchesUid( A_0))
         {
            return A_1;
         }
         if( DicomUid.c( A_0, "REPLY"))
         {
            return A_1;
         }
      }
      if( DicomUid.b( A_2, ""))
      {
         foreach( DicomContext context in this.presentationContexts)
         {
            if( context.AbstractSyntaxItem.MatchesUid( A_0) && DicomUid.c( context.AcceptedTransferSyntax.Uid, A_2))
            {
               return context.ContextNumber;
            }
         }
      }
      if( A_3 != null)
      {
         foreach( string syntax in A_3)
         {
            foreach( DicomContext context in this.presentationContexts)
            {
               if( context.AbstractSyntaxItem.MatchesUid( A_0) && DicomUid.c( context.AcceptedTransferSyntax.Uid, syntax))
               {
                  return context.ContextNumber;
               }
            }
         }
      }
      foreach( DicomContext context in this.presentationContexts)
      {
         if( context.AbstractSyntaxItem.MatchesUid( A_0))
         {
            return context.ContextNumber;
         }
      }
      return 0;
   }

   /// <summary>
   /// A result of 0 means no usable context, which gives exception 15 naming the abstract syntax.
   /// On success the chosen id is kept for the following send.
   /// </summary>
   internal void EnsurePresentationContext( DicomUid A_0, byte A_1, DicomUid A_2, IEnumerable<string> A_3)
   {
      this.presentationContextId = this.NegotiatePresentationContext( A_0, A_1, A_2, A_3);
      if( this.presentationContextId == 0)
      {
         throw new DicomException( this, 15, DicomUid.c( A_0));
      }
      Logger.LogFormatInt( this, Priority2.Low, LogLevel.L_DETAILED, "PCID = {0:D}", ( int)this.presentationContextId);
   }

   /// <summary>
   /// The event type is the first 16-bit value of EventTypeID in the received data set. The report
   /// is raised on the association and then on the server, and a null target is skipped.
   /// </summary>
   internal N_Event_ReportArgs CreateEventArgs( AssociationOutcome A_0, DicomAssociation A_1, bool A_2, DicomServer A_3)
   {
      N_Event_ReportArgs ret;
      ret = new N_Event_ReportArgs( A_1, A_0.b.GetAttributeByKeyword( Keyword.EventTypeID).GetFirstUInt16(), A_0, 0);
      if( A_1 != null)
      {
         A_1.RaiseNEventReport( ret);
      }
      if( A_3 != null)
      {
         A_3.RaiseNEventReport( ret);
      }
      return ret;
   }

   /// <summary>
   /// Turns on both receive and send timeouts.
   /// </summary>
   internal void StartAssociation()
   {
      this.ApplyTimeouts( true, true);
   }

   /// <summary>
   /// DicomGlobal.Timeout is in seconds and is raised to at least 20000 ms. A timeout of 5 gives
   /// 20000, and 30 gives 30000. A false flag passes 0 for that direction instead.
   /// </summary>
   internal void ApplyTimeouts( bool A_0, bool A_1)
   {
      int a;
      int sendTimeout;
      a = DicomGlobal.Timeout * 1000;
      if( a < 20000)
      {
         a = 20000;
      }
      sendTimeout = a;
      if( !A_0)
      {
         a = 0;
      }
      if( !A_1)
      {
         sendTimeout = 0;
      }
      this.connection.ReceiveTimeout( a);
      this.connection.SendTimeout( sendTimeout);
   }

   /// <summary>
   /// Adds text for result 1 or 2, for sources 1 to 3, and for the reasons each of those sources
   /// defines. An unknown source adds no reason text. For example, (1, 1, 7) yields "Result=1,
   /// Source=1, Reason=7 Result = Permanent rejection, Source = Service-user, Reason =
   /// called-AE-title-not-recognized".
   /// </summary>
   protected internal string DescribeRejection( int A_0, int A_1, int A_2)
   {
      string str;
      str = string.Format( "Result={0:D}, Source={1:D}, Reason={2:D} ", A_0, A_1, A_2);
      switch( A_0)
      {
         case 1:
            str += "Result = Permanent rejection, ";
            break;
         case 2:
            str += "Result = Transient rejection, ";
            break;
         default:
            str += "Result = [illegal code], ";
            break;
      }

      switch( A_1)
      {
         case 1:
            str += "Source = Service-user, ";
            switch( A_2)
            {
               case 1:
                  str += "Reason = no-reason-given";
                  break;
               case 2:
                  str += "Reason = application-context-name-not-supported";
                  break;
               case 3:
                  str += "Reason = calling-AE-title-not-recognized";
                  break;
               case 4:
               case 5:
               case 6:
                  str += "Reason = reserved";
                  break;
               case 7:
                  str += "Reason = called-AE-title-not-recognized";
                  break;
               case 8:
               case 9:
               case 10:
                  str += "Reason = reserved";
                  break;
               default:
                  str += "Reason = [illegal code]";
                  break;
            }
            break;
         case 2:
            str += "Source = Service-provider (ACSE related function), ";
            switch( A_2)
            {
               case 1:
                  str += "Reason = no-reason-given";
                  break;
               case 2:
                  str += "Reason = protocol-version-not-supported";
                  break;
               default:
                  str += "Reason = [illegal code]";
                  break;
            }
            break;
         case 3:
            str += "Source = Service-provider (Presentation related function), ";
            switch( A_2)
            {
               case 0:
                  str += "Reason = reserved";
                  break;
               case 1:
                  str += "Reason = temporary-congestion";
                  break;
               case 2:
                  str += "Reason = local-limit-exceeded";
                  break;
               case 3:
               case 4:
               case 5:
               case 6:
               case 7:
                  str += "Reason = reserved";
                  break;
               default:
                  str += "Reason = [illegal code]";
                  break;
            }
            break;
         default:
            str += "Source = [illegal code], ";
            break;
      }
      return str;
   }

   /// <summary>
   /// Waits for the next PDU with the receive timeout turned off, then restores it. Type 4 reads a
   /// full message, whose outcome holds the data set and context id with the released flag false.
   /// Type 5 reads the release request, replies with a release response (type 6) and sets the
   /// released flag. Any other type gives exception 78.
   /// </summary>
   protected AssociationOutcome NegotiateAssociation( DicomAssociation A_0)
   {
      AssociationOutcome a;
      byte a1;
      DicomDataSet a2;
      a = new AssociationOutcome();
      a1 = ( byte)0;
      a2 = new DicomDataSet( ValidationTypes.None);
      this.ApplyTimeouts( false, true);
      base.ReadByteValue( Priority2.Lowest, ref a1, ReadOptions.e);
      this.ApplyTimeouts( true, true);
      if( a1 == 4)
      {
         base.IsFinished = false;
         this.SendDataSetLocked( a2, Priority2.Lowest, true);
         a.b = a2;
         a.c = this.presentationContextId;
         a.a = false;
      }
      else if( a1 == 5)
      {
         AssociationRelease a3;
         a3 = new AssociationRelease();
         a3.CloseState = ( byte)5;
         a3.WriteRelease( this, Priority2.Lowest);
         a3.CloseState = ( byte)6;
         a3.WriteRelease( this, Priority2.Low);
         a.a = true;
      }
      else
      {
         throw new DicomException( this, 78, ( int)a1);
      }
      return a;
   }

   static AssociationSession()
   {
      openConnections = new List<SocketConnection>();
   }

    #region Nested type: ExtendedNegotiation

   /// <summary>
   /// Extended negotiation sub-item, type 86. After the type byte come a reserved byte, a 2-byte
   /// item length, a 2-byte UID length, the UID, then opaque data. When writing, Data must already
   /// be set, since its length sizes the output.
   /// </summary>
   internal class ExtendedNegotiation
   {
      internal DicomUid ItemUid;
      internal byte[] Data;

      internal ExtendedNegotiation()
      {
         Data = null;
      }

      internal uint WriteExtendedNegotiation( AssociationSession A_0, Priority2 A_1)
      {
         ushort a;
         ushort a1;
         ushort a2;
         uint ret;
         a = ( ushort)0;
         a1 = ( ushort)0;
         a2 = ( ushort)0;
         if( A_1 != Priority2.Lowest)
         {
            a1 = ( ushort)ItemUid.b();
         }
         if( A_1 == Priority2.Low)
         {
            // The High pass returns the full item size including type, reserved and length bytes,
            // so subtracting 4 gives the value stored in the length field.
            a = ( ushort)( this.WriteExtendedNegotiation( A_0, Priority2.High) - 4);
            A_0.WriteByteValue( A_1, ( byte)86, ReadOptions.d);
         }
         ret = 1U + A_0.WriteZeroedValue( A_1, ( ushort)1, ReadOptions.d) + A_0.ReadUInt16Chunked( A_1, ref a, ReadOptions.d) + A_0.ReadUInt16Chunked( A_1, ref a1, ReadOptions.d) + A_0.ReadPaddedStringValue( A_1, ref ItemUid, ( uint)a1, ReadOptions.d);
         if( A_1 == Priority2.Lowest)
         {
            // The item must hold the 2-byte UID length plus the UID. With an item length of 20 and
            // a UID length of 10, Data gets 8 bytes, and a length below 12 is rejected with 444.
            if( a < a1 + 2)
            {
               throw new DicomException( A_0, 444);
            }
            a2 = ( ushort)( a - a1 - 2);
            Data = DicomUtilities.CreateByteArray( ( long)a2);
         }
         return ret + A_0.ReadByteArrayFixed( A_1, ref Data, ( uint)Data.Length, ReadOptions.d);
      }
   }

    #endregion

    #region Nested type: RoleSelection

   /// <summary>
   /// Role selection sub-item, type 84, holding a SOP class UID and one SCU and one SCP byte. Only
   /// bit 0 of each role byte is kept when decoding.
   /// </summary>
   internal class RoleSelection
   {
      internal DicomUid SopClassUid;
      internal bool IsScu;
      internal bool IsScp;

      internal uint WriteRoleSelection( AssociationSession A_0, Priority2 A_1)
      {
         ushort a1;
         ushort a2;
         byte scu;
         byte scp;
         a2 = ( ushort)0;
         a1 = ( ushort)0;
         if( A_1 != Priority2.Lowest)
         {
            a1 = ( ushort)SopClassUid.b();
         }
         if( A_1 == Priority2.Low)
         {
            a2 = ( ushort)( this.WriteRoleSelection( A_0, Priority2.High) - 4);
            A_0.WriteByteValue( A_1, ( byte)84, ReadOptions.d);
         }
         A_0.WriteZeroedValue( A_1, ( ushort)1, ReadOptions.d);
         A_0.ReadUInt16Chunked( A_1, ref a2, ReadOptions.d);
         A_0.ReadUInt16Chunked( A_1, ref a1, ReadOptions.d);
         A_0.ReadPaddedStringValue( A_1, ref SopClassUid, ( uint)a1, ReadOptions.d);
         scu = ( byte)( this.IsScu ? 1 : 0);
         scp = ( byte)( this.IsScp ? 1 : 0);
         A_0.ReadByteValue( A_1, ref scu, ReadOptions.d);
         A_0.ReadByteValue( A_1, ref scp, ReadOptions.d);
         this.IsScu = ( scu & 1) > 0;
         this.IsScp = ( scp & 1) > 0;
         // Counts type, reserved, 2-byte length and 2-byte UID length (6), the UID, and the two
         // role bytes (2), including the type byte even when the caller already read it.
         return a1 + 8U;
      }
   }

    #endregion

    #region Nested type: PduHeader

   /// <summary>
   /// Six bytes: the type byte in segment e, one reserved byte, then a 4-byte length of the PDU
   /// body that follows.
   /// </summary>
   internal class PduHeader
   {
      internal uint Length;
      internal byte ItemType;

      internal PduHeader( byte A_0)
      {
         ItemType = A_0;
         Length = ( uint)0;
      }

      internal uint WriteHeader( DicomDataCodec A_0, Priority2 A_1)
      {
         A_0.ReadByteValue( A_1, ref ItemType, ReadOptions.e);
         A_0.WriteZeroedValue( A_1, ( ushort)1, ReadOptions.c);
         A_0.ReadUInt32Chunked( A_1, ref Length, ReadOptions.c);
         return ( uint)6;
      }
   }

    #endregion

    #region Nested type: ItemHeader

   /// <summary>
   /// The type byte is written only in Low mode. When reading, the caller has already read it to
   /// pick the item kind. The returned 4 still counts it with the reserved byte and 2-byte length,
   /// so all item sizes include their type byte.
   /// </summary>
   internal class ItemHeader
   {
      internal ushort Length;
      internal byte ItemType;

      internal ushort ReadItemHeader( DicomDataCodec A_0, Priority2 A_1)
      {
         if( A_1 == Priority2.Low)
         {
            A_0.ReadByteValue( A_1, ref ItemType, ReadOptions.d);
         }
         A_0.WriteZeroedValue( A_1, ( ushort)1, ReadOptions.d);
         A_0.ReadUInt16Chunked( A_1, ref Length, ReadOptions.d);
         return ( ushort)4;
      }
   }

    #endregion

    #region Nested type: AbstractUidItem

   /// <summary>
   /// Base for sub-items whose whole value is one UID or name string. The constants list the item
   /// type bytes this file dispatches on.
   /// </summary>
   internal abstract class AbstractUidItem
   {
      internal const byte ApplicationContextItemType = ( byte)16;
      internal const byte PresentationContextRqType = ( byte)32;
      internal const byte PresentationContextAcType = ( byte)33;
      internal const byte AbstractSyntaxItemType = ( byte)48;
      internal const byte TransferSyntaxItemType = ( byte)64;
      internal const byte UserInformationItemType = ( byte)80;
      internal const byte MaxLengthItemType = ( byte)81;
      internal const byte ImplementationUidItemType = ( byte)82;
      internal const byte AsyncOpsItemType = ( byte)84;
      internal const byte ImplementationNameItemType = ( byte)85;
      internal const byte ExtendedNegotiationItemType = ( byte)86;
      internal DicomUid Uid;

      internal abstract byte GetItemType();

      internal AbstractUidItem( string A_0)
      {
         Uid = DicomUid.b( A_0);
      }

      internal AbstractUidItem()
      {
      }

      /// <summary>
      /// In Low mode, the length field comes from a High pass minus the 4 header bytes. When
      /// reading, Length bytes are read into Uid.
      /// </summary>
      internal ushort WriteItem( DicomDataCodec A_0, Priority2 A_1)
      {
         ItemHeader a;
         a = new ItemHeader();
         a.ItemType = this.GetItemType();
         if( A_1 == Priority2.Low)
         {
            a.Length = ( ushort)( this.WriteItem( A_0, Priority2.High) - 4);
         }
         a.ReadItemHeader( A_0, A_1);
         return ( ushort)( A_0.ReadPaddedStringValue( A_1, ref Uid, ( uint)a.Length, ReadOptions.d) + 4U);
      }
   }

    #endregion

    #region Nested type: AbstractValueItem

   /// <summary>
   /// Sub-item carrying one 4-byte value, so its encoded size is always 8.
   /// </summary>
   internal abstract class AbstractValueItem
   {
      internal uint MaxLength;

      internal abstract byte GetItemType();

      protected AbstractValueItem()
      {
      }

      internal ushort WriteValueItem( DicomDataCodec A_0, Priority2 A_1)
      {
         ItemHeader HcItem;
         HcItem = new ItemHeader();
         HcItem.ItemType = this.GetItemType();
         if( A_1 == Priority2.Low)
         {
            HcItem.Length = ( ushort)( this.WriteValueItem( A_0, Priority2.High) - 4);
         }
         HcItem.ReadItemHeader( A_0, A_1);
         return ( ushort)( A_0.ReadUInt32Chunked( A_1, ref MaxLength, ReadOptions.d) + 4U);
      }
   }

    #endregion

    #region Nested type: UnknownItem

   /// <summary>
   /// Reads an item header and skips its Length bytes into a scratch array. It lets an unrecognised
   /// user-information sub-item be passed over.
   /// </summary>
   internal class UnknownItem
   {
      internal ushort WriteUnknownItem( DicomDataCodec A_0, Priority2 A_1)
      {
         ItemHeader a;
         byte[] a1;
         a = new ItemHeader();
         a.ReadItemHeader( A_0, A_1);
         a1 = new byte[( int)a.Length];
         return ( ushort)( A_0.WriteByteArrayValue( A_1, ref a1, ( uint)a.Length, ReadOptions.d, 1U) + 4U);
      }
   }

    #endregion

    #region Nested type: AbstractSyntaxItem

   internal class AbstractSyntaxItem : AbstractUidItem
   {
      internal AbstractSyntaxItem( string A_0) : base( A_0)
      {
      }

      internal AbstractSyntaxItem() : base()
      {
      }

      internal override byte GetItemType()
      {
         return 48;
      }

      /// <summary>
      /// A_0 is normalised by NormalizeSopClass before the comparison. Only the argument is
      /// normalised, not the stored UID.
      /// </summary>
      internal bool MatchesUid( DicomUid A_0)
      {
         return DicomUid.c( this.Uid, DicomUtilities.NormalizeSopClass( A_0));
      }
   }

    #endregion

    #region Nested type: ImplementationNameItem

   internal class ImplementationNameItem : AbstractUidItem
   {
      internal ImplementationNameItem( string A_0) : base( A_0)
      {
      }

      internal ImplementationNameItem() : base()
      {
      }

      internal override byte GetItemType()
      {
         return 85;
      }
   }

    #endregion

    #region Nested type: ImplementationUidItem

   internal class ImplementationUidItem : AbstractUidItem
   {
      /// <summary>
      /// Trailing padding is trimmed before the UID is stored, unlike the base string constructor.
      /// </summary>
      internal ImplementationUidItem( string A_0)
      {
         Uid = DicomUid.b( DicomUtilities.TrimTrailingPadding( A_0));
      }

      internal ImplementationUidItem() : base()
      {
      }

      internal override byte GetItemType()
      {
         return 82;
      }
   }

    #endregion

    #region Nested type: MaxLengthItem

   internal class MaxLengthItem : AbstractValueItem
   {
      internal override byte GetItemType()
      {
         return 81;
      }
   }

    #endregion

    #region Nested type: PresentationContextAcceptItem

   internal class PresentationContextAcceptItem : AbstractUidItem
   {
      internal PresentationContextAcceptItem( string A_0) : base( A_0)
      {
      }

      internal PresentationContextAcceptItem() : base()
      {
      }

      internal override byte GetItemType()
      {
         return 64;
      }
   }

    #endregion

    #region Nested type: ApplicationContextItem

   internal class ApplicationContextItem : AbstractUidItem
   {
      internal ApplicationContextItem( string A_0) : base( A_0)
      {
      }

      internal ApplicationContextItem() : base()
      {
      }

      internal override byte GetItemType()
      {
         return 16;
      }
   }

    #endregion

    #region Nested type: UserInformation

   internal class UserInformation
   {
      /// <summary>
      /// When false, stored extended negotiation items are left out of outgoing user information.
      /// </summary>
      internal bool AcceptAll;
      internal List<ExtendedNegotiation> ExtendedNegotiations;
      internal DicomUserIdentity UserIdentity;
      internal ImplementationNameItem ImplementationName;
      internal ImplementationUidItem ImplementationUid;
      internal MaxLengthItem MaxLengthField;
      internal List<RoleSelection> RoleSelections;

      internal UserInformation()
      {
         this.MaxLengthField = new MaxLengthItem();
         this.ImplementationUid = new ImplementationUidItem();
         this.ImplementationName = new ImplementationNameItem();
         this.RoleSelections = new List<RoleSelection>();
         this.ExtendedNegotiations = new List<ExtendedNegotiation>();
         AcceptAll = true;
      }

      /// <summary>
      /// Shallow copy with new lists. The RoleSelection and ExtendedNegotiation objects in them
      /// stay shared with the original.
      /// </summary>
      internal UserInformation Clone()
      {
         UserInformation ret;
         ret = this.MemberwiseClone() as UserInformation;
         ret.RoleSelections = new List<RoleSelection>( this.RoleSelections);
         ret.ExtendedNegotiations = new List<ExtendedNegotiation>( this.ExtendedNegotiations);
         return ret;
      }

      /// <summary>
      /// When reading, sub-items are consumed until the bytes counted reach the user-information
      /// length. Each is dispatched on its type byte, and unknown types are skipped. When writing,
      /// the order is fixed: max length always, implementation UID when set, role selections unless
      /// the DisableRoleSelection registry word is nonzero, implementation name when set, extended
      /// negotiations when AcceptAll, and user identity when the session has one. The result adds
      /// the 4 header bytes.
      /// </summary>
      internal uint ReadUserInformation( AssociationSession A_0, Priority2 A_1)
      {
         uint ret;
         ItemHeader a2;
         ret = 0U;
         a2 = new ItemHeader();
         a2.ItemType = ( byte)80;
         if( A_1 == Priority2.Low)
         {
            a2.Length = ( ushort)( this.ReadUserInformation( A_0, Priority2.High) - 4U);
         }
         a2.ReadItemHeader( A_0, A_1);
         Logger.LogDirection( A_0, A_1, LogLevel.L_DETAILED, "  User information");
         if( A_1 == Priority2.Lowest)
         {
            // Each sub-item's returned size includes its type byte, so the total matches the item
            // length. A sub-item that runs past the length ends the loop.
            while( ret < a2.Length)
            {
               byte a = 0;
               A_0.ReadByteValue( A_1, ref a, ReadOptions.d);
               switch( ( OptionCode)a)
               {
                  case OptionCode.Code81:
                     ret += this.MaxLengthField.WriteValueItem( A_0, A_1);
                     Logger.LogFormatInt( A_0, A_1, LogLevel.L_DETAILED, "    Max length= {0:D}", ( int)this.MaxLengthField.MaxLength);
                     break;
                  case OptionCode.Code82:
                     ret += this.ImplementationUid.WriteItem( A_0, A_1);
                     Logger.LogDirection( A_0, A_1, LogLevel.L_DETAILED, "    Imp UID= " + DicomUid.c( this.ImplementationUid.Uid));
                     break;
                  case OptionCode.Code84:
                     RoleSelection a1 = new RoleSelection();
                     this.RoleSelections.Add( a1);
                     ret += a1.WriteRoleSelection( A_0, A_1);
                     Logger.LogDirection( A_0, A_1, LogLevel.L_DETAILED, "    SCU/SCP: " + DicomUid.c( a1.SopClassUid) + " SCU=" + ( a1.IsScu ? "1" : "0") + " SCP=" + ( a1.IsScp ? "1" : "0"));
                     break;
                  case OptionCode.Code85:
                     ret += this.ImplementationName.WriteItem( A_0, A_1);
                     Logger.LogDirection( A_0, A_1, LogLevel.L_DETAILED, "    Imp Name= " + DicomUid.c( this.ImplementationName.Uid));
                     break;
                  case OptionCode.Code86:
                     ExtendedNegotiation a9 = new ExtendedNegotiation();
                     this.ExtendedNegotiations.Add( a9);
                     ret += a9.WriteExtendedNegotiation( A_0, A_1);
                     Logger.LogBytes( A_0, A_1, LogLevel.L_DETAILED, "    Extended Negotiation: " + DicomUid.c( a9.ItemUid) + " : ", a9.Data, ( uint)a9.Data.Length);
                     break;
                  // Both type codes are read as user identity. The decoded identity replaces the
                  // session's userIdentity.
                  case OptionCode.Code88:
                  case OptionCode.Code89:
                     DicomUserIdentity a10 = new DicomUserIdentity();
                     ret += a10.GetEncodedLength( A_0, A_1);
                     A_0.userIdentity = a10;
                     Logger.LogDirection( A_0, A_1, LogLevel.L_DETAILED, "    User Identity Present - not logged ");
                     break;
                  default:
                     UnknownItem a8 = new UnknownItem();
                     ret += a8.WriteUnknownItem( A_0, A_1);
                     Logger.LogDirection( A_0, A_1, LogLevel.L_DETAILED, string.Format( "    Unknown item type = {0:X2} - ignored", a));
                     break;
               }
            }
         }
         else
         {
            ret += this.MaxLengthField.WriteValueItem( A_0, A_1);
            Logger.LogFormatInt( A_0, A_1, LogLevel.L_DETAILED, "    Max length= {0:D}", ( int)this.MaxLengthField.MaxLength);
            if( DicomUid.b( this.ImplementationUid.Uid, ""))
            {
               ret += this.ImplementationUid.WriteItem( A_0, A_1);
               Logger.LogDirection( A_0, A_1, LogLevel.L_DETAILED, "    Imp UID= " + DicomUid.c( this.ImplementationUid.Uid));
            }
            if( DicomGlobal.GetRegWord( "DisableRoleSelection", 0) == 0)
            {
               foreach( RoleSelection a5 in this.RoleSelections)
               {
                  Logger.LogDirection( A_0, A_1, LogLevel.L_DETAILED, "    SCU/SCP: " + DicomUid.c( a5.SopClassUid) + " SCU=" + ( a5.IsScu ? "1" : "0") + " SCP=" + ( a5.IsScp ? "1" : "0"));
                  ret += a5.WriteRoleSelection( A_0, A_1);
               }
            }
            if( DicomUid.b( this.ImplementationName.Uid, ""))
            {
               ret += this.ImplementationName.WriteItem( A_0, A_1);
               Logger.LogDirection( A_0, A_1, LogLevel.L_DETAILED, "    Imp Name= " + DicomUid.c( this.ImplementationName.Uid));
            }
            if( AcceptAll)
            {
               foreach( ExtendedNegotiation a7 in this.ExtendedNegotiations)
               {
                  Logger.LogBytes( A_0, A_1, LogLevel.L_DETAILED, "    Extended Negotiation: " + DicomUid.c( a7.ItemUid) + " : ", a7.Data, ( uint)( a7.Data != null ? a7.Data.Length : 0));
                  ret += a7.WriteExtendedNegotiation( A_0, A_1);
               }
            }
            if( A_0.userIdentity != null)
            {
               this.UserIdentity = A_0.userIdentity;
               Logger.LogDirection( A_0, A_1, LogLevel.L_DETAILED, "    User Identity Present - not logged ");
               ret += this.UserIdentity.GetEncodedLength( A_0, A_1);
            }
         }
         return ret + 4U;
      }
   }

    #endregion

    #region Nested type: AssociationAcknowledge

   /// <summary>
   /// Mode 1 gives an association request and mode 2 an accept, as the log text shows. Mode also
   /// becomes the PDU type through protocolState.
   /// </summary>
   internal class AssociationAcknowledge
   {
      internal byte Mode;

      internal AssociationAcknowledge( byte A_0)
      {
         Mode = A_0;
      }

      /// <summary>
      /// Walks the association body after its PDU header. That body is a 2-byte version, 2 reserved
      /// bytes, 16-byte called title (PrimaryValue), 16-byte calling title (BackupValue), a third
      /// 16-byte field and 16 reserved bytes, 68 bytes in all. The application context,
      /// presentation context and user information items follow. The PDU is flushed at the end, and
      /// the result adds the 6-byte PDU header. On any failure it aborts and rethrows.
      /// </summary>
      internal uint ProcessAssociation( AssociationSession A_0, Priority2 A_1)
      {
         uint ret = 0U;
         lock( A_0.GetSyncLock( A_1))
         {
            try
            {
               uint fb;
               A_0.protocolState = Mode;
               fb = 0U;
               fb += A_0.WriteUInt16Value( A_1, ( ushort)256, ReadOptions.d);
               fb += A_0.WriteZeroedValue( A_1, ( ushort)2, ReadOptions.d);
               fb += A_0.WriteAeTitle( A_1, ref A_0.parameters.PrimaryValue, ReadOptions.d);
               fb += A_0.WriteAeTitle( A_1, ref A_0.parameters.BackupValue, ReadOptions.d);
               // The third 16-byte field carries CurrentValue only for an accept in
               // lenient-padding mode. Otherwise it is zero-filled.
               if( Mode == 2 && A_0.IsLenientPadding)
               {
                  fb += A_0.WriteAeTitle( A_1, ref A_0.parameters.CurrentValue, ReadOptions.d);
               }
               else
               {
                  fb += A_0.WriteZeroedValue( A_1, ( ushort)16, ReadOptions.d);
               }
               fb += A_0.WriteZeroedValue( A_1, ( ushort)16, ReadOptions.d);
               Logger.LogDirection( A_0, A_1, LogLevel.L_DETAILED, "Association " + ( Mode == 1 ? "request" : "acceptance"));
               Logger.LogDirection( A_0, A_1, LogLevel.L_DETAILED, "  Initiating AET=" + ViewerState.TrimmedText.ToText( A_0.parameters.BackupValue));
               Logger.LogDirection( A_0, A_1, LogLevel.L_DETAILED, "  Called AET=" + ViewerState.TrimmedText.ToText( A_0.parameters.PrimaryValue));
               if( A_1 == Priority2.Lowest)
               {
                  byte a = 0;
                  // A wrong item type here is only logged. The item is still parsed as the
                  // application context.
                  A_0.ReadByteValue( Priority2.Lowest, ref a, ReadOptions.d);
                  if( a != 16)
                  {
                     Logger.LogDirection( A_0, A_1, LogLevel.L_WARN, "Incorrect Type! - not app cxt: " + a.ToString());
                  }
               }
               fb += A_0.applicationContext.WriteItem( A_0, A_1);
               Logger.LogDirection( A_0, A_1, LogLevel.L_DETAILED, "  Application Context=" + DicomUid.c( A_0.applicationContext.Uid));
               if( A_1 == Priority2.Lowest)
               {
                  byte a1 = 0;
                  A_0.ReadByteValue( Priority2.Lowest, ref a1, ReadOptions.d);
                  // Reads presentation context items until a type other than requested (32) or
                  // accepted (33). Requests are added as offered contexts. An accept must name an
                  // existing context (88 otherwise). It is removed if rejected, and otherwise must
                  // pick one of that context's offered transfer syntaxes (445 otherwise).
                  while( a1 == 32 || a1 == 33)
                  {
                     DicomContext a2 = new DicomContext( a1, CodecState.Basic, A_0.presentationContexts.registry);
                     fb += a2.WriteItem( A_0, A_1);
                     if( a1 == 32)
                     {
                        A_0.presentationContexts.Add( a2);
                     }
                     else
                     {
                        DicomContext a3 = A_0.presentationContexts[a2.ContextNumber];
                        if( a3 == null)
                        {
                           throw new DicomException( A_0, 88);
                        }
                        if( a2.RejectReason != 0)
                        {
                           A_0.presentationContexts.Remove( a2.ContextNumber);
                        }
                        else
                        {
                           bool b = false;
                           foreach( PresentationContextAcceptItem item in a3.OfferedTransferSyntaxes)
                           {
                              b |= DicomUid.c( item.Uid, a2.AcceptedTransferSyntax.Uid);
                           }
                           if( !b)
                           {
                              throw new DicomException( A_0, 445);
                           }
                           a3.AcceptedTransferSyntax = a2.AcceptedTransferSyntax;
                        }
                     }
                     A_0.ReadByteValue( Priority2.Lowest, ref a1, ReadOptions.d);
                  }
                  // The byte that ended the loop should start user information. A mismatch is
                  // logged, and user information is still read.
                  if( a1 != 80)
                  {
                     Logger.LogDirection( A_0, A_1, LogLevel.L_ERROR, "Incorrect Type! - not user info\n");
                  }
               }
               else
               {
                  // Writes contexts in ascending id order from 1 to 255. A context with a nonzero
                  // reject reason is written once, then removed so it's no longer used.
                  for( int a5 = 1; a5 <= 255; a5++)
                  {
                     if( !A_0.presentationContexts.Contains( ( byte)a5))
                     {
                        continue;
                     }
                     DicomContext a6 = A_0.presentationContexts[( byte)a5];
                     fb += a6.WriteItem( A_0, A_1);
                     if( a6.RejectReason != 0)
                     {
                        A_0.presentationContexts.Remove( ( byte)a5);
                     }
                  }
               }
               if( A_1 == Priority2.Low)
               {
                  A_0.presentationContexts.registry.MaxLengthField.MaxLength = A_0.maxPduLength;
               }
               fb += A_0.presentationContexts.registry.ReadUserInformation( A_0, A_1);
               if( A_0.presentationContexts.registry.MaxLengthField.MaxLength > 0U && A_1 == Priority2.Lowest)
               {
                  // Our header size follows the smaller of the peer's and our own maximum. With a
                  // peer maximum of 16384 and ours of 65536, it becomes 16372. A peer maximum of 0
                  // leaves it unchanged.
                  uint fl = Math.Min( A_0.presentationContexts.registry.MaxLengthField.MaxLength, A_0.maxPduLength) - 12U;
                  A_0.ChunkStore.SetHeaderSize( fl);
               }
               A_0.WriteElement( ReadOptions.c, A_1, false);
               ret = fb + 6U;
            }
            catch( Exception e)
            {
               Logger.LogException( null, e, "Error Location 1: ");
               A_0.WriteEmptyTag( ( byte)0, ( byte)0);
               if( e is DicomException)
               {
                  ( e as DicomException).CausedAbort = true;
               }
               throw;
            }
         }
         return ret;
      }
   }

    #endregion

    #region Nested type: AssociationReject

   /// <summary>
   /// Body of four bytes: reserved, result, source, reason. It locks the session object itself
   /// rather than a direction lock.
   /// </summary>
   internal class AssociationReject
   {
      internal byte RejectReason;
      internal byte RejectResult;
      internal byte RejectSource;

      internal uint WriteReject( AssociationSession A_0, Priority2 A_1)
      {
         uint ret;
         lock( A_0)
         {
            A_0.protocolState = 3;
            // A_0.WriteElement in write mode flushes the rejection as a PDU of type 3. The result
            // adds its 6-byte header.
            ret = 0U + A_0.WriteZeroedValue( A_1, ( ushort)1, ReadOptions.d) + A_0.ReadByteValue( A_1, ref RejectResult, ReadOptions.d) + A_0.ReadByteValue( A_1, ref RejectSource, ReadOptions.d) + A_0.ReadByteValue( A_1, ref RejectReason, ReadOptions.d);
            A_0.WriteElement( ReadOptions.c, A_1, false);
            Logger.LogFormatThreeInts( A_0, A_1, LogLevel.L_DETAILED, "Association Rejected - result={0:D}, source={1:D}, reason={2:D}", ( int)this.RejectResult, ( int)this.RejectSource, ( int)RejectReason);
         }
         return ret + 6U;
      }
   }

    #endregion

    #region Nested type: AssociationRelease

   /// <summary>
   /// Body of four reserved bytes. CloseState sets the PDU type, 5 for a request and 6 for a
   /// response as RunSession and NegotiateAssociation use it.
   /// </summary>
   internal class AssociationRelease
   {
      internal byte CloseState;

      internal uint WriteRelease( AssociationSession A_0, Priority2 A_1)
      {
         uint ret;
         lock( A_0.GetSyncLock( A_1))
         {
            A_0.protocolState = CloseState;
            ret = 0U + A_0.WriteZeroedValue( A_1, ( ushort)4, ReadOptions.d);
            A_0.WriteElement( ReadOptions.c, A_1, false);
            Logger.LogDirection( A_0, A_1, LogLevel.L_DETAILED, "Association Closed Normally");
         }
         return ret + 6U;
      }
   }

    #endregion

    #region Nested type: AssociationAbortPdu

   /// <summary>
   /// Body of two reserved bytes followed by the abort source and then the reason. The PDU type is
   /// set to 7.
   /// </summary>
   internal class AssociationAbortPdu
   {
      internal byte AbortReason;
      internal byte AbortSource;

      internal uint WriteAbort( AssociationSession A_0, Priority2 A_1)
      {
         uint ret;
         lock( A_0.GetSyncLock( A_1))
         {
            A_0.protocolState = 7;
            ret = 0U + A_0.WriteZeroedValue( A_1, ( ushort)1, ReadOptions.d) + A_0.WriteZeroedValue( A_1, ( ushort)1, ReadOptions.d) + A_0.ReadByteValue( A_1, ref AbortSource, ReadOptions.d) + A_0.ReadByteValue( A_1, ref AbortReason, ReadOptions.d);
            A_0.WriteElement( ReadOptions.c, A_1, false);
            Logger.LogFormatTwoInts( A_0, A_1, LogLevel.L_DETAILED, "Association Aborted source={0:D}, reason={1:D}", ( int)this.AbortSource, ( int)AbortReason);
         }
         return ret + 6U;
      }
   }

    #endregion

    #region Nested type: ContextState

   /// <summary>
   /// Header of one PDV item: a 4-byte length counting the 2 bytes that follow, a context id byte,
   /// and a flags byte. ContextId starts at 255 until a header is read or set.
   /// </summary>
   internal class ContextState
   {
      internal bool UsesImplicitVr;
      internal bool IsReleased;
      internal uint PayloadRemaining;
      internal byte Flags;
      internal byte ContextId;

      internal ContextState()
      {
         UsesImplicitVr = false;
         this.IsReleased = false;
         this.PayloadRemaining = 0U;
         this.ContextId = ( byte)255;
         this.Flags = ( byte)0;
      }

      /// <summary>
      /// When writing, Flags is built from the fields. IsReleased adds 2 and UsesImplicitVr adds 1,
      /// so both set give 3. When reading, the byte read overwrites that value and the fields are
      /// decoded from it, so 2 means last fragment only. The header is always 6 bytes.
      /// </summary>
      internal uint TransferState( DicomDataCodec A_0, Priority2 A_1)
      {
         A_0.ReadUInt32Chunked( A_1, ref PayloadRemaining, ReadOptions.b);
         A_0.ReadByteValue( A_1, ref ContextId, ReadOptions.b);
         Flags = ( byte)( ( this.IsReleased ? 2 : 0) + ( UsesImplicitVr ? 1 : 0));
         A_0.ReadByteValue( A_1, ref Flags, ReadOptions.b);
         this.IsReleased = ( Flags & 2) > 0;
         UsesImplicitVr = ( Flags & 1) > 0;
         return ( uint)6;
      }
   }

    #endregion
}
