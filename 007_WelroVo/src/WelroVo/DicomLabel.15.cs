/*
 * Exposes a label's pens, geometry, selection mode, reversibility and image opacity as properties
 * whose setters route each store through BatchUpdate. Most setters first compare the incoming
 * value with the stored one and skip BatchUpdate when nothing changed; the Pen setter has no such
 * check. The Area, Points, Left, Top, Width and Height setters call OnGeometryChanged before that
 * comparison, so it runs even for unchanged values. Left, Top, Width and Height read and write
 * single members of the same stored rectangle that Area exposes whole.
 */
using System;
using System.Drawing;

namespace WelroVo
{
    public partial class DicomLabel
    {
        public Pen Pen
        {
            get
            {
                return defaultPen;
            }
            set
            {
                // With no equality test, assigning the pen already held still goes through
                // BatchUpdate.
                BatchUpdate(() =>
                {
                    defaultPen = value;
                });
            }
        }

        public Pen SelectPen
        {
            get
            {
                return outlinePen;
            }
            set
            {
                // Pen defines no equality operator, so this compares references: a different Pen
                // object with identical settings still counts as a change.
                if (outlinePen != value)
                {
                    BatchUpdate(() =>
                    {
                        outlinePen = value;
                    });

                }
            }
        }

        /// <summary>
        /// Setting throws when the new area's Left is NaN, so such an area is never stored through
        /// this property.
        /// </summary>
        public RectangleF Area
        {
            get
            {
                return m_Area;
            }
            set
            {
                // The check reads the incoming value, so a NaN area is refused before it is stored.
                if (float.IsNaN(value.Left))
                    throw new Exception("NAN");

                // Runs before the equality test, so assigning an area equal to the stored one
                // still reaches this call.
                OnGeometryChanged();

                // RectangleF equality compares X, Y, Width and Height, so a rectangle with all
                // four equal skips BatchUpdate.
                if (m_Area != value)
                    BatchUpdate(() =>
                    {
                        m_Area = value;
                    });
            }
        }
        /// <summary>
        /// Called by the geometry setters before their change checks; with an empty body those
        /// calls have no effect.
        /// </summary>
        private void OnGeometryChanged() 
        {
        }

        public PointF[] Points
        {
            get
            {
                return m_Points;
            }
            set
            {
                OnGeometryChanged();
                // Arrays compare by reference, so editing elements of the stored array and
                // assigning that same array back counts as no change and skips BatchUpdate.
                if (m_Points != value)
                {
                    BatchUpdate(() =>
                    {
                        m_Points = value;
                    });
                }
            }
        }

        public PointF Anchor
        {
            get
            {
                return m_Anchor;
            }
            set
            {
                // PointF equality compares X and Y, so only a moved anchor is stored.
                if (m_Anchor != value)
                    BatchUpdate(() =>
                    {
                        m_Anchor = value;
                    });
            }
        }

        public WelroVo.Enums.SelectMode SelectMode
        {
            get
            {
                return m_SelectMode;
            }
            set
            {
                if (m_SelectMode != value)
                {
                    BatchUpdate(() =>
                    {
                        m_SelectMode = value;
                    });
                }
            }
        }

        public float Left
        {
            get
            {
                return m_Area.Left;
            }
            set
            {
                OnGeometryChanged();
                // Left of a RectangleF is its X, and Width is kept, so the right edge moves with
                // it: X=10, Width=20, then Left=15 gives a right edge of 35.
                if (m_Area.Left != value)
                {
                    BatchUpdate(() =>
                    {
                        // Changes the stored rectangle in place rather than assigning through
                        // Area, so Area's NaN check is not applied here.
                        m_Area.X = value;
                    });
                }
            }
        }

        public float Top
        {
            get
            {
                return m_Area.Top;
            }
            set
            {
                OnGeometryChanged();
                if (m_Area.Top != value)
                {
                    BatchUpdate(() =>
                    {
                        m_Area.Y = value;
                    });
                }
            }
        }

        public float Width
        {
            get
            {
                return m_Area.Width;
            }
            set
            {
                OnGeometryChanged();
                // X stays fixed, so only the right edge moves: X=10 with Width going from 20 to 30
                // moves the right edge from 30 to 40.
                if (m_Area.Width != value)
                {
                    BatchUpdate(() =>
                    {
                        m_Area.Width = value;
                    });
                }
            }
        }

        public float Height
        {
            get
            {
                return m_Area.Height;
            }
            set
            {
                OnGeometryChanged();
                if (m_Area.Height != value)
                {
                    BatchUpdate(() =>
                    {
                        m_Area.Height = value;
                    });
                }
            }
        }

        public bool Reversible
        {
            get
            {
                return m_reversible;
            }
            set
            {
                if (m_reversible != value)
                    BatchUpdate(() =>
                    {
                        m_reversible = value;
                    });
            }
        }

        public float ImageOpacity
        {
            get
            {
                return m_ImageOpacity;
            }
            set
            {
                // NaN never equals any value, itself included, so assigning NaN always goes
                // through BatchUpdate, even when NaN is already stored.
                if (m_ImageOpacity != value)
                    BatchUpdate(() =>
                    {
                        m_ImageOpacity = value;
                    });
            }
        }
    }
}
