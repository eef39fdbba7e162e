/*
 * Holds per-item arrays for one layer of a code-block grid, all sized by count, with Bounds scaled
 * up from a rectangle that the grid's component computes. Helper members total the Lengths or the
 * first coefficients.
 */
using System.Drawing;
using System.IO;

internal class TileLayer
{
	public int Level;

	public int Band;

	public int X;

	public int Y;

	public int[][] Coefficients;

	public bool[] Coded;

	public Stream Source;

	public MemoryStream[] Streams;

	public bool[] Present;

	public int[] Lengths;

	public int Offset;

	public int Spacing;

	public int Count;

	public int Pass;

	public CodeBlockGrid Context;

	public Rectangle Bounds;

	public int[] Scratch;

	public double[] Weights;

	public int TotalLength
	{
		get
		{
			int num = 0;
			int[] array = this.Lengths;
			for (int i = 0; i < array.Length; i++)
			{
				int num2 = array[i];
				num += num2;
			}
			return num;
		}
	}

	public override string ToString()
	{
		return this.Level + " " + this.Band + "(" + this.X + "," + this.Y + ")-" + this.Context.OriginY;
	}

	public TileLayer(int count, int level, int band, int x, int y, CodeBlockGrid context)
	{
		this.Coefficients = new int[count][];
		this.Present = new bool[count];
		this.Lengths = DicomUtilities.AllocateInts(count);
		this.Coded = new bool[count];
		this.Level = level;
		this.Band = band;
		this.Context = context;
		this.X = x;
		this.Y = y;
		Rectangle rectangle = context.Component.al(this.Level, context.ComponentIndex, context.OriginY, this.X, this.Y, this.Band);
		// The scale is 1 << (ah entry - BitStream.v(Level)), because the subtraction binds first;
		// a difference of 2 gives 4, so a rectangle from 1 to 3 becomes 4 to 12.
		int num = 1 << context.Component.ah[context.ComponentIndex] - BitStream.v(this.Level);
		this.Bounds = Rectangle.FromLTRB(rectangle.Left * num, rectangle.Top * num, rectangle.Right * num, rectangle.Bottom * num);
	}

	/// <summary>
	/// Sums the Lengths of the first count items, while TotalLength sums all of them.
	/// </summary>
	internal int PrefixSum(int count)
	{
		int num = 0;
		for (int i = 0; i < count; i++)
		{
			num += this.Lengths[i];
		}
		return num;
	}

	/// <summary>
	/// Null coefficient arrays are skipped, and each non-null array adds only its element 0.
	/// </summary>
	internal int SumFirstCoefficients(int count)
	{
		int num = 0;
		for (int i = 0; i < count; i++)
		{
			if (this.Coefficients[i] != null)
			{
				num += this.Coefficients[i][0];
			}
		}
		return num;
	}
}
