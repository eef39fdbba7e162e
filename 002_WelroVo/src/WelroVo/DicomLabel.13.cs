/*
 * Small private nested classes each capture a DicomLabel as Owner plus one Value, and their Apply
 * method writes that Value into a single field of the owner, so an assignment can be built first
 * and carried out later. Owner and Value are public fields that must be filled before Apply runs;
 * an unset Owner makes Apply throw a NullReferenceException. Most Apply methods are plain
 * assignments. PenChange substitutes a transparent pen for null, the four area setters edit one
 * component of the owner's rectangle, and ChildLabelsSetter moves the owner's change handler from
 * the old child collection to the new one. Two enums close the file.
 */
using System;
using System.Drawing;
using WelroVo;
using WelroVo.Enums;

namespace WelroVo {

  public partial class DicomLabel {
    /// <summary>
    /// Apply copies the short Value into the owner's m_Shadow field with no range check, so any
    /// short is stored as given.
    /// </summary>
    private sealed class LabelState {
      public DicomLabel Owner;
      public short Value;

      internal void Apply() {
        Owner.m_Shadow = Value;
      }
    }

    private sealed class ShadowColorChange {
      public DicomLabel Owner;
      public Color Value;

      internal void Apply() {
        Owner.m_ShadowColor = Value;
      }
    }

    /// <summary>
    /// The StringFormat reference itself is stored, so the owner and whoever built Value share one
    /// instance.
    /// </summary>
    private sealed class FormatSetter {
      public DicomLabel Owner;
      public StringFormat Value;

      internal void Apply() {
        Owner.stringFormat = Value;
      }
    }

    /// <summary>
    /// Writes m_AnchorScaleMode, which is a separate field from the m_ScaleMode written by
    /// ScaleModeChange, so the two modes can hold different values.
    /// </summary>
    private sealed class AnchorScaleModeChange {
      public DicomLabel Owner;
      public ScaleMode Value;

      internal void Apply() {
        Owner.m_AnchorScaleMode = Value;
      }
    }

    private sealed class AngleChange {
      public DicomLabel Owner;
      public float Value;

      internal void Apply() {
        Owner.m_Angle = Value;
      }
    }

    private sealed class LabelTypeChange {
      public DicomLabel Owner;
      public LabelType Value;

      internal void Apply() {
        Owner.m_LabelType = Value;
      }
    }

    private sealed class ScaleModeChange {
      public DicomLabel Owner;
      public ScaleMode Value;

      internal void Apply() {
        Owner.m_ScaleMode = Value;
      }
    }

    private sealed class MarginChange {
      public DicomLabel Owner;
      public int Value;

      internal void Apply() {
        Owner.m_Margin = Value;
      }
    }

    private sealed class ScaleFontSizeChange {
      public DicomLabel Owner;
      public bool Value;

      internal void Apply() {
        Owner.m_ScaleFontSize = Value;
      }
    }

    private sealed class ShowAnchorChange {
      public DicomLabel Owner;
      public bool Value;

      internal void Apply() {
        Owner.m_ShowAnchor = Value;
      }
    }

    private sealed class ShowTextBoxChange {
      public DicomLabel Owner;
      public bool Value;

      internal void Apply() {
        Owner.m_ShowTextBox = Value;
      }
    }

    private sealed class TextChange {
      public DicomLabel Owner;
      public string Value;

      internal void Apply() {
        Owner.m_Text = Value;
      }
    }

    private sealed class RulerOptionsChange {
      public DicomLabel Owner;
      public RulerOptions Value;

      internal void Apply() {
        Owner.m_RulerOptions = Value;
      }
    }

    private sealed class VisibleChange {
      public DicomLabel Owner;
      public bool Value;

      internal void Apply() {
        Owner.m_Visible = Value;
      }
    }

    private sealed class FontChange {
      public DicomLabel Owner;
      public Font Value;

      internal void Apply() {
        Owner.m_Font = Value;
      }
    }

    private sealed class BrushChange {
      public DicomLabel Owner;
      public Brush Value;

      internal void Apply() {
        Owner.brush = Value;
      }
    }

    /// <summary>
    /// Writes textBrush, while BrushChange writes the separate brush field; neither setter touches
    /// the other's field.
    /// </summary>
    private sealed class AltBrushSetter {
      public DicomLabel Owner;
      public Brush Value;

      internal void Apply() {
        Owner.textBrush = Value;
      }
    }

    private sealed class PenChange {
      public DicomLabel Owner;
      public Pen Value;

      internal void Apply() {
        // Casting both sides to object forces a reference comparison that ignores any == overload
        // on Pen. If Value is already the owner's pen, nothing changes. Otherwise a null Value
        // becomes Pens.Transparent, so the pen is not null after a change. If both the current pen
        // and Value are null, the comparison is false and the pen stays null.
        if ((object)Owner.pen != (object)Value) {
          if (Value != null)
            Owner.pen = Value;
          else
            Owner.pen = Pens.Transparent;
        }
      }
    }

    private sealed class OutlinePenSetter {
      public DicomLabel Owner;
      public Pen Value;

      internal void Apply() {
        Owner.selectPen = Value;
      }
    }

    /// <summary>
    /// Replaces the whole rectangle at once, unlike the four setters below that change one
    /// component each.
    /// </summary>
    private sealed class AreaClosure {
      public DicomLabel Owner;
      public RectangleF Value;

      internal void Apply() {
        Owner.m_Area = Value;
      }
    }

    private sealed class PointsClosure {
      public DicomLabel Owner;
      public PointF[] Value;

      /// <summary>
      /// Only the array reference is stored, so later writes to the caller's array show through
      /// m_Points.
      /// </summary>
      internal void Apply() {
        Owner.m_Points = Value;
      }
    }

    private sealed class AnchorClosure {
      public DicomLabel Owner;
      public PointF Value;

      internal void Apply() {
        Owner.m_Anchor = Value;
      }
    }

    private sealed class SelectModeClosure {
      public DicomLabel Owner;
      public SelectMode Value;

      internal void Apply() {
        Owner.m_SelectMode = Value;
      }
    }

    private sealed class AreaXSetter {
      public DicomLabel Owner;
      public float Value;

      internal void Apply() {
        // The assignment writes into the owner's m_Area directly, so only X changes and Y, Width
        // and Height keep their values; for example, an area at (10, 20) of size 30x40 with Value
        // 5 becomes (5, 20) of size 30x40.
        Owner.m_Area.X = Value;
      }
    }

    private sealed class AreaYSetter {
      public DicomLabel Owner;
      public float Value;

      internal void Apply() {
        Owner.m_Area.Y = Value;
      }
    }

    private sealed class AreaWidthSetter {
      public DicomLabel Owner;
      public float Value;

      internal void Apply() {
        Owner.m_Area.Width = Value;
      }
    }

    private sealed class AreaHeightSetter {
      public DicomLabel Owner;
      public float Value;

      internal void Apply() {
        Owner.m_Area.Height = Value;
      }
    }

    private sealed class ReversibleClosure {
      public DicomLabel Owner;
      public bool Value;

      internal void Apply() {
        Owner.m_reversible = Value;
      }
    }

    private sealed class ImageOpacityClosure {
      public DicomLabel Owner;
      public float Value;

      internal void Apply() {
        Owner.m_ImageOpacity = Value;
      }
    }

    private sealed class ChildLabelsSetter {
      public DicomLabel Owner;
      public DicomLabelCollection Value;

      internal void Apply() {
        // Detaching the handler from the old collection first stops it from calling
        // HandleChildChanged on this owner once replaced; if Value is the same collection, the
        // handler is detached and attached again, so it stays subscribed once.
        if (Owner.m_ChildLabels != null)
          Owner.m_ChildLabels.LabelsChanged -= new DicomLabelCollection.LabelsChangedHandler(Owner.HandleChildChanged);
        Owner.m_ChildLabels = Value;
        // A null Value leaves m_ChildLabels null and then throws a NullReferenceException here,
        // after the old handler has already been removed.
        Owner.m_ChildLabels.LabelsChanged += new DicomLabelCollection.LabelsChangedHandler(Owner.HandleChildChanged);
      }
    }

    private sealed class ChildAlignmentSetter {
      public DicomLabel Owner;
      public ContentAlignment Value;

      internal void Apply() {
        Owner.m_ChildAlignment = Value;
      }
    }

    private sealed class ImageSetter {
      public DicomLabel Owner;
      public Image Value;

      internal void Apply() {
        Owner.m_Image = Value;
      }
    }

    private sealed class FontIndexSetter {
      public DicomLabel Owner;
      public int Value;

      internal void Apply() {
        Owner.m_FontIndex = Value;
      }
    }

    private sealed class ShutterSetter {
      public DicomLabel Owner;
      public bool Value;

      internal void Apply() {
        Owner.m_shutter = Value;
      }
    }

    private sealed class InterpolatedSetter {
      public DicomLabel Owner;
      public bool Value;

      internal void Apply() {
        Owner.m_interpolated = Value;
      }
    }

    /// <summary>
    /// Members take the default values 0, 1 and 2 in declaration order.
    /// </summary>
    internal enum ChildLabelState {
      Idle,
      Active,
      Done
    }

    /// <summary>
    /// Each member is a distinct power of two, so edges can be combined with bitwise OR; FirstFlag
    /// | ThirdFlag is 5 and SecondFlag | FourthFlag is 10.
    /// </summary>
    [Flags]
    private enum ClipEdge {
      FirstFlag = 1,
      SecondFlag = 2,
      ThirdFlag = 4,
      FourthFlag = 8
    }
  }
}
