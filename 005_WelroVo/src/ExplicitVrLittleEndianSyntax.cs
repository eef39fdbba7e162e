/// <summary>
/// Builds a Part 10 store writer with Justify alignment and a fixed transfer syntax UID string. It
/// reports a zero group length and writes nothing per block. Closing a context passes the byte
/// order and zero to BinaryHelper.b.
/// </summary>
internal class ExplicitVrLittleEndianSyntax : StoreWriterBase {

    internal ExplicitVrLittleEndianSyntax() : base(Alignment2.Justify) {
        this.IsPart10 = true;
        this.TransferSyntax2 = "1.2.840.10008.1.2.1";
    }

    internal override long GetGroupLength() {
        return 0L;
    }

    internal override void WriteBlock(ByteOrder order, uint length) {
    }

    internal override void CloseContext(ByteOrder order) {
        BinaryHelper.b(order, 0u);
    }

    internal override System.IO.Stream OpenStream() {
        throw new System.NotImplementedException("Internal Error - StreamCopy");
    }

    internal override void HandleStage(long position, Alignment2 stage) {
        throw new System.NotImplementedException("Internal Error - Seek");
    }
}
