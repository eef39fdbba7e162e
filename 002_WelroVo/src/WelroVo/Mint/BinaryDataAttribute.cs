/*
 * Holds one binary attribute's tag, item number and optional nesting level as text. Both
 * constructors turn the numeric tag into four-digit uppercase hex strings, and the parameterless
 * one leaves every field null for serializers. ToString joins group and element into one tag
 * string.
 */
namespace WelroVo.Mint;

[System.SerializableAttribute()]
public class BinaryDataAttribute {
    public BinaryDataAttribute() { }
    /// <summary>
    /// Group and Element become exactly four uppercase hex digits because a ushort never exceeds
    /// FFFF; for example, 0x0010 and 0x0020 give "0010" and "0020". A null AttributeIndex throws
    /// when ToString is called on it.
    /// </summary>
    public BinaryDataAttribute(ushort Group, ushort Element, object AttributeIndex) {
        this.group = string.Format("{0:X4}", Group);
        this.element = string.Format("{0:X4}", Element);
        this.itemNumber = AttributeIndex.ToString();
    }
    public BinaryDataAttribute(ushort Group, ushort Element, int SequenceLevel, object AttributeIndex) : this(Group, Element, AttributeIndex) {
        // The stored level is one higher than the argument, so a top-level SequenceLevel of 0 is
        // saved as "1".
        this.sequenceLevel = (SequenceLevel + 1).ToString();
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

    private string groupField;

    private string elementField;

    private string sequenceLevelField;

    private string itemNumberField;

    public override string ToString() {
        // group and element are strings, and strings ignore the X4 specifier, so they are joined
        // as they stand: "0010" and "0020" give "00100020".
        return string.Format("{0:X4}{1:X4}", group, element);
    }
}
