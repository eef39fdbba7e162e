using System.Drawing;
using System.Threading.Tasks;

/// <summary>
/// One decode request over the code blocks: the levels and the image area that are wanted.
/// </summary>
internal class RegionContext
{
	public BitPlaneCoder Owner;
	// Levels dropped from the top of each component, from the requested zoom.
	public int MinimumLength;
	public Rectangle Bounds;

	public IVisitor CreateVisitor()
	{
		return new CodeBlockDecoder(Owner);
	}

	/// <summary>
	/// Decodes a code block when its level is within the zoom and it meets the requested area.
	/// </summary>
	public IVisitor VisitSlice(RegionSlice slice, ParallelLoopState state, IVisitor visitor)
	{
		if (slice.Zoom <= BitPlaneCoder.GetBandLength(slice.Owner.Parameters, slice.Owner.Column) - MinimumLength && slice.Bounds.IntersectsWith(Bounds))
		{
			visitor.Visit(slice);
		}
		return visitor;
	}
}

/// <summary>
/// The loop bodies that the parallel tier-1 coding shares.
/// </summary>
internal sealed class ParallelCache
{
	public static readonly ParallelCache Instance = new ParallelCache();

	public ComponentResult ProcessSlice(RegionSlice slice, ParallelLoopState state, ComponentResult result)
	{
		result.Visit(slice);
		return result;
	}

	public void Finish(IVisitor visitor)
	{
	}
}
