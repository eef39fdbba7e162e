/*
 * Declares three public interfaces. The colour converter maps RGB integer arrays to CIE L*a*b*
 * floats and back. The frame source reports a frame count, reads a frame into a caller-supplied
 * Array and clones itself. The projection holds a SharpDX Matrix with operations to translate,
 * rotate, scale and set the view plane.
 */
using System;
using System.Drawing;
using System.Windows.Media.Media3D;
using SharpDX;

namespace WelroVo
{
    public interface IColourConverter
    {
        float[] RGBToCIELab(int[] RGB);
        int[] CIELabToRGB(float[] CIELab);
    }

    public interface IFrameSource
    {
        int calculatedNumberOfFrames();
        void ReadFrame(int frame0, Array result);
        IFrameSource Clone();
    }

    public interface IProjection
    {
        Matrix Matrix3D { get; set; }
        void TranslatePixels(SizeF Offset, Size Size);
        void Rotate(float Angle, Vector3D Axis, DicomViewer Viewer = null);
        void Scale(float Scale);
        void TranslateMm(Vector3D Offset);
        void TranslateNormal(float Offset);
        void SetViewPlane(Point3D Centre, Vector3D Normal, Vector3D Up, float Zoom);
        void SetViewPlane(Enums.Plane Plane, bool Recentre, float Zoom);
    }

}
