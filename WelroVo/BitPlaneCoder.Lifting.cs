/*
 * Reconstructs one resolution level of a component with the inverse irreversible 9/7 lifting
 * wavelet transform. TryReconstructLevel first runs LiftSubband on subbands 0 with 1, then on 2
 * with 3, to undo the horizontal transform into two column buffers. It then interleaves and lifts
 * those buffers vertically into subband 0 of the next finer level. Both passes scale low samples
 * by K and high samples by 1/K, then undo the delta, gamma, beta and alpha steps in that order,
 * reflecting edges through MirrorIndex. Block flags on resolution record which level holds data:
 * the source level's four flags are cleared and flag 0 of the target is set.
 */
using System;
using System.Drawing;

internal partial class BitPlaneCoder {
 /// <summary>
 /// Returns false without touching flags when level is 0 or no subband of the source level is
 /// flagged; otherwise it fills coefficients[levelIndex - 1][0] and returns true.
 /// </summary>
 public bool TryReconstructLevel(int component, Resolution resolution, int level) {
  this.LogTiming("Start of I-IDWT");
  // Levels count from the finest, so with band length 5, level 2 gives index 4, whose result goes
  // to index 3.
  int levelIndex = GetBandLength(resolution, component) - level + 1;
  if (level == 0) {
   return false;
  }
  // Target arrays from levelIndex - 1 up to the band length are allocated before the flag test, so
  // they exist even when the method then returns false.
  this.AllocateSubbands<float>(component, levelIndex - 1, GetBandLength(resolution, component), this.Coefficients2);
  if (!resolution.BlockFlags[component][levelIndex][0] && !resolution.BlockFlags[component][levelIndex][1] && !resolution.BlockFlags[component][levelIndex][2] && !resolution.BlockFlags[component][levelIndex][3]) {
   return false;
  }
  for (int subband = 0; subband < 4; subband++) {
   resolution.BlockFlags[component][levelIndex][subband] = false;
  }
  resolution.BlockFlags[component][levelIndex - 1][0] = true;
  float[][][,] coefficients = this.Coefficients2[component];
  // The region is in absolute coordinates of the finer level; its parity decides which rows and
  // columns are even (low) and odd (high) samples.
  Rectangle region = resolution.GetPrecinctBounds(component, level + 1);
  float[][,] columns = new float[2][,];
  // Half 0 fills the low-row buffer and half 1 the high-row buffer; both must exist before the
  // vertical pass reads them.
  for (int half = 0; half < 2; half++) {
   this.LiftSubband(component, resolution, level, -1.5861343f, -0.052980117f, 0.8829111f, 0.44350687f, 1.2301741f, 0.8128931f, levelIndex, coefficients, region, columns, half);
  }
  this.LogTiming("Middle of I-IDWT");
  int lowTop = resolution.GetBlockTop(component, level, 0);
  int lowBottom = resolution.GetBlockBottom(component, level, 0);
  int highTop = resolution.GetBlockTop(component, level, 2);
  float[,] output = coefficients[levelIndex - 1][0];
  float[,] low = columns[0];
  float[,] high = columns[1];
  int left = region.Left;
  int right = region.Right;
  // Even rows take low samples and odd rows high ones; for example, Top 3 and Bottom 10 give low
  // rows 4, 6, 8 (lowStart 2, lowEnd 5) and high rows 3, 5, 7, 9 (highStart 1, highEnd 5).
  int highStart = region.Top / 2;
  int highEnd = region.Bottom / 2;
  int lowStart = (region.Top + 1) / 2;
  int lowEnd = (region.Bottom + 1) / 2;
  if (region.Height != 1) {
   for (int row = lowStart; row < lowEnd; row++) {
    int sourceRow = this.MirrorIndex(row * 2, region.Top, region.Bottom) / 2;
    int source = 0;
    for (int x = left; x < right; x++) {
     // Buffer rows are local to the band, so the band's top row is subtracted.
     output[x, 2 * row] = 1.2301741f * low[source, sourceRow - lowTop];
     source++;
    }
   }
   for (int row = highStart; row < highEnd; row++) {
    int source = 0;
    for (int x = left; x < right; x++) {
     output[x, 2 * row + 1] = 0.8128931f * high[source, row - highTop];
     source++;
    }
   }
   // Each step reads neighbours written by the step before, so these four loops must run in this
   // order; MirrorIndex reflects rows beyond Top or Bottom back into the region.
   for (int row = lowStart; row < lowEnd; row++) {
    int above = this.MirrorIndex(row * 2 - 1, region.Top, region.Bottom);
    int below = this.MirrorIndex(row * 2 + 1, region.Top, region.Bottom);
    for (int x = left; x < right; x++) {
     output[x, 2 * row] = output[x, 2 * row] - 0.44350687f * (output[x, above] + output[x, below]);
    }
   }
   for (int row = highStart; row < highEnd; row++) {
    int above = this.MirrorIndex(row * 2, region.Top, region.Bottom);
    int below = this.MirrorIndex(row * 2 + 2, region.Top, region.Bottom);
    for (int x = left; x < right; x++) {
     output[x, 2 * row + 1] = output[x, 2 * row + 1] - 0.8829111f * (output[x, above] + output[x, below]);
    }
   }
   for (int row = lowStart; row < lowEnd; row++) {
    int above = this.MirrorIndex(row * 2 - 1, region.Top, region.Bottom);
    int below = this.MirrorIndex(row * 2 + 1, region.Top, region.Bottom);
    for (int x = left; x < right; x++) {
     output[x, 2 * row] = output[x, 2 * row] - -0.052980117f * (output[x, above] + output[x, below]);
    }
   }
   for (int row = highStart; row < highEnd; row++) {
    int above = this.MirrorIndex(row * 2, region.Top, region.Bottom);
    int below = this.MirrorIndex(row * 2 + 2, region.Top, region.Bottom);
    for (int x = left; x < right; x++) {
     output[x, 2 * row + 1] = output[x, 2 * row + 1] - -1.5861343f * (output[x, above] + output[x, below]);
    }
   }
  } else {
   // A single row has no neighbours to lift: an odd row takes the high sample halved, and an even
   // row takes the low sample unchanged.
   int source = 0;
   for (int x = left; x < right; x++) {
    output[x, region.Top] = region.Top % 2 == 1 ? high[source, 0] / 2f : low[source, 0];
    source++;
   }
  }
  this.LogTiming("End of I-IDWT");
  return true;
 }
 /// <summary>
 /// Undoes the horizontal transform for one subband pair, writing columns[half] as a Width by
 /// band-height array whose x index is local to the region and whose y index is local to the band.
 /// </summary>
 private void LiftSubband(int component, Resolution resolution, int level, float alpha, float beta, float gamma, float delta, float lowGain, float highGain, int levelIndex, float[][][,] coefficients, Rectangle region, float[][,] columns, int half) {
  int lowLeft = resolution.GetBlockLeft(component, level, half * 2);
  int lowRight = resolution.GetBlockRight(component, level, half * 2);
  int highLeft = resolution.GetBlockLeft(component, level, half * 2 + 1);
  resolution.GetBlockRight(component, level, half * 2 + 1);
  int top = resolution.GetBlockTop(component, level, half * 2);
  int bottom = resolution.GetBlockBottom(component, level, half * 2);
  int highStart = region.Left / 2;
  int highEnd = region.Right / 2;
  int lowStart = (region.Left + 1) / 2;
  int lowEnd = (region.Right + 1) / 2;
  columns[half] = new float[region.Width, bottom - top];
  float[,] output = columns[half];
  float[,] low = coefficients[levelIndex][half * 2];
  float[,] high = coefficients[levelIndex][half * 2 + 1];
  // Origin is the first absolute column covered by either subband, so 2 * column - origin turns an
  // absolute column into a buffer index; for example, lowLeft 2 and highLeft 1 give origin 3.
  int origin = Math.Min(lowLeft * 2, highLeft * 2 + 1);
  // A one-column region is copied without lifting, matching the single-row case of
  // TryReconstructLevel.
  if (region.Width == 1) {
   int target = 0;
   for (int y = top; y < bottom; y++) {
    output[0, target] = region.Left % 2 == 1 ? high[highLeft, y] / 2f : low[lowLeft, y];
    target++;
   }
   return;
  }
  for (int column = lowStart; column < lowEnd; column++) {
   int target = 0;
   int sourceColumn = this.MirrorIndex(column * 2, region.Left, region.Right) / 2;
   for (int y = top; y < bottom; y++) {
    // Low samples land on even columns scaled by lowGain, and high samples on odd columns scaled
    // by highGain.
    output[2 * column - origin, target] = lowGain * low[sourceColumn, y];
    target++;
   }
  }
  for (int column = highStart; column < highEnd; column++) {
   int target = 0;
   for (int y = top; y < bottom; y++) {
    output[column * 2 + 1 - origin, target] = highGain * high[column, y];
    target++;
   }
  }
  // The lifting steps run delta, gamma, beta, alpha, the reverse of the forward transform. Each
  // reads results of the previous step, and neighbours outside the region are mirrored back in.
  for (int column = lowStart; column < lowEnd; column++) {
   int target = 0;
   int before = this.MirrorIndex(column * 2 - 1, region.Left, region.Right) - origin;
   int after = this.MirrorIndex(column * 2 + 1, region.Left, region.Right) - origin;
   for (int y = top; y < bottom; y++) {
    output[2 * column - origin, target] = output[2 * column - origin, target] - delta * (output[before, target] + output[after, target]);
    target++;
   }
  }
  for (int column = highStart; column < highEnd; column++) {
   int target = 0;
   int before = this.MirrorIndex(column * 2, region.Left, region.Right) - origin;
   int after = this.MirrorIndex(column * 2 + 2, region.Left, region.Right) - origin;
   for (int y = top; y < bottom; y++) {
    output[2 * column + 1 - origin, target] = output[2 * column + 1 - origin, target] - gamma * (output[before, target] + output[after, target]);
    target++;
   }
  }
  for (int column = lowStart; column < lowEnd; column++) {
   int target = 0;
   int before = this.MirrorIndex(column * 2 - 1, region.Left, region.Right) - origin;
   int after = this.MirrorIndex(column * 2 + 1, region.Left, region.Right) - origin;
   for (int y = top; y < bottom; y++) {
    output[2 * column - origin, target] = output[2 * column - origin, target] - beta * (output[before, target] + output[after, target]);
    target++;
   }
  }
  for (int column = highStart; column < highEnd; column++) {
   int target = 0;
   int before = this.MirrorIndex(column * 2, region.Left, region.Right) - origin;
   int after = this.MirrorIndex(column * 2 + 2, region.Left, region.Right) - origin;
   for (int y = top; y < bottom; y++) {
    output[2 * column + 1 - origin, target] = output[2 * column + 1 - origin, target] - alpha * (output[before, target] + output[after, target]);
    target++;
   }
  }
 }
 /// <summary>
 /// Decrements value but holds zero at zero: 5 gives 4 and 0 gives 0, while negative values are
 /// still decremented.
 /// </summary>
 public static int ClampedDecrement(int value) {
  if (value == 0) {
   return 0;
  }
  return value - 1;
 }
}
