/// <summary>
/// Holds state for one component of a CostTable, copying four of the table's values (start row,
/// selector and the results of e() and f()) when constructed.
/// </summary>
internal class ComponentDecoder {
	public CostTable Frame;
	public int ComponentIndex;
	internal int Cursor;
	internal bool IsFirstRow;
	internal int StartRow;
	internal int TableSelector;
	internal int EndOffset;
	internal int EndIndex;
	private bool initialized;
	/// <summary>
	/// Starts at int.MaxValue, the largest possible int.
	/// </summary>
	public int Threshold = 2147483647;
	internal double Ratio;
	internal int Position;
	public ComponentDecoder(CostTable frame, int componentIndex) {
		this.Frame = frame;
		this.ComponentIndex = componentIndex;
		this.StartRow = this.Frame.ady;
		this.TableSelector = this.Frame.j;
		this.EndOffset = this.Frame.e();
		this.EndIndex = this.Frame.f();
	}
}
