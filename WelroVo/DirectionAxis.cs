/*
 * DirectionAxis turns a signed component into a label from DicomGlobal.DirectionStrings plus an
 * absolute distance, and sorts by that distance, largest first. DataSetReader keeps a cursor
 * (lastOrder, lastIndex) over the graphic layer sequence, so each FindTopLayer call moves to the
 * next layer by GraphicLayerOrder and loads its Name, Color and Order.
 */
using System;
using System.Collections.Generic;
using WelroVo;
using Enums = WelroVo.Enums;
internal class DirectionAxis : IComparable {
    internal string Direction;
    internal double Distance;
    public int CompareTo(object obj) {
        var own=Math.Abs(this.Distance);
        // Positive when the other distance is larger, so larger distances sort first; e.g. 0.5
        // against 1.2 gives 70000. Gaps under 0.00001 truncate to 0 and count as equal.
        return (int)((Math.Abs(((DirectionAxis)obj).Distance)-own)*100000);
    }
    internal DirectionAxis(DicomAttribute attribute, int axis, System.Drawing.Drawing2D.Matrix matrix) {
        var size=new System.Drawing.SizeF(DicomUtilities.ParseFloat(
            attribute.GetValueAt(axis+1)),DicomUtilities.ParseFloat(attribute.GetValueAt(axis+4)));size=MatrixExtensions.TransformSize(matrix,size);
        // Only the sign of the transformed width picks the label: axis 1 with width -3 gives index
        // 2 and Distance 3; zero counts as negative.
        var width=size.Width;this.Direction=DicomGlobal.DirectionStrings[axis*2+(width>0?1:0)];
        this.Distance=Math.Abs(width);}
    internal DirectionAxis(double value, int axis) {
        this.Direction=DicomGlobal.DirectionStrings[axis*2+(value>0?1:0)];
        this.Distance=Math.Abs(value);
    }
}
internal class DataSetReader {
    public System.Drawing.Color Color;
    public int Order;
    public string Name;
    private int lastOrder;
    private int lastIndex;
    private DicomDataSetCollection layers;
    internal DataSetReader(DicomDataSet dataSet) {
        lastOrder=0;this.lastIndex=0;this.Name="";this.Order=0;this.Color=System.Drawing.Color.Black;
        this.layers=dataSet[Enums.Keyword.GraphicLayerSequence].ToDataSetCollection();
    }
    internal DicomDataSet FindTopLayer() {
        if(this.layers==null) {
            return null;
        }
        int count=0,bestOrder=65535;DicomDataSet best=null;int bestIndex=65535;bool sameOrder=false;
        IEnumerator<DicomDataSet> items=this.layers.GetEnumerator();DicomDataSet item=null;int order=0;
        try {
            while(items.MoveNext()) {
                item=items.Current;
                count++;order=int.Parse(item[Enums.Keyword.GraphicLayerOrder].GetValueAt(1));
                // Takes the first entry after the last pick that shares its order, else the
                // smallest order above it; sameOrder stops a later equal-order entry from
                // replacing the first one.
                if(order<bestOrder&&order>lastOrder||order==lastOrder&&count>this.lastIndex&&!sameOrder) {
                    best=item;bestOrder=order;bestIndex=count;sameOrder=order==lastOrder;
                }
            }}finally {items?.Dispose();
        }
        if(best==null) {
            return null;
        }
        this.lastIndex=bestIndex;lastOrder=bestOrder;this.Name=best[Enums.Keyword.GraphicLayer].String;
        this.Color=best.GetPaletteColor(Enums.Keyword.GraphicLayerRecommendedDisplayCIELabValue,
            Enums.Keyword.GraphicLayerRecommendedDisplayRGBValue,
            Enums.Keyword.GraphicLayerRecommendedDisplayGrayscaleValue,
            System.Drawing.Color.White);
        var layer=this;
        // Order comes from the recommended grayscale value when present, else from the brightness
        // of the chosen colour.
        if(best[Enums.Keyword.GraphicLayerRecommendedDisplayGrayscaleValue].Exists) {
            ushort grey=best[Enums.Keyword.GraphicLayerRecommendedDisplayGrayscaleValue].ReadUInt16();
            layer.Order=grey;
        }
        else {
            layer.Order=DicomUtilities.BrightnessToUShort(this.Color);
        }
        return best;
    }
}
