using System;
using System.Drawing;

/// <summary>
/// Holds a fixed number of ColorRgba entries; the length is set by the constructor and never
/// changes afterwards.
/// </summary>
internal class ColorTable
{
	private int count;

	private ColorRgba[] colors;

	/// <summary>Gets the colors.</summary>
	/// <returns>The <see cref="T:ColorRgba" /> entries.</returns>
	public ColorRgba[] GetValues()
	{
		// Returns the live array, so writes through it change this table.
		return this.colors;
	}

	/// <summary>Sets the given entry.</summary>
	/// <param name="index">The entry index.</param>
	/// <param name="alpha">The alpha value.</param>
	/// <param name="red">The red value.</param>
	/// <param name="green">The green value.</param>
	/// <param name="blue">The blue value.</param>
	public void SetEntry(int index, float alpha, float red, float green, float blue)
	{
		this.colors[index].Alpha = alpha;
		this.colors[index].Red = red;
		this.colors[index].Green = green;
		this.colors[index].Blue = blue;
	}

	/// <summary>Initializes a new instance of the <see cref="T:ColorTable" /> class.</summary>
	/// <param name="size">The number of entries.</param>
	public ColorTable(int size)
	{
		this.colors = new ColorRgba[size];
		this.count = size;
	}

	/// <summary>Initializes a new instance of the <see cref="T:ColorTable" /> class.</summary>
	/// <param name="source">The table to copy.</param>
	public ColorTable(ColorTable source)
	{
		// Copies the entries into a fresh array, so the two tables can then be changed
		// independently.
		this.count = source.count;
		this.colors = new ColorRgba[this.count];
		Array.Copy(source.colors, this.colors, this.count);
	}

	/// <summary>Initializes a new instance of the <see cref="T:ColorTable" /> class.</summary>
	/// <param name="source">The colors to copy.</param>
	public ColorTable(Color[] source)
	{
		this.count = source.Length;
		this.colors = new ColorRgba[this.count];
		for (int i = 0; i < this.count; i++)
		{
			this.colors[i] = new ColorRgba(source[i]);
		}
	}

	/// <summary>Applies a gamma curve to the alpha values.</summary>
	/// <param name="gamma">The gamma exponent.</param>
	public void ApplyGammaToA(float gamma)
	{
		for (int i = 0; i < this.count; i++)
		{
			// Curves the transparency (1 - alpha) and not alpha itself, so alpha 0 and 1 stay
			// fixed for any positive gamma; for example alpha 0.5 with gamma 2 becomes 1 - 0.25 =
			// 0.75.
			this.colors[i].Alpha = (float)(1.0 - Math.Pow((double)(1f - this.colors[i].Alpha), (double)gamma));
		}
	}

	/// <summary>Sets every red value.</summary>
	/// <param name="value">The value.</param>
	public void FillB(float value)
	{
		for (int i = 0; i < this.count; i++)
		{
			this.colors[i].Red = value;
		}
	}

	/// <summary>Sets every green value.</summary>
	/// <param name="value">The value.</param>
	public void FillC(float value)
	{
		for (int i = 0; i < this.count; i++)
		{
			this.colors[i].Green = value;
		}
	}

	/// <summary>Sets every blue value.</summary>
	/// <param name="value">The value.</param>
	public void FillD(float value)
	{
		for (int i = 0; i < this.count; i++)
		{
			this.colors[i].Blue = value;
		}
	}

	/// <summary>Copies the red values from the given table.</summary>
	/// <param name="source">The source table.</param>
	public void CopyAFrom(ColorTable source)
	{
		// Loops over this table's count, so the source must have at least as many entries or an
		// IndexOutOfRangeException is thrown.
		for (int i = 0; i < this.count; i++)
		{
			this.colors[i].Red = source.colors[i].Red;
		}
	}

	/// <summary>Copies the green values from the given table.</summary>
	/// <param name="source">The source table.</param>
	public void CopyBFrom(ColorTable source)
	{
		for (int i = 0; i < this.count; i++)
		{
			this.colors[i].Green = source.colors[i].Green;
		}
	}

	/// <summary>Copies the blue values from the given table.</summary>
	/// <param name="source">The source table.</param>
	public void CopyCFrom(ColorTable source)
	{
		for (int i = 0; i < this.count; i++)
		{
			this.colors[i].Blue = source.colors[i].Blue;
		}
	}
}
