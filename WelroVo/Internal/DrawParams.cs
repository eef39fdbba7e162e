/*
 * Groups everything one draw pass needs into a single object: the target Graphics, transform
 * matrix, image and clip rectangles, background colour, screen offset, frame index, cache list and
 * owning viewer. The constructor fixes these and public getters expose them read-only, while
 * DisplayCache stays settable inside the assembly so it can be filled in after construction.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;

namespace WelroVo.Internal
{
	public class DrawParams
	{

		#region Private members

        private Graphics m_graph;
        private Matrix m_M;
        private Rectangle m_imageArea;
        private Rectangle m_clip;
        private Color m_back;
        private Point m_offset;
        private int m_FrameToDraw;
        private List<Array> m_cache;
        private DicomViewer m_viewer;
        private PixelBuffer m_displayCache;

    	#endregion // Private members

        /// <summary>
        /// Reference arguments such as the Matrix and the Cache list are kept as the same objects,
        /// so later changes by their owners show through here.
        /// </summary>
        internal DrawParams(Graphics graphics,
							Matrix m,
							Rectangle imageArea,
							Rectangle clip,
							Color backColor,
							Point offset,
							int FrameToDraw,
							List<Array> Cache,
                            DicomViewer Viewer)
		{
			m_graph = graphics;
			m_M = m;
			m_imageArea = imageArea;
			m_clip = clip;
			m_back = backColor;
			m_offset = offset;
			m_FrameToDraw = FrameToDraw;
			m_cache = Cache;
			m_viewer = Viewer;
		}

		#region Public properties (read-only)

		public Graphics Graphics
		{
			get { return m_graph; }
		}

		public Matrix M
		{
			get { return m_M; }
		}

		public Rectangle ImageArea
		{
			get { return m_imageArea; }
		}

		public Rectangle Clip
		{
			get { return m_clip; }
		}

		public Color Back
		{
			get { return this.m_back; }
		}

		public Point ScreenOffset
		{
			get { return m_offset; }
		}

		public int FrameToDraw
		{
			get { return m_FrameToDraw; }
		}

		public List<Array> Cache
		{
			get { return m_cache; }
		}

		public DicomViewer Viewer
		{
			get { return m_viewer; }
		}

		#endregion

        /// <summary>
        /// The only member settable after construction; it stays null until something assigns it.
        /// </summary>
        internal PixelBuffer DisplayCache
        {
            get { return m_displayCache; }
            set { m_displayCache = value; }
        }


	}

}
