using System;
using System.Linq;
using SharpDX;
using WelroVo.Enums;
using Xunit;

namespace WelroVo.Tests.Volume
{
    // A bright cube (1000) in a dark box (10 x slice index): 12 columns x 16 rows x 12 slices of
    // 1 mm from patient (-6, -8, 20), so voxel (i, j, k) lies at (i - 6, j - 8, k + 20) and the
    // cube holds i 4..7, j 8..11, k 4..7. Renders are 20 x 20 pixels of 1 mm, centred on the view
    // point; the test LUT maps a value v to v / 4.
    public class VolumeTests
    {
        static DicomImage Slice(int k, string position, string orientation = "1\\0\\0\\0\\1\\0", string spacing = "1\\1", int columns = 12, int rows = 16)
        {
            DicomImage image = new DicomImage();
            DicomDataSet ds = image.DataSet;
            ds.Add(Keyword.SOPClassUID, "1.2.840.10008.5.1.4.1.1.2");
            ds.Add(Keyword.Rows, rows);
            ds.Add(Keyword.Columns, columns);
            ds.Add(Keyword.SamplesPerPixel, 1);
            ds.Add(Keyword.PhotometricInterpretation, "MONOCHROME2");
            ds.Add(Keyword.BitsAllocated, 16);
            ds.Add(Keyword.BitsStored, 12);
            ds.Add(Keyword.HighBit, 11);
            ds.Add(Keyword.PixelRepresentation, 0);
            ds.Add(Keyword.ImagePositionPatient, position);
            ds.Add(Keyword.ImageOrientationPatient, orientation);
            ds.Add(Keyword.PixelSpacing, spacing);
            ushort[] pixels = new ushort[rows * columns];
            for (int j = 0; j < rows; j++)
                for (int i = 0; i < columns; i++)
                    pixels[j * columns + i] = (ushort)(k >= 4 && k < 8 && j >= 8 && j < 12 && i >= 4 && i < 8 ? 1000 : 10 * k);
            ds.Add(Keyword.PixelData, pixels);
            return image;
        }

        // The slices are added out of order; the volume sorts them along the normal.
        static DicomVolume Cube(string spacing = "1\\1")
        {
            DicomImageCollection images = new DicomImageCollection();
            for (int n = 0; n < 12; n++)
                images.Add(Slice(n * 5 % 12, "-6\\-8\\" + (20 + n * 5 % 12), spacing: spacing));
            return new DicomVolume(images);
        }

        static readonly byte[] Lut = Enumerable.Range(0, 4096).Select(v => (byte)(v / 4)).ToArray();

        static T Looking<T>(T camera, float[] centre, float[] normal, float[] up) where T : VolumeSlicer
        {
            Assert.True(camera.TryLookAtPoint(centre, normal, up));
            camera.ScaleFrustum(new[] { 20, 20 });
            return camera;
        }

        // The pixels that show the cube must be exactly the given rectangle.
        static void AssertCube(byte[] image, int left, int right, int top, int bottom, byte value = 250)
        {
            for (int y = 0; y < 20; y++)
                for (int x = 0; x < 20; x++)
                    Assert.True((image[y * 20 + x] == value) == (x >= left && x <= right && y >= top && y <= bottom), "pixel " + x + "," + y + " = " + image[y * 20 + x]);
        }

        [Fact]
        public void VolumeStacksSortedSlicesWithTheirGeometry()
        {
            DicomVolume volume = Cube("2\\1");

            Assert.Equal(new[] { 12, 16, 12 }, volume.Dimensions);
            Assert.Equal(new[] { 1f, 2f, 1f }, volume.Spacing);
            Assert.Equal(Enumerable.Range(20, 12).Select(z => (float)z), volume.Slices.Select(s => s.ImagePosition[2]));
            // Column-major voxel to patient: x along the rows at the column spacing, y down the
            // columns at the row spacing, z from slice to slice, then the first slice's position.
            Assert.Equal(new[] { 1f, 0, 0, 0, 0, 2, 0, 0, 0, 0, 1, 0, -6, -8, 20, 1 }, volume.OrientationMatrix);
            Assert.Equal(1000, volume.Slices[5].UShortPixels[9 * 12 + 6]);
        }

        static DicomDataSetCollection Sequence(Keyword keyword, string value)
        {
            DicomDataSet item = new DicomDataSet();
            item.Add(keyword, value);
            return new DicomDataSetCollection { item };
        }

        [Fact]
        public void MultiFrameImageStacksItsFramesByPlanePosition()
        {
            DicomImage image = Slice(0, "0\\0\\0", columns: 4, rows: 4);
            DicomDataSet ds = image.DataSet;
            ds.Add(Keyword.NumberOfFrames, "3");
            DicomDataSet shared = new DicomDataSet();
            shared.Add(Keyword.PlaneOrientationSequence, Sequence(Keyword.ImageOrientationPatient, "1\\0\\0\\0\\1\\0"));
            shared.Add(Keyword.PixelMeasuresSequence, Sequence(Keyword.PixelSpacing, "1\\1"));
            ds.Add(Keyword.SharedFunctionalGroupsSequence, new DicomDataSetCollection { shared });
            DicomDataSetCollection frames = new DicomDataSetCollection();
            for (int f = 0; f < 3; f++)
            {
                frames.Add(new DicomDataSet());
                frames[f].Add(Keyword.PlanePositionSequence, Sequence(Keyword.ImagePositionPatient, "0\\0\\" + (10 - 2 * f)));
            }
            ds.Add(Keyword.PerFrameFunctionalGroupsSequence, frames);
            ds.Add(Keyword.PixelData, Enumerable.Range(0, 48).Select(i => (ushort)(i / 16 + 1)).ToArray());

            DicomVolume volume = new DicomVolume(image);

            // Frame 3 lies lowest, so it becomes slice 0; the slices are 2 mm apart.
            Assert.Equal(new[] { 3, 2, 1 }, volume.Slices.Select(s => s.FrameIndex));
            Assert.Equal(new[] { 3, 2, 1 }, volume.Slices.Select(s => (int)s.UShortPixels[0]));
            Assert.Equal(new[] { 0f, 0, 2, 0, 0, 0, 6, 1 }, volume.OrientationMatrix.Skip(8));
        }

        [Theory]
        [InlineData("0\\1\\0\\0\\0\\-1", null, 532)]
        [InlineData(null, "-1\\-8\\26", 533)]
        public void VolumeRejectsSlicesThatDoNotStack(string orientation, string position, int code)
        {
            DicomImageCollection images = new DicomImageCollection();
            for (int k = 0; k < 12; k++)
                images.Add(k == 6 ? Slice(k, position ?? "-6\\-8\\26", orientation ?? "1\\0\\0\\0\\1\\0") : Slice(k, "-6\\-8\\" + (20 + k)));

            Assert.Equal(code, Assert.Throws<DicomException>(() => new DicomVolume(images)).Code);
        }

        [Fact]
        public void DecimatedVolumeKeepsEverySecondPixelOfOddSizedSlices()
        {
            DicomImageCollection images = new DicomImageCollection();
            for (int k = 0; k < 12; k++)
                images.Add(Slice(k, "-6\\-8\\" + (20 + k), columns: 13, rows: 15));

            DicomVolume volume = new DicomVolume(images, 2);

            // Slices 0, 2, ..., 10 of 6 x 7 pixels; slice 4 keeps cube voxel (4, 8) as (2, 4).
            Assert.Equal(new[] { 6, 7, 6 }, volume.Dimensions);
            Assert.Equal(1000, volume.Slices[2].UShortPixels[4 * 6 + 2]);
            Assert.Equal(40, volume.Slices[2].UShortPixels[4 * 6 + 5]);
        }

        [Theory]
        // Axial through slice 6: screen x along +x, screen y along +y.
        [InlineData(0f, 0f, 26f, 0f, 0f, 1f, 0f, 1f, 0f, 8, 11, 10, 13)]
        // Coronal through row 9: screen y along +z.
        [InlineData(0f, 1f, 25.75f, 0f, -1f, 0f, 0f, 0f, 1f, 8, 11, 8, 11)]
        // Oblique at 45 degrees about x through the cube centre: the cut runs diagonally through
        // the cube, so it is 4 * sqrt(2) mm (5 pixels) tall.
        [InlineData(-0.25f, 1.5f, 25.5f, 0f, -1f, 1f, 0f, 1f, 1f, 8, 11, 8, 12)]
        public void MprShowsCubeWhereThePlaneCutsIt(float x, float y, float z, float nx, float ny, float nz, float ux, float uy, float uz, int left, int right, int top, int bottom)
        {
            VolumeResampler mpr = Looking(new VolumeResampler(Cube()), new[] { x, y, z }, new[] { nx, ny, nz }, new[] { ux, uy, uz });
            byte[] image = new byte[400];

            mpr.RenderColorSlice(image, new[] { 20, 20 }, Lut, null, 20, 1, false);

            AssertCube(image, left, right, top, bottom);
            // The image plane (DicomImageMPR.ImagePlane) passes through the view point.
            float[] world = new float[3];
            mpr.ScreenToWorldReverse(10f, 10f, new[] { 20, 20 }, world);
            Assert.True(Math.Abs(world[0] - x) + Math.Abs(world[1] - y) + Math.Abs(world[2] - z) < 1e-4f, string.Join(",", world));
        }

        [Fact]
        public void TrilinearMprBlendsNeighbouringSlices()
        {
            VolumeResampler mpr = Looking(new VolumeResampler(Cube()), new[] { 0f, 0f, 22.5f }, new[] { 0f, 0f, 1f }, new[] { 0f, 1f, 0f });
            mpr.ApplyInterpolation(InterpolationType3D.Trilinear);
            byte[] image = new byte[400];

            mpr.RenderColorSlice(image, new[] { 20, 20 }, Lut, null, 20, 1, false);

            // Halfway between slices 2 (20) and 3 (30).
            Assert.Equal(25 / 4, image[5 * 20 + 5]);
        }

        [Theory]
        // Along each axis the cube projects to its 4 x 4 face; the background holds the largest
        // value on the ray, that of slice 11 (110 / 4).
        [InlineData(0, 9, 12, 10, 13)]
        [InlineData(1, 9, 12, 8, 11)]
        [InlineData(2, 7, 10, 8, 11)]
        public void MipAlongEachAxisShowsCubeProjection(int axis, int left, int right, int top, int bottom)
        {
            float[] normal = new float[3], up = new float[3];
            normal[axis] = 1;
            up[(axis + 1) % 3] = 1;
            float[] centre = { 0f, 0f, 26f };
            int[] size = { 20, 20 };
            byte[] shearWarp = new byte[400], rayTrace = new byte[400], native = new byte[400];

            Looking(new VolumeRaycaster(Cube()), centre, normal, up).RenderMasked(shearWarp, Lut, null, size, 20, 1, false);
            Looking(new VolumeRaycaster(Cube()), centre, normal, up).RenderVolume(rayTrace, size, Lut, null, 1f, 20, 1, false);
            Looking(new VolumeRaycaster(Cube()), centre, normal, up).RenderAtSlice(native, size, Lut, null, 0, 20, 1, false);

            AssertCube(shearWarp, left, right, top, bottom);
            AssertCube(rayTrace, left, right, top, bottom);
            AssertCube(native, left, right, top, bottom);
            Assert.Equal(110 / 4, shearWarp[axis == 1 ? 15 * 20 + 5 : 5 * 20 + 5]);
        }

        [Fact]
        public void ClipCutsTheProjectionUntilReleased()
        {
            float[] centre = { 0f, 0f, 26f }, normal = { 0f, 0f, 1f }, up = { 1f, 0f, 0f };
            int[] size = { 20, 20 };
            // What DicomImage3DVolume.Clip adds: the half-space of voxel columns up to 5.5.
            ConvexVolume clip = new ConvexVolume(1);
            clip.SetPlane(new[] { 5.5f, 0f, 0f }, new[] { 1f, 0f, 0f }, 0);
            VolumeRaycaster shearWarp = Looking(new VolumeRaycaster(Cube()), centre, normal, up), rayTrace = Looking(new VolumeRaycaster(Cube()), centre, normal, up);
            shearWarp.AddSlice(clip);
            rayTrace.AddSlice(clip);
            byte[] image = new byte[400];

            shearWarp.RenderMasked(image, Lut, null, size, 20, 1, false);
            AssertCube(image, 7, 10, 8, 9);
            Assert.Equal(0, image[15 * 20 + 5]);
            rayTrace.RenderVolume(image, size, Lut, null, 1f, 20, 1, false);
            AssertCube(image, 7, 10, 8, 9);

            shearWarp.Release();
            shearWarp.RenderMasked(image, Lut, null, size, 20, 1, false);
            AssertCube(image, 7, 10, 8, 11);
        }

        [Fact]
        public void ResetBoundedClipIsRebuiltWithoutItsOldPlanes()
        {
            // As BoundedVolume.Build fills slots: two planes, then after Reset only one.
            BoundedVolume clip = new BoundedVolume(2) { PlaneCount = 2 };
            clip.SetPlane(new[] { 5.5f, 0f, 0f }, new[] { 1f, 0f, 0f }, 1);
            clip.Reset();
            clip.PlaneCount = 1;
            clip.SetPlane(new[] { 0f, 5.5f, 0f }, new[] { 0f, 1f, 0f }, 0);
            float[] start = { 0f, 0f, 0f }, end = { 10f, 0f, 0f };

            Assert.True(clip.Validate(start, end));
            Assert.Equal(10f, end[0]);
        }

        [Fact]
        public void SlabAveragesTheSlicesInsideIt()
        {
            SlabRenderer slab = Looking(new SlabRenderer(Cube()), new[] { 0f, 0f, 28f }, new[] { 0f, 0f, 1f }, new[] { 1f, 0f, 0f });
            byte[] image = new byte[400];

            // 3.2 mm about slice 8 takes slices 7, 8 and 9.
            slab.RenderSlab(image, new[] { 20, 20 }, Lut, null, 1f, 20, 1, false, 3.2f);

            AssertCube(image, 7, 10, 8, 11, (1000 + 80 + 90) / 3 / 4);
            Assert.Equal((70 + 80 + 90) / 3 / 4, image[5 * 20 + 5]);
        }

        [Theory]
        // Slices 3 mm apart: 6.5 mm about z = 39 holds the centres of slices 36, 39 and 42 (slice
        // index 3, 4 and 5), 2.9 mm only that of 39.
        [InlineData(6.5f, (1000 + 1000 + 30) / 3 / 4, (30 + 40 + 50) / 3 / 4)]
        [InlineData(2.9f, 1000 / 4, 40 / 4)]
        public void SlabTakesTheSlicesWhoseCentresLieInsideIt(float thickness, int cube, int background)
        {
            DicomImageCollection images = new DicomImageCollection();
            for (int k = 0; k < 8; k++)
                images.Add(Slice(k, "-6\\-8\\" + (27 + 3 * k)));
            SlabRenderer slab = Looking(new SlabRenderer(new DicomVolume(images)), new[] { 0f, 0f, 39f }, new[] { 0f, 0f, 1f }, new[] { 1f, 0f, 0f });
            byte[] image = new byte[400];

            slab.RenderSlab(image, new[] { 20, 20 }, Lut, null, 1f, 20, 1, false, thickness);

            // The 24 mm deep volume fits the view at about 1.4 mm a pixel.
            AssertCube(image, 8, 10, 9, 11, (byte)cube);
            Assert.Equal(background, image[7 * 20 + 7]);
        }

        [Fact]
        public void FusedVolumesMapOneSeriesOntoTheOther()
        {
            // A coarser second series of the same patient: 2 mm voxels from (-5, -7, 21).
            DicomImageCollection images = new DicomImageCollection();
            for (int k = 0; k < 6; k++)
                images.Add(Slice(k, "-5\\-7\\" + (21 + 2 * k), spacing: "2\\2", columns: 6, rows: 8));
            DicomVolume coarse = new DicomVolume(images), fine = Cube();
            // Texture co-ordinates of voxel (5, 9, 5) of the fine series: patient (-1, 1, 25).
            Vector3 texture = new Vector3(5.5f / 12, 9.5f / 16, 5.5f / 12);

            Vector3 patient = Vector3.TransformCoordinate(texture, fine.VoxelToWorld);
            Vector3 mapped = Vector3.TransformCoordinate(texture, fine.VoxelToWorld * coarse.WorldToVoxel);

            Assert.True(Vector3.Distance(new Vector3(-1, 1, 25), patient) < 1e-4f, patient.ToString());
            // The 16 mm of rows is the longest side that a zoom of 1 fits to the view.
            Assert.Equal(16f, fine.MaxExtent, 3);
            // Voxel (2, 4, 2) of the coarse series.
            Assert.True(Vector3.Distance(new Vector3(2.5f / 6, 4.5f / 8, 2.5f / 6), mapped) < 1e-5f, mapped.ToString());
        }
    }
}
