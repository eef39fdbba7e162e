/*
 * Rebuilds wavelet coefficient arrays for each tile and component, indexed as
 * [component][depth][band][x,y]. ProcessBlocks walks every tile and component down to a minimum
 * depth taken from the request's zoom. When m is 1 it runs the integer inverse transform directly.
 * Otherwise it scales integer coefficients into Weights, transforms them and truncates the result
 * back into BlockCounts. ReconstructTiles packs four subbands into one array a depth lower, and
 * MirrorIndex and ReflectIndex give symmetric index extension at array edges.
 */
using System;
using System.IO;

using WelroVo;

partial class WaveletReconstructor {
	readonly DicomDataSet dataSet;
	public CodecDefaults Header;

	Stream stream;
	public WelroVo.DicomCodecs.Jpeg2000CompressionOptions Options;
	public ImageHeader Grid;
	public Jpeg2000CodingStyle Component;
	public Jpeg2000CodingStyle[] Components;
	public Tile Band;
	public Tile[] Components2;

	public NameRecord Comment;
	public FrameHeader Coder;
	public Tile2 Tile;
	public Tile2[] Tiles;
	public ChunkCodec CurrentTransform;

	/// <summary>
	/// Integer coefficients by component, depth and band, then x,y; Weights keeps the same layout
	/// in float.
	/// </summary>
	public int[][][][,] BlockCounts;
	public float[][][][,] Weights;

	byte FirstFlag, SecondFlag;
	bool IsDirty;

	void ReconstructTiles( WelroVo.Internal.PixelRequest request ) {
		var minimumDepth = this.GetMinimumDepth( request.Zoom );

		foreach ( Tile2 tile in this.Tiles ) {
			for ( int component=0; component<this.Grid.a; component++ ) {
				int levels = this.GetBlockSize( tile,component )+1-minimumDepth;
				for ( int level=1; level<levels; level++ ) {
					// Level l reads depth GetBlockSize-l+1 and writes the depth below it: with
					// block size 5, level 1 reads depth 5 and writes depth 4.
					int target = this.GetBlockSize( tile,component )-level+1;
					this.EnsureBlockArray( component,target-1,this.GetBlockSize(tile,component),this.BlockCounts );
					for ( int band=0; band<4; band++ ) {
						int width = tile.j( component,level,0 );
						int height = tile.l( component,level,0 );
						int startX = tile.i( component,level,band );
						int endX = tile.j( component,level,band );
						int startY = tile.k( component,level,band );
						int endY = tile.l( component,level,band );
						// Band bit 1 shifts right by the low band's width and bit 2 shifts down by
						// its height, so band 3 with width 4 and height 3 moves (x,y) to
						// (x+4,y+3).
						int offsetX = (band&1)>0 ? width : 0;
						int offsetY = (band&2)>0 ? height : 0;

						for ( int x=startX; x<endX; x++ ) {
							for ( int y=startY; y<endY; y++ ) {
								this.BlockCounts[component][target-1][0][x+offsetX,y+offsetY] =	this.BlockCounts[component][target][band][x,y];
							} // for
						} // for
					} // for
				} // for
			} // for
		} // foreach
	}

	bool ProcessBlocks( bool prepare, WelroVo.Internal.PixelRequest request ) {
		var changed = false;
		var minimumDepth = this.GetMinimumDepth( request.Zoom );
		foreach ( Tile2 tile in this.Tiles ) {
			for ( int component=0; component<this.Grid.a; component++ ) {
				int levels = this.GetBlockSize( tile,component )+1-minimumDepth;
				// An m of 1 selects the integer path; any other value goes through the float
				// Weights and is truncated back after the last level.
				if ( tile.aeu[component].m==1 ) {
					for ( int level=0; level<levels; level++ ) {
						if ( prepare ) {
							this.EnsureBlockArray( component,levels-level-1,levels-1,this.BlockCounts );
						} // if
						// The non-short-circuit | keeps every level's transform running after an
						// earlier one reports a change.
						changed = changed | this.TryInverseTransform( component,tile,level );
					} // for
				} // if
				else {
					for ( int level=0; level<levels; level++ ) {
						this.CopyIntToFloat( component,level,tile );
						changed = changed | this.TryInverseTransform2( component,tile,level );
					} // for
					this.CopyFloatToInt( component,levels-1,tile );
				} // else
			} // for
		} // foreach
		return changed;
	}

	// --- support methods ---

	internal void CopyIntToFloat( int component, int level, Tile2 tile ) {
		this.LogTiming( "Start of CopyIntToFloat" );
		// Extra exponent per band: 0 for the low band, 1 for each single-direction band, 2 for the
		// diagonal band.
		int[] bandGains = { 0,1,1,2 };
		// Level 0 covers only band 0; later levels cover bands 1 to 3, stored one depth deeper.
		int lastBand = level==0 ? 0 : 3;
		int baseExponent = this.Grid.z( component );
		int depth = this.GetBlockSize( tile,component )-level;
		if ( level!=0 ) depth++;
		this.EnsureBlockArray( component,depth,this.GetBlockSize(tile,component),this.Weights );
		for ( int band=level==0 ? 0 : 1; band<=lastBand; band++ ) {
			// Bands whose flag is cleared are left untouched in Weights.
			if ( !tile.ac[component][depth][band] ) continue;
			int exponent = baseExponent+bandGains[band];
			int quantExponent = this.Tile.aew[component].d(tile,level,component,band);
			// Exponent 9, quantExponent 10 and e 1024 give 0.5 times 1.5, a scale of 0.75.
			float scale = (float)Math.Pow( 2.0,(double)(exponent-quantExponent) )*(1+this.Tile.aew[component].e(tile,level,component,band)/2048.0f);
			int startX = tile.i( component,level,band );
			int endX = tile.j( component,level,band );
			int startY = tile.k( component,level,band );
			int endY = tile.l( component,level,band );
			float[,] target = this.Weights[component][depth][band];
			int[,] source = this.BlockCounts[component][depth][band];
			int x;
			for ( x=startX; x<endX; x++ ) {
				for ( int y=startY; y<endY; y++ ) {
					target[x,y] = source[x,y]*scale;
				} // for j
			} // for k
		} // for i
		this.LogTiming( "End of CopyIntToFloat" );
	}

	internal void CopyFloatToInt( int component, int level, Tile2 tile ) {
		this.LogTiming( "Start of CopyFloatToInt" );
		int depth = this.GetBlockSize( tile,component )-level;
		this.EnsureBlockArray( component,depth,this.GetBlockSize(tile,component),this.BlockCounts );
		for ( int x=tile.n(component,level+1); x<tile.r(component,level+1); x++ ) {
			for ( int y=tile.p(component,level+1); y<tile.t(component,level+1); y++ ) {
				// The cast truncates toward zero, so -2.7 becomes -2.
				this.BlockCounts[component][depth][0][x,y] = (int)this.Weights[component][depth][0][x,y];
			} // for
		} // for
		// Clearing band 0's flag at this depth makes any later CopyIntToFloat call that reaches it
		// skip the band.
		tile.ac[component][depth][0] = false;
		this.LogTiming( "End of CopyIntToFloat" );
	}

	internal int MirrorIndex( int index, int length ) {
		// Reflects about both ends without repeating the edge sample, with period 2(length-1); the
		// added 8(length-1) keeps the modulo operand non-negative down to that far below zero.
		// With length 5, index -1 maps to 1 and index 5 to 3.
		return Math.Min( (8*(length-1)+index)%(2*(length-1)),2*(length-1)-(8*(length-1)+index)%(2*(length-1)) );
	}

	internal int ReflectIndex( int index, int start, int end ) {
		int period = 2*(end-start-1);
		// Eight added periods keep offset non-negative; with start 2 and end 6 the period is 6,
		// index 1 maps to 3 and index 6 to 4.
		int offset = index-start+period*8;
		return start+Math.Min( offset%period,period-offset%period );
	}

	/// <summary>
	/// Set once, when the type is first initialized.
	/// </summary>
	static readonly DateTime StartTime = DateTime.Now;

	internal bool Finished;
	internal int BitsStored;
	public System.Collections.Generic.List<Candidate> Markers;
}
