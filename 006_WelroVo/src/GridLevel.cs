/*
 * Builds a pyramid of grids in which each coarser level holds the minimum of a 2x2 block of the
 * finer one, down to a 1x1 level, and walks cells against a threshold through one ByteStream
 * shared by all levels. ExceedsThreshold starts a cell from its coarser parent's value and raises
 * it one step at a time, passing byte 0 to stream.w per step and byte 1 once the cell settles.
 * TestWithin mirrors this, stepping until stream.ar() returns 1, and ComputeValue settles a cell
 * from its parent plus what stream.x returns. isMarked flags settled cells and hasValue flags
 * cells seeded from their parent.
 */
using System;

internal class GridLevel
{
	public int[,] sourceGrid;
	public bool[,] hasValue;

	private readonly ByteStream stream;

	public bool[,] isMarked;

	private GridLevel coarser;

	public int[,] values;
	public int width;
	public int height;

	private GridLevel(ByteStream stream)
	{
		this.stream = stream;
	}

	internal GridLevel DeepCopy()
	{
		GridLevel obj = MemberwiseClone() as GridLevel;
		obj.values = (values.Clone() as int[,]);
		obj.isMarked = (isMarked.Clone() as bool[,]);
		obj.hasValue = (hasValue.Clone() as bool[,]);
		if (coarser != null)
		{
			coarser = coarser.DeepCopy();
		}
		return obj;
	}

	public static GridLevel BuildFromSource(int width, int height, int[,] source, ByteStream stream)
	{
		GridLevel level = new GridLevel(stream);
		level.width = width;
		level.height = height;
		level.isMarked = new bool[width, height];
		level.sourceGrid = source;
		level.hasValue = new bool[width, height];
		level.values = new int[width, height];
		// A 1x1 level ends the recursion and keeps coarser null.
		if (width <= 1 && height <= 1)
		{
			return level;
		}
		int[,] array = new int[(width + 1) / 2, (height + 1) / 2];
		for (int i = 0; i < (width + 1) / 2; i++)
		{
			for (int j = 0; j < (height + 1) / 2; j++)
			{
				// Odd sizes leave a partial last block: with width 5, i=2 gives 2*2+1=5, so only
				// column 4 is read.
				bool hasNextRow = i * 2 + 1 < width;
				bool hasNextColumn = j * 2 + 1 < height;
				array[i, j] = source[i * 2, j * 2];
				if (hasNextRow)
				{
					array[i, j] = Math.Min(array[i, j], source[i * 2 + 1, j * 2]);
				}
				if (hasNextColumn)
				{
					array[i, j] = Math.Min(array[i, j], source[i * 2, j * 2 + 1]);
				}
				if (hasNextRow && hasNextColumn)
				{
					array[i, j] = Math.Min(array[i, j], source[i * 2 + 1, j * 2 + 1]);
				}
			}
		}
		// Sizes round up, so 5x3 gives 3x2, then 2x1, then 1x1.
		level.coarser = BuildFromSource((width + 1) / 2, (height + 1) / 2, array, stream);
		return level;
	}

	internal bool ExceedsThreshold(int x, int y, int threshold)
	{
		// A settled cell is answered straight from its source value, without touching the stream.
		if (isMarked[x, y])
		{
			return sourceGrid[x, y] > threshold;
		}
		if (values[x, y] > threshold)
		{
			return true;
		}
		if (coarser != null)
		{
			// The coarser cell is a block minimum, so if it already exceeds the threshold this
			// cell is reported as exceeding with no more steps.
			if (coarser.ExceedsThreshold(x / 2, y / 2, threshold))
			{
				return true;
			}
			if (!hasValue[x, y])
			{
				hasValue[x, y] = true;
				values[x, y] = coarser.ComputeValue(x / 2, y / 2);
			}
			if (!coarser.isMarked[x / 2, y / 2])
			{
				coarser.isMarked[x / 2, y / 2] = true;
				stream.w((byte)1);
			}
		}
		// Steps stop at the source value or just past the threshold: value 2, source 5, threshold
		// 3 steps to 3 and 4, sends two zero bytes, then returns true with no closing 1.
		while (values[x, y] < sourceGrid[x, y] && values[x, y] <= threshold)
		{
			values[x, y]++;
			stream.w((byte)0);
		}
		if (values[x, y] > threshold)
		{
			return true;
		}
		// The closing 1 is sent only when the cell reaches its source value within the threshold.
		stream.w((byte)1);
		isMarked[x, y] = true;
		return false;
	}

	public static GridLevel BuildEmpty(int width, int height, ByteStream stream)
	{
		GridLevel level = new GridLevel(stream);
		level.width = width;
		level.height = height;
		level.values = new int[width, height];
		level.isMarked = new bool[width, height];
		level.sourceGrid = null;
		level.hasValue = new bool[width, height];
		if (width > 1 || height > 1)
		{
			level.coarser = BuildEmpty((width + 1) / 2, (height + 1) / 2, stream);
		}
		else
		{
			// The 1x1 root counts as seeded, so its cells start from 0.
			level.hasValue[0, 0] = true;
		}
		return level;
	}

	public int ComputeValue(int x, int y)
	{
		if (isMarked[x, y])
		{
			return values[x, y];
		}
		if (coarser != null)
		{
			values[x, y] = coarser.ComputeValue(x / 2, y / 2);
			hasValue[x, y] = true;
		}
		values[x, y] += stream.x((byte)1);
		isMarked[x, y] = true;
		return values[x, y];
	}

	public bool TestWithin(int x, int y, int threshold)
	{
		if (values[x, y] > threshold)
		{
			return true;
		}
		if (isMarked[x, y])
		{
			return false;
		}
		if (coarser != null && coarser.TestWithin(x / 2, y / 2, threshold))
		{
			return true;
		}
		if (!hasValue[x, y])
		{
			hasValue[x, y] = true;
			values[x, y] = coarser.ComputeValue(x / 2, y / 2);
		}
		// Each value other than 1 from stream.ar() raises the value by one, so the count read
		// before that 1 is the distance above the parent's value.
		while (stream.ar() != 1)
		{
			values[x, y]++;
			if (values[x, y] > threshold)
			{
				return true;
			}
		}
		isMarked[x, y] = true;
		return values[x, y] > threshold;
	}
}
