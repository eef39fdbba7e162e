/*
 * Fuses several DICOM images into one display by rendering each inner image in turn and blending
 * the layers with per-image opacities. Most view operations (translation, scaling, rotation,
 * view-plane changes) are passed on to the inner images rather than held by the fusion itself.
 * Coordinate mapping, the image plane and the 3D matrix are all read from the first image in the
 * collection, so that image acts as the reference for the others. Display changes raised by any
 * inner image trigger a redraw of the fusion.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Windows.Media.Media3D;
using WelroVo.Enums;
using WelroVo.Internal;

namespace WelroVo
{
    /// <summary>
    /// A DicomImage which contains nested images which are fused at the pixel level
    /// </summary>
    public class DicomImageFusion : DicomImage,IProjection{
        private DicomImageCollection imageCollection;
        private IEnumerable<float> opacityValues;
        private bool synchonisePlanes=false;

        /// <summary>
        /// Starts with an empty collection; images added later still reach the fusion through the
        /// DisplayChanged subscription.
        /// </summary>
        public DicomImageFusion(DicomDataSet DataSet):base(DataSet) {
            ImageCollection=new DicomImageCollection();
            //pass down changed events from inner images
            ImageCollection.DisplayChanged+=OnImagesDisplayChanged;
        }

        /// <summary>
        /// Builds the base image from the first collection entry, then swaps in the supplied
        /// collection and subscribes to its changes.
        /// </summary>
        public DicomImageFusion(DicomImageCollection ImageCollection):this((DicomDataSet)ImageCollection[0]){
            this.ImageCollection=ImageCollection;
            
            
            //pass down changed events from inner images
            ImageCollection.DisplayChanged+=OnImagesDisplayChanged;
            
            //pull plane geometry from first image in collection
            if(ImageCollection.Count>1 && ImageCollection[0] is IProjection)Matrix3D=((IProjection)ImageCollection[0]).Matrix3D;
        }

        /// <summary>
        /// the multiple images displayed in the fusion control
        /// </summary>
        public DicomImageCollection ImageCollection{
            get{return imageCollection;}
            set{imageCollection=value;}
        }
        /// <summary>
        /// the opacity values needed to render each image (replaced by equal values when fewer than the images in ImageCollection)
        /// </summary>
        public IEnumerable<float> OpacityValues{
            get{return opacityValues;}
            set{opacityValues=value;}
        }

        /// <summary>
        /// force all image planes to be aligned with the first image
        /// </summary>
        public bool SynchonisePlanes{
            get{return synchonisePlanes;}
            set{synchonisePlanes=value;}
        }

        public SharpDX.Matrix Matrix3D {
            // Read from the first image only; an empty collection, or a first image without
            // projection support, yields a default-constructed matrix.
            get {return ImageCollection.Count==0 || !(ImageCollection[0] is IProjection)?new SharpDX.Matrix():((IProjection)ImageCollection[0]).Matrix3D;}
            set {foreach(var img in ImageCollection)if(img is IProjection)((IProjection)img).Matrix3D=value;}
        }

        public void TranslatePixels(SizeF Offset, Size Size) {
            foreach(var img in ImageCollection)if(img is IProjection)((IProjection)img).TranslatePixels(Offset,Size);
        }

        /// <summary>
        /// 3D images rotate themselves, while 2D images can only turn in plane or flip, and their
        /// scroll is corrected so that the image point under the view centre stays put.
        /// </summary>
        public void Rotate(float Angle, Vector3D Axis, DicomViewer Viewer = null) {
            // Normalising first lets the axis comparisons below match unit axes, e.g. (0,0,5)
            // becomes (0,0,1) and is treated as an in-plane turn.
            Axis.Normalize();
            foreach(var img in ImageCollection){
                if(img is IProjection){
                    ((IProjection)img).Rotate(Angle,Axis,null);
                    continue;
                }

                //2D images are rotated in plane or flipped, keeping the view centre in place
                Size size=Viewer!=null?DisplaySize(Viewer):img.Size;
                PointF centre=new PointF(size.Width/2,size.Height/2);
                // Finds which image point currently sits at the view centre by mapping the centre
                // through the inverse of the image's display matrix.
                PointF imagePoint=MatrixExtensions.TransformPoint(MatrixExtensions.GetGdiInverse(img.Matrix((SizeF)size)),centre);

                if(Axis==new Vector3D(0,0,1)){
                    img.Angle+=Angle;
                }else if(Axis==new Vector3D(1,0,0) && Angle%180f==0f){
                    // Only a half turn toggles the flip; e.g. 180 flips and 360 passes the checks
                    // but leaves the state unchanged.
                    if(Angle%360f==180f)img.FlipState^=FlipState.doFlipVertical;
                }else if(Axis==new Vector3D(0,1,0) && Angle%180f==0f){
                    if(Angle%360f==180f)img.FlipState^=FlipState.doFlipHorizontal;
                }else{
                    // Any other axis or angle is ignored for this image, so its scroll is not
                    // touched either.
                    Logger.Log(null,LogLevel.L_WARN,"Rotation only in plane for 2D");
                    continue;
                }

                PointF screenPoint=MatrixExtensions.TransformPoint(img.Matrix((SizeF)size),imagePoint);
                // Maps the remembered image point back to the screen and scrolls by the gap; e.g.
                // if it lands at (120,80) with the centre at (100,100), Scroll moves by (-20,20).
                img.Scroll+=new SizeF(centre-new SizeF(screenPoint));
            }//end foreach
            this.Angle=Angle;
        }

        public void Scale(float Scale) {
            foreach(var img in ImageCollection)if(img is IProjection)((IProjection)img).Scale(Scale);
        }

        public void TranslateMm(Vector3D Offset) {
            foreach(var img in ImageCollection)if(img is IProjection)((IProjection)img).TranslateMm(Offset);
        }

        public void TranslateNormal(float Offset) {
            foreach(var img in ImageCollection)if(img is IProjection)((IProjection)img).TranslateNormal(Offset);
        }

        /// <summary>
        /// Only the first 3D image computes the new plane; later 3D images copy its resulting
        /// matrix, so all stay in one plane.
        /// </summary>
        public void SetViewPlane(Point3D Centre, Vector3D Normal, Vector3D Up, float Zoom){
			DicomImage3D result=null;

			foreach(DicomImage img in ImageCollection){
				if(img is DicomImage3D){
					if(result==null){
						((DicomImage3D)img).SetViewPlane(Centre,Normal,Up,Zoom);
						result=(DicomImage3D)img;
					}
					else((DicomImage3D)img).Matrix3D=result.Matrix3D;
				}//2D unsupported
			}
        }

        /// <summary>
        /// Same leader-and-copy scheme as the point-based overload, driven by a plane instead.
        /// </summary>
        public void SetViewPlane(Plane Plane, bool Recentre, float Zoom){
			DicomImage3D result=null;

			foreach(DicomImage img in ImageCollection){
				if(img is DicomImage3D){
					if(result==null){
						((DicomImage3D)img).SetViewPlane(Plane, Recentre, Zoom);
						result=(DicomImage3D)img;
					}
					else((DicomImage3D)img).Matrix3D=result.Matrix3D;
				}//2D unsupported
			}
        }

        void OnImagesDisplayChanged(object sender,DicomImage image,System.Drawing.RectangleF area,DicomLabel label,bool redraw,bool recalculate){
            Update();
        }

        protected internal override bool IsLabelValid(DicomLabel Label) {
            // A label belongs to the fusion when any inner image accepts it.
            return LabelImage(Label)!=null;
        }

        public override Plane3D? ImagePlane(int Frame1) {
            return ImageCollection?[0]?.ImagePlane(Frame1);
        }

		internal override DicomImage LabelImage(DicomLabel l) {
			foreach(DicomImage irs in ImageCollection){
				// Returns the first matching image, so collection order decides ownership when
				// several accept the label.
				if(irs.IsLabelValid(l))return irs;
			}
			
			return null;
		}

		internal override Texture2DWrapper MainDxRender(DicomPixelRenderer Renderer, ImageFrame FrameInfo, ViewportState DrawParams) {
            Texture2DWrapper TargetResult=null;

            //align the other images with the plane of the first (2D) image
            if(SynchonisePlanes && ImageCollection.Count>0 && !(ImageCollection[0] is IProjection)){
                var im=ImageCollection[0];
                var bounds=DrawParams.Bounds;
                var posInfo=im.CalculatePosInfo(bounds.Size,FrameInfo.FrameIndex);
                var center2=DicomUtilities.GetCenter(bounds);
                var v=im.ScreenToWorld(center2,bounds.Size).Value;
                // Samples half the shorter bounds side so both screen steps cover the same
                // distance in pixels.
                float half=Math.Min(bounds.Width,bounds.Height)/2f;
                var right=im.ScreenToWorld(center2+new SizeF(half,0f),bounds.Size).Value;
                var down=im.ScreenToWorld(center2+new SizeF(0f,half),bounds.Size).Value;
                var n=right-v;
                var m=down-v;
                // The normal is scaled to the length of the right-hand step so the third axis has
                // the same scale as the in-plane axes.
                var ax=posInfo.SurfaceNormal()*n.Length;
                // Rows hold the screen-right vector, the screen-down vector, the scaled normal and
                // the world position of the view centre, mapping view coordinates to world space.
                var view2ray=new SharpDX.Matrix(
                    (float)n.X,(float)n.Y,(float)n.Z,0f,
                    (float)m.X,(float)m.Y,(float)m.Z,0f,
                    (float)ax.X,(float)ax.Y,(float)ax.Z,0f,
                    (float)v.X,(float)v.Y,(float)v.Z,1f
                );
                // Inverted, the matrix maps world space into the 2D image's view, which is the
                // form assigned to each projecting image.
                view2ray.Invert();

                for(int i=1;i<ImageCollection.Count;i++){
                    var projection=ImageCollection[i] as IProjection;
                    if(projection!=null)projection.Matrix3D=view2ray;
                }
            }

            // Missing or too few opacities are replaced by equal shares; e.g. four images each get
            // 0.25.
            if(OpacityValues==null || OpacityValues.Count()<ImageCollection.Count)OpacityValues=DefaultOpacities();

            var eo=OpacityValues.GetEnumerator();
            foreach(DicomImage image in ImageCollection){
                var dxr=new ImageFrame(image);
                var sz=DrawParams.ScaledSize;
                // Advanced once per image, so the n-th opacity applies to the n-th image.
                eo.MoveNext();
                //the composed region will be copied out of the image matrix at this scale
                System.Drawing.Drawing2D.Matrix va0=image.Matrix((SizeF)sz);
                // Removes the viewport zoom from the image matrix, since the region is composed at
                // the already scaled size.
                va0.Scale(1f/DrawParams.Zoom,1f/DrawParams.Zoom);
                
                var imgDrawParams=new ViewportState(DrawParams.Source,va0,new Rectangle(Point.Empty,sz),DrawParams.Viewport,DrawParams.BackColor,image.Frame,ImageCollection.IndexOf(image),DrawParams.Viewer,1f,RenderFlags.DirectX);
                using(var img=image.MainDxRender(Renderer,dxr,imgDrawParams)){
                    // The first layer is blended over an opaque black target created at the scaled
                    // size.
                    if(TargetResult==null)TargetResult=Renderer.CreateColourToBackground(sz,DirectXRenderer.DisplayFormat,true,(SharpDX.Vector4)SharpDX.Color4.Black,false);
                    TargetResult=Renderer.CombineColourLayers(sz,TargetResult,img,eo.Current,VectorConverter.ToColor4(DrawParams.BackColor));
                }
            }
            return TargetResult;
        }

        protected override Matrix CoreMatrix(SizeF OutputSize, bool UseAspect, StretchModes? Mode, float? LocalZoom, SizeF? ScreenPixelSize, PointF Offset, bool ForceBounding){
            // The fusion has no transform of its own; placement comes from each inner image's
            // matrix during rendering.
            return new Matrix();
        }
        
        private IEnumerable<float> DefaultOpacities() {
            float[] vo=new float[ImageCollection.Count];
            // Each share is the reciprocal of the image count, so the default opacities sum to
            // one.
            float vf=(float)1/ImageCollection.Count;
            int index=0;
			while(index<ImageCollection.Count)vo[index++]=vf;
            return vo;
        }

        internal override ViewerMode CaptureMode() {
            return ViewerMode.DirectX;
        }

        internal override PointF WorldToScreen(Point3D WorldLocation, Size Size) {
            // Screen and world mapping follow the first image, which acts as the reference for the
            // whole fusion.
            return ImageCollection[0].WorldToScreen(WorldLocation, Size);
        }

        internal override Point3D? ScreenToWorld(PointF ScreenLocation, Size Size) {
            return ImageCollection[0].ScreenToWorld(ScreenLocation,Size);
        }
    }
}
