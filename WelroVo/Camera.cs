/*
 * An orthographic camera that keeps its matrices as flat 16-element, column-major float arrays.
 * The view is stored both as ViewMatrix and as a scalar-first quaternion (Rotation) plus a uniform
 * ZoomFactor. Rotate and Zoom only edit Rotation, ZoomFactor and the translation and then raise
 * NeedsRebuild; UpdateMatrices rebuilds the 3x3 when that flag is set and combines view, viewport
 * and projection into ViewProjection and its inverse. The pixel-facing methods first call
 * ScaleFrustum(wh) and UpdateMatrices, then map pixels through NDC with the half width and half
 * height as centre and scale. CameraBase is a separate abstract contract with an overridable depth
 * check.
 */
using System.ComponentModel.Design;

class Camera
{
    /// <summary>
    /// Returns the field itself, so a caller writing into the array changes the camera; the values
    /// are only current after UpdateMatrices.
    /// </summary>
    public float[] GetViewProjection()
    {
        return ViewProjection;
    }
    public void GetDepthRange(float[] p)
    {
        // These are zmin and zmax as last stored; SetDepthRange stores them already multiplied by
        // ZoomFactor.
        p[0] = Frustum[4];
        p[1] = Frustum[5];
    }
    public void GetAxisZ(float[] axis)
    {
        // The three axis getters read columns 2, 0 and 1 of InverseViewProjection: where a unit
        // NDC step lands, projection scale included. They are not normalized and go stale until
        // UpdateMatrices runs again.
        axis[0] = InverseViewProjection[8];
        axis[1] = InverseViewProjection[9];
        axis[2] = InverseViewProjection[10];
    }
    public void GetAxisX(float[] axis)
    {
        axis[0] = InverseViewProjection[0];
        axis[1] = InverseViewProjection[1];
        axis[2] = InverseViewProjection[2];
    }
    public void GetAxisY(float[] axis)
    {
        axis[0] = InverseViewProjection[4];
        axis[1] = InverseViewProjection[5];
        axis[2] = InverseViewProjection[6];
    }
    protected void SetZoom(float s)
    {
        // Unlike Zoom, this leaves the translation and NeedsRebuild as they are.
        ZoomFactor = s;
    }
    protected void SetNeedsRebuild(bool p)
    {
        NeedsRebuild = p;
    }
    protected bool IsDirty()
    {
        return NeedsRebuild;
    }
    protected void SetDepthScale(float scale)
    {
        // Only SetViewportMatrix reads DepthScale, so a new value takes effect at its next call.
        DepthScale = scale;
    }

    /// <summary>
    /// Projection stays all zeros until SetOrthographic succeeds, since the constructor does not
    /// set it.
    /// </summary>
    protected float[] Projection = new float[16];
    /// <summary>
    /// The translation sits in elements 12 to 14; when rebuilt from Rotation, the upper 3x3 is the
    /// rotation times ZoomFactor.
    /// </summary>
    internal float[] ViewMatrix = new float[16];
    protected float[] ViewportMatrix = new float[16];
    protected float[] ViewProjection = new float[16];
    protected float[] InverseViewProjection = new float[16];
    /// <summary>
    /// Order is xmin, xmax, ymin, ymax, zmin, zmax.
    /// </summary>
    protected float[] Frustum = new float[6];
    protected float DepthScale = 1;
    protected float[] ReverseViewportMatrix = new float[16];
    protected float[] InverseViewMatrix = new float[16];
    protected bool NeedsRebuild = true;
    protected float[] ScreenOffset = new float[3];
    protected float ZoomFactor = 1;
    /// <summary>
    /// Quaternion with the scalar in slot 0, matching the identity (1,0,0,0) set below.
    /// </summary>
    protected float[] Rotation = new float[4];

    public Camera()
    {
        GeometryMath.SetIdentity4(ViewMatrix);
        GeometryMath.SetIdentity4(ViewportMatrix);
        ScreenOffset[0] = 0;
        ScreenOffset[1] = 0;
        ScreenOffset[2] = 0;
        ZoomFactor = 1;
        Rotation[0] = 1;
        Rotation[1] = 0;
        Rotation[2] = 0;
        Rotation[3] = 0;
        // Overrides the true initializer, so the first UpdateMatrices keeps the identity
        // ViewMatrix instead of rebuilding it.
        NeedsRebuild = false;
        DepthScale = 1;
    }
    public void ScaleFrustum(int[] p)
    {
        // New xmin becomes ymin*w/h. Example: y -1..1, x -2..2, wh 800x600 gives aspres
        // (-1*800)/(-2*600)=0.667, so x becomes -1.333..1.333, matching the pixel aspect.
        float aspres = Frustum[2] * p[0] / (Frustum[0] * p[1]);
        Frustum[0] *= aspres;
        Frustum[1] *= aspres;
        SetOrthographic(Frustum[0], Frustum[1], Frustum[2], Frustum[3], Frustum[4], Frustum[5]);
    }
    protected void SetDepthRange(float near, float far)
    {
        // Near and far are scaled by the current zoom before the projection is rebuilt from the
        // stored x and y bounds.
        this.Frustum[4] = near * ZoomFactor;
        this.Frustum[5] = far * ZoomFactor;
        SetOrthographic(Frustum[0], Frustum[1], Frustum[2], Frustum[3], Frustum[4], Frustum[5]);
    }
    public bool SetOrthographic(float subviewXmin, float subviewXmax, float subviewYmin, float subviewYmax, float subviewZmin, float subviewZmax)
    {
        // Returns before any write, so bad bounds leave Frustum and Projection unchanged.
        if (subviewXmin >= subviewXmax || subviewYmin >= subviewYmax || subviewZmin >= subviewZmax)
        {
            return false;
        }

        Frustum[0] = subviewXmin;
        Frustum[1] = subviewXmax;
        Frustum[2] = subviewYmin;
        Frustum[3] = subviewYmax;
        Frustum[4] = subviewZmin;
        Frustum[5] = subviewZmax;
        // Maps each range onto -1..1. Example: x -1..3 gives scale 2/4=0.5 and offset
        // -(3+(-1))/4=-0.5, so -1 maps to -1 and 3 maps to 1.
        Projection[0] = 2 / (subviewXmax - subviewXmin);
        Projection[1] = 0;
        Projection[2] = 0;
        Projection[3] = 0;
        Projection[4] = 0;
        Projection[5] = 2 / (subviewYmax - subviewYmin);
        Projection[6] = 0;
        Projection[7] = 0;
        Projection[8] = 0;
        Projection[9] = 0;
        Projection[10] = 2 / (subviewZmax - subviewZmin);
        Projection[11] = 0;
        Projection[12] = -(subviewXmax + subviewXmin) / (subviewXmax - subviewXmin);
        Projection[13] = -(subviewYmax + subviewYmin) / (subviewYmax - subviewYmin);
        Projection[14] = -(subviewZmax + subviewZmin) / (subviewZmax - subviewZmin);
        Projection[15] = 1;
        return true;
    }
    // Sets view
    public bool TryLookAtPlane(float[] newOrigin, float[] ppxg, float[] start, float[] directionCosine)
    {
        float[] intvar = new float[3];
        float[] sp = new float[3];
        float[] newdir = new float[3];

        // newdir is the normal of the plane through newOrigin, ppxg and start; the eye is placed
        // at start looking along it, with directionCosine as the up hint.
        GeometryMath.Subtract3(intvar, ppxg, newOrigin);
        GeometryMath.Subtract3(sp, start, newOrigin);
        GeometryMath.Cross3(intvar, sp, newdir);
        GeometryMath.Normalize3(newdir);
        return TrySetLookAt(start, newdir, directionCosine);
    }
    // Sets view
    public bool TryLookAtPoint(float[] or, float[] directionCosines, float[] ppxg)
    {
        float[] a = new float[4];
        float[] b = new float[4];
        float[] c = {or[0], or[1], or[2], 1};
        // The point is taken with w=1 through InverseViewMatrix and then ViewportMatrix, and the
        // result becomes the eye position.
        GeometryMath.TransformVector4(InverseViewMatrix, c, b);
        GeometryMath.TransformVector4(ViewportMatrix, b, a);
        return TrySetLookAt(a, directionCosines, ppxg);
    }
    internal void UpdateLookAt(float[] outvar, float[] invar, int[] wh)
    {
        ScaleFrustum(wh);
        UpdateMatrices();
        ProjectToScreen(outvar, invar, wh);
    }

    internal void ProjectToScreen(float[] pixel, float[] world, int[] wh)
    {
        float[] t6 = {world[0], world[1], world[2], 1};
        float[] t7 = new float[4];
        float[] offset = {wh[0] / 2f, wh[1] / 2f};
        // No division by w is done afterwards; the orthographic projection is applied as an affine
        // map.
        GeometryMath.TransformVector4(InverseViewMatrix, t6, t7);
        GeometryMath.TransformVector4(ViewProjection, t7, t6);
        // NDC -1..1 maps to 0..width. Example: width 800, x 0 gives 400 and x 1 gives 800; z stays
        // in NDC.
        pixel[0] = t6[0] * offset[0] + offset[0];
        pixel[1] = t6[1] * offset[1] + offset[1];
        pixel[2] = t6[2];
    }

    public void GetEyeAndForward(float[] eye, float[] forward)
    {
        // Brings ViewMatrix up to date with Rotation and ZoomFactor before reading it.
        UpdateMatrices();

        // w is 0, so only the 3x3 part of the inverse acts on the negated translation, which gives
        // the eye in world space.
        float[] worldOrigin = { -ViewMatrix[12], -ViewMatrix[13], -ViewMatrix[14], 0 };
        float[] viewOrigin3D = new float[4];
        float[] invViewMatrix = new float[16];
        GeometryMath.Invert4(ViewMatrix, invViewMatrix);
        GeometryMath.TransformVector4(invViewMatrix, worldOrigin, viewOrigin3D);

        eye[0] = viewOrigin3D[0];
        eye[1] = viewOrigin3D[1];
        eye[2] = viewOrigin3D[2];

        // Elements 2, 6 and 10 form the third row of the rotation, the same slots TrySetLookAt
        // fills with dir; normalizing removes the ZoomFactor scale.
        forward[0] = ViewMatrix[2];
        forward[1] = ViewMatrix[6];
        forward[2] = ViewMatrix[10];
        GeometryMath.Normalize3(forward);
    }

    // Sets view
    public bool TrySetLookAt(float[] origin, float[] dir, float[] ppxg)
    {
        float[] side = new float[3];
        float[] up = new float[3];
        // The reset happens before the degeneracy check, so a false return leaves ViewMatrix as
        // the identity.
        GeometryMath.SetIdentity4(ViewMatrix);
        // Normalizes the caller's dir array in place.
        GeometryMath.Normalize3(dir);
        GeometryMath.Cross3(ppxg, dir, side);
        // Side is zero when ppxg is parallel to dir or zero, so there is no usable up hint.
        if (side[0] == 0 && side[1] == 0 && side[2] == 0)
        {
            return false;
        }

        GeometryMath.Normalize3(side);
        // The up vector is recomputed from dir and side, so ppxg need not be exactly perpendicular
        // to dir.
        GeometryMath.Cross3(dir, side, up);
        ViewMatrix[0] = side[0];
        ViewMatrix[4] = side[1];
        ViewMatrix[8] = side[2];
        ViewMatrix[1] = up[0];
        ViewMatrix[5] = up[1];
        ViewMatrix[9] = up[2];
        ViewMatrix[2] = dir[0];
        ViewMatrix[6] = dir[1];
        ViewMatrix[10] = dir[2];
        float[] negOrigin = new float[4];
        float[] vo = new float[4];
        negOrigin[0] = -origin[0];
        negOrigin[1] = -origin[1];
        negOrigin[2] = -origin[2];
        negOrigin[3] = 0;
        // ViewMatrix has zero translation at this point, and w is 0 anyway, so this rotates the
        // negated origin into view space.
        GeometryMath.TransformVector4(ViewMatrix, negOrigin, vo);
        ViewMatrix[12] = vo[0];
        ViewMatrix[13] = vo[1];
        ViewMatrix[14] = vo[2];
        // Rotation is synced to the new unscaled matrix and ZoomFactor reset to 1, so a later
        // rebuild reproduces the same view.
        GeometryMath.QuaternionFromMatrix(Rotation, ViewMatrix);
        ZoomFactor = 1;
        return true;
    }

    public void DecomposeRotation(float[] model)
    {
        // The scale is read from the model's first elements, and the upper 3x3 is divided by it so
        // the quaternion comes from a unit rotation.
        ZoomFactor = GeometryMath.Magnitude3(model);
        ViewMatrix[0] = model[0] / ZoomFactor;
        ViewMatrix[1] = model[1] / ZoomFactor;
        ViewMatrix[2] = model[2] / ZoomFactor;
        ViewMatrix[4] = model[4] / ZoomFactor;
        ViewMatrix[5] = model[5] / ZoomFactor;
        ViewMatrix[6] = model[6] / ZoomFactor;
        ViewMatrix[8] = model[8] / ZoomFactor;
        ViewMatrix[9] = model[9] / ZoomFactor;
        ViewMatrix[10] = model[10] / ZoomFactor;
        GeometryMath.QuaternionFromMatrix(Rotation, ViewMatrix);
        // The whole model, scale included, then replaces ViewMatrix, so it agrees with Rotation
        // times ZoomFactor.
        for (int i = 0; i < 16; i++)
        {
            ViewMatrix[i] = model[i];
        }
    }

    internal void SetViewportMatrix(float[] vv, float[] ppxg)
    {
        GeometryMath.SetIdentity4(ViewportMatrix);
        // ppxg scales x, y and z, with z also multiplied by DepthScale.
        ViewportMatrix[0] = ppxg[0];
        ViewportMatrix[5] = ppxg[1];
        ViewportMatrix[10] = ppxg[2] * DepthScale;
        // Elements 8 and 9 shear z into x and y by ScreenOffset times the matching scale.
        ViewportMatrix[8] = ScreenOffset[0] * ppxg[0];
        ViewportMatrix[9] = ScreenOffset[1] * ppxg[1];
        // Translation moves by minus half of vv. Example: vv (10,20,30) with DepthScale 2 gives
        // (-5,-10,-30).
        ViewportMatrix[12] = -vv[0] * 0.5f;
        ViewportMatrix[13] = -vv[1] * 0.5f;
        ViewportMatrix[14] = -vv[2] * 0.5f * DepthScale;
    }
    public void Translate(float x, float y, float z)
    {
        // No rebuild flag is needed, since RebuildViewFromRotation never writes elements 12 to 14.
        ViewMatrix[12] += x;
        ViewMatrix[13] += y;
        ViewMatrix[14] += z;
    }
    public void ScreenToWorld(float x, float y, int[] wh, float[] world)
    {
        ScaleFrustum(wh);
        UpdateMatrices();
        float[] offset = {wh[0] / 2f, wh[1] / 2f};
        float[] point = new float[4];
        float[] result = new float[4];
        // The half size serves as both centre and divisor, so pixel (400,300) in 800x600 becomes
        // NDC (0,0); z 0 is mid-depth.
        UnprojectPoint(x, y, 0f, point, offset, offset);
        point[3] = 1;
        GeometryMath.TransformVector4(ViewportMatrix, point, result);
        world[0] = result[0];
        world[1] = result[1];
        world[2] = result[2];
    }
    public void ScreenToWorldReverse(float x, float y, int[] wh, float[] world)
    {
        ScaleFrustum(wh);
        UpdateMatrices();
        float[] offset = {wh[0] / 2f, wh[1] / 2f};
        float[] point = new float[4];
        float[] result = new float[4];
        UnprojectPoint(x, y, 0f, point, offset, offset);
        point[3] = 1;
        GeometryMath.TransformVector4(ReverseViewportMatrix, point, result);
        world[0] = result[0];
        world[1] = result[1];
        world[2] = result[2];
    }
    public void PanByScreenDelta(float x, float y, int[] wh)
    {
        ScaleFrustum(wh);
        // Pixels become world units through the frustum width. Example: x -4..4 over 800 px makes
        // 100 px equal 1 unit.
        float dx = x * (Frustum[1] - Frustum[0]) / wh[0];
        float dy = y * (Frustum[3] - Frustum[2]) / wh[1];
        Translate(dx, dy, 0f);
    }
    // Rotate
    public void Rotate(float ang, float[] axis)
    {
        float[] axe = new float[4];
        float[] offset2 = new float[4];

        GeometryMath.QuaternionFromAxisAngle(axis, ang, axe);
        // The new turn is multiplied on the left of the stored rotation.
        GeometryMath.QuaternionMultiply(axe, Rotation, offset2);
        Rotation[0] = offset2[0];
        Rotation[1] = offset2[1];
        Rotation[2] = offset2[2];
        Rotation[3] = offset2[3];
        // The translation is conjugated by the same quaternion (q * t * q^-1, with t as a pure
        // quaternion whose scalar slot is 0), so the eye stays fixed relative to the rotated axes;
        // the conjugate is made by negating axe[1..3] and restored right after, because axe is
        // reused.
        float[] offset = {0, ViewMatrix[12], ViewMatrix[13], ViewMatrix[14]};
        axe[1] = -axe[1]; axe[2] = -axe[2]; axe[3] = -axe[3];
        GeometryMath.QuaternionMultiply(offset, axe, offset2);
        axe[1] = -axe[1]; axe[2] = -axe[2]; axe[3] = -axe[3];
        GeometryMath.QuaternionMultiply(axe, offset2, offset);
        ViewMatrix[12] = offset[1];
        ViewMatrix[13] = offset[2];
        ViewMatrix[14] = offset[3];
        // Only the quaternion changed the 3x3, so the next UpdateMatrices must rebuild it.
        NeedsRebuild = true;
    }
    protected void RebuildViewFromRotation()
    {
        float[] rotationMatrix = new float[9];
        // Renormalizing first stops repeated products from drifting into a scaling rotation.
        GeometryMath.NormalizeQuaternion(Rotation);
        GeometryMath.QuaternionToMatrix3(rotationMatrix, Rotation);
        for (int i = 0; i < 9; i++)
        {
            rotationMatrix[i] *= ZoomFactor;
        }
        ViewMatrix[0] = rotationMatrix[0];
        ViewMatrix[1] = rotationMatrix[1];
        ViewMatrix[2] = rotationMatrix[2];
        ViewMatrix[3] = 0;
        ViewMatrix[4] = rotationMatrix[3];
        ViewMatrix[5] = rotationMatrix[4];
        ViewMatrix[6] = rotationMatrix[5];
        ViewMatrix[7] = 0;
        ViewMatrix[8] = rotationMatrix[6];
        ViewMatrix[9] = rotationMatrix[7];
        ViewMatrix[10] = rotationMatrix[8];
        ViewMatrix[11] = 0;
        // Elements 12 to 14 are left alone, so translations from Translate, Zoom and Rotate
        // survive the rebuild.
        ViewMatrix[15] = 1;
    }
    // Zoom
    public void Zoom(float u5)
    {
        // The translation is scaled too. Example: Zoom(2) twice gives ZoomFactor 4 and a
        // translation four times as large.
        ZoomFactor *= u5;
        ViewMatrix[12] *= u5;
        ViewMatrix[13] *= u5;
        ViewMatrix[14] *= u5;
        NeedsRebuild = true;
    }
    public void UpdateMatrices()
    {
        float[] modelView = new float[16];
        if (NeedsRebuild)
        {
            RebuildViewFromRotation();
            NeedsRebuild = false;
        }
        // Must run after any view, viewport or projection change; the getters and UnprojectPoint
        // read these results without calling it.
        GeometryMath.MultiplyMatrix4(modelView, ViewMatrix, ViewportMatrix);
        GeometryMath.MultiplyMatrix4(ViewProjection, Projection, modelView);
        GeometryMath.Invert4(ViewProjection, InverseViewProjection);
    }
    public void UnprojectPoint(float x, float y, float z, float[] xv, float[] zm, float[] th)
    {
        // The pixel is turned into NDC by subtracting zm and dividing by th.
        float[] zero = { (x - zm[0]) / th[0], (y - zm[1]) / th[1], z };

        // Only the first three rows of the inverse are applied, with w taken as 1, so no
        // perspective divide follows.
        xv[0] = InverseViewProjection[0] * zero[0] + InverseViewProjection[4] * zero[1] + InverseViewProjection[8] * zero[2] + InverseViewProjection[12];
        xv[1] = InverseViewProjection[1] * zero[0] + InverseViewProjection[5] * zero[1] + InverseViewProjection[9] * zero[2] + InverseViewProjection[13];
        xv[2] = InverseViewProjection[2] * zero[0] + InverseViewProjection[6] * zero[1] + InverseViewProjection[10] * zero[2] + InverseViewProjection[14];
    }
    public void GetPixelSize(int[] wh, float[] size)
    {
        ScaleFrustum(wh);
        UpdateMatrices();
        // One pixel's NDC width (2/w), taken as a direction only, with no translation
        // term.
        float[] offsetZero = { 2f / wh[0], 0f, 0f };
        float[] a = new float[4];
        float[] b = new float[4];
        float[] c = new float[4];
        a[0] = InverseViewProjection[0] * offsetZero[0] + InverseViewProjection[4] * offsetZero[1];
        a[1] = InverseViewProjection[1] * offsetZero[0] + InverseViewProjection[5] * offsetZero[1];
        a[2] = InverseViewProjection[2] * offsetZero[0] + InverseViewProjection[6] * offsetZero[1];
        a[3] = 0;
        // w is 0, so the viewport translation is skipped and only the scale and shear act on the
        // step.
        GeometryMath.TransformVector4(ViewportMatrix, a, b);
        offsetZero[1] = 2f / wh[1];
        offsetZero[0] = 0;
        a[0] = InverseViewProjection[0] * offsetZero[0] + InverseViewProjection[4] * offsetZero[1];
        a[1] = InverseViewProjection[1] * offsetZero[0] + InverseViewProjection[5] * offsetZero[1];
        a[2] = InverseViewProjection[2] * offsetZero[0] + InverseViewProjection[6] * offsetZero[1];
        a[3] = 0;
        GeometryMath.TransformVector4(ViewportMatrix, a, c);
        // The lengths give the world size of one pixel along screen x and y.
        size[0] = GeometryMath.Magnitude4(b[0], b[1], b[2], 0f);
        size[1] = GeometryMath.Magnitude4(c[0], c[1], c[2], 0f);
    }
}

/// <summary>
/// Abstract camera contract; subclasses supply copying, cloning, viewport and matrix setting.
/// </summary>
internal abstract class CameraBase
{
    protected CameraBase()
    {
    }
    public abstract void CopyFrom(CameraBase other);
    public abstract CameraBase Clone();
    public abstract void SetViewport(int[] viewport);
    public abstract void SetMatrix(float[] matrix);
    public virtual bool Validate(float[] invar, float[] outvar)
    {
        return true;
    }
    public virtual bool ResolveDepth(float[] invar, float offset, ref float outvar, ref float offset2)
    {
        // The candidate keeps the x and y of invar but takes offset as its depth; Validate may
        // rewrite it.
        float[] outvar2 = { invar[0], invar[1], offset };
        bool result = this.Validate(invar, outvar2);
        // outvar receives the input depth and offset2 the depth after Validate; with the default
        // Validate, offset2 equals offset.
        outvar = invar[2];
        offset2 = outvar2[2];
        return result;
    }
}
