namespace WelroVo.Resources {
    using System;

    [System.Diagnostics.DebuggerNonUserCodeAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Resources.Tools.StronglyTypedResourceBuilder", "4.0.0.0")]
    internal class Resource1 {
        
        private static System.Resources.ResourceManager manager;
        
        private static System.Globalization.CultureInfo resourceCulture;
        
        internal Resource1() {
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Resources.ResourceManager ResourceManager {
            get {
                if (manager == null) {
                    manager = new System.Resources.ResourceManager("WelroVo.Resources.Resource1", typeof(Resource1).Assembly);
                }
                return manager;
            }
        }
        
        [System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
        internal static System.Globalization.CultureInfo Culture {
            get {
                return resourceCulture;
            }
            set {
                resourceCulture = value;
            }
        }
        
        internal static System.Drawing.Icon WelroVoIcon {
            get {
                object obj = ResourceManager.GetObject("WelroVoIcon", resourceCulture);
                return ((System.Drawing.Icon)(obj));
            }
        }
        
        /// <summary>
        ///   Looks up a localized resource of type System.Drawing.Bitmap.
        /// </summary>
        internal static System.Drawing.Bitmap MC_Logo {
            get {
                object obj = ResourceManager.GetObject("MC_Logo", resourceCulture);
                return ((System.Drawing.Bitmap)(obj));
            }
        }
    }
}

namespace WelroVo.Mint {
    using System.Xml.Serialization;
    using System.Collections.Generic;

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlIncludeAttribute(typeof(ItemType))]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://medical.nema.org/mint")]
    public class AttributesType {
        private System.Collections.Generic.List<AttrType> attributesField;

        [System.Xml.Serialization.XmlArrayItemAttribute("attr", typeof(AttrType), IsNullable=false)]
        public System.Collections.Generic.List<AttrType> Attributes {
            get {
                return this.attributesField;
            }
            set {
                this.attributesField = value;
            }
        }
    }


    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://medical.nema.org/mint")]
    public class AttrType {
        private System.Collections.Generic.List<ItemType> itemField;
        private string tagField;
        private string vrField;
        private string valField;
        private string bytesField;
        private int bidField;
        private bool bidFieldSpecified;
        private string bsizeField;
        private uint frameCountField;
        private bool frameCountFieldSpecified;
        private bool normalisedField;
        private System.Collections.Generic.List<string> normalisedValuesField;
        private string excludeField;

        public AttrType() {
        }

        public AttrType(string Tag, string VR, object Val) {
            tag = Tag;
            vr = VR;
            val = Val==null ? "" : Val.ToString().Trim();
            normalised = true;
        }

        [System.Xml.Serialization.XmlElementAttribute("item")]
        public System.Collections.Generic.List<ItemType> Item {
            get {
                return this.itemField;
            }
            set {
                this.itemField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string tag {
            get {
                return this.tagField;
            }
            set {
                this.tagField = value;
            }
        }
        
        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string vr {
            get {
                return this.vrField;
            }
            set {
                this.vrField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string val {
            get {
                return this.valField;
            }
            set {
                this.valField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string bytes {
            get {
                return this.bytesField;
            }
            set {
                this.bytesField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public int bid {
            get {
                return this.bidField;
            }
            set {
                this.bidField = value;
            }
        }
        
        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool bidSpecified {
            get {
                return this.bidFieldSpecified;
            }
            set {
                this.bidFieldSpecified = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string bsize {
            get {
                return this.bsizeField;
            }
            set {
                this.bsizeField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public uint frameCount {
            get {
                return this.frameCountField;
            }
            set {
                this.frameCountField = value;
            }
        }

        [System.Xml.Serialization.XmlIgnoreAttribute()]
        public bool frameCountSpecified {
            get {
                return this.frameCountFieldSpecified;
            }
            set {
                this.frameCountFieldSpecified = value;
            }
        }

        internal bool normalised {
            get {
                return this.normalisedField;
            }
            set {
                this.normalisedField = value;
            }
        }

        internal System.Collections.Generic.List<string> normalisedValues {
            get {
                return this.normalisedValuesField;
            }
            set {
                this.normalisedValuesField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string exclude {
            get {
                return this.excludeField;
            }
            set {
                this.excludeField = value;
            }
        }
    }

    [System.SerializableAttribute()]
    public class BidMap {
        private int bidField;
        private string instanceUIDField;
        private BinaryDataAttribute bidAttributeField;
        private List<BinaryDataAttribute> sequenceMapField;

        public int bid {
            get {
                return this.bidField;
            }
            set {
                this.bidField = value;
            }
        }

        public string instanceUID {
            get {
                return this.instanceUIDField;
            }
            set {
                this.instanceUIDField = value;
            }
        }

        public BinaryDataAttribute bidAttribute {
            get {
                return this.bidAttributeField;
            }
            set {
                this.bidAttributeField = value;
            }
        }

        public List<BinaryDataAttribute> sequenceMap {
            get {
                return this.sequenceMapField;
            }
            set {
                this.sequenceMapField = value;
            }
        }

        public override string ToString() {
            string SeqMap = string.Empty;
            if (sequenceMap != null) {
                sequenceMap.ForEach(B => SeqMap += B.ToString());
            }
            if (SeqMap != string.Empty) {
                SeqMap += ":";
            }
            return string.Format("{0}:{1}:{2}{3}", bid, instanceUID, SeqMap, bidAttribute);
        }
    }

    [System.SerializableAttribute()]
    public class BinaryDataAttribute {
        private string groupField;
        private string elementField;
        private string sequenceLevelField;
        private string itemNumberField;

        public BinaryDataAttribute() {
        }
        
        public BinaryDataAttribute(ushort Group, ushort Element, object AttributeIndex) {
            group = string.Format("{0:X4}", Group);
            element = string.Format("{0:X4}", Element);
            itemNumber = AttributeIndex.ToString();
        }

        public BinaryDataAttribute(ushort Group, ushort Element, int SequenceLevel, object AttributeIndex) : this(Group, Element, AttributeIndex) {
            sequenceLevel = (SequenceLevel+1).ToString();
        }

        public string group {
            get {
                return this.groupField;
            }
            set {
                this.groupField = value;
            }
        }
        
        public string element {
            get {
                return this.elementField;
            }
            set {
                this.elementField = value;
            }
        }

        public string sequenceLevel {
            get {
                return this.sequenceLevelField;
            }
            set {
                this.sequenceLevelField = value;
            }
        }
        
        public string itemNumber {
            get {
                return this.itemNumberField;
            }
            set {
                this.itemNumberField = value;
            }
        }

        public override string ToString() {
            return string.Format("{0:X4}{1:X4}",group,element);
        }
    }

    [System.SerializableAttribute()]
    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://medical.nema.org/mint")]
    public class InstanceType {
        private System.Collections.Generic.List<AttrType> attributesField;
        private string sopInstanceUIDField;
        private string transferSyntaxUIDField;
        private string excludeField;

        [System.Xml.Serialization.XmlArrayItemAttribute("attr", typeof(AttrType), IsNullable=false)]
        public System.Collections.Generic.List<AttrType> Attributes {
            get {
                return this.attributesField;
            }
            set {
                this.attributesField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string sopInstanceUID {
            get {
                return this.sopInstanceUIDField;
            }
            set {
                this.sopInstanceUIDField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string transferSyntaxUID {
            get {
                return this.transferSyntaxUIDField;
            }
            set {
                this.transferSyntaxUIDField = value;
            }
        }

        [System.Xml.Serialization.XmlAttributeAttribute()]
        public string exclude {
            get {
                return this.excludeField;
            }
            set {
                this.excludeField = value;
            }
        }
    }

    [System.Xml.Serialization.XmlTypeAttribute(Namespace="http://medical.nema.org/mint")]
    public class ItemType : AttributesType {
    }
}
