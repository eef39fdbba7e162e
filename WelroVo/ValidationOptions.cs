/*
 * Bundles the switches that tune a validation pass: six boolean checks, a date-range flag and a
 * list of attribute keywords to skip. A fresh instance starts with data-length and detailed
 * checking on and the rest off. The static presets build a new object on every access, so editing
 * one never affects the next caller. They set only the six main flags, leaving DateRange false and
 * IgnoredAttributes an empty list.
 */
using System.Collections.Generic;
using WelroVo.Enums;

namespace WelroVo;

public class ValidationOptions
{
    private bool dataLength = true;

    private bool detailed = true;

    private bool forQuery;

    private bool characterSet;

    private bool privateAttributes;

    private bool privateSequences;

    /// <summary>
    /// Starts as an empty list so a new instance has a usable collection; the setter replaces it
    /// wholesale and accepts null.
    /// </summary>
    private List<Keyword> ignoredAttributes = new List<Keyword>();

    private bool dateRange;

    /// <summary>
    /// None differs from a plain new instance, which keeps DataLength and Detailed true; here both
    /// are forced false.
    /// </summary>
    public static ValidationOptions None
    {
        get
        {
            return new ValidationOptions
            {
                CharacterSet = false,
                DataLength = false,
                Detailed = false,
                ForQuery = false,
                PrivateAttributes = false,
                PrivateSequences = false
            };
        }
    }

    public static ValidationOptions All
    {
        get
        {
            return new ValidationOptions
            {
                CharacterSet = true,
                DataLength = true,
                Detailed = true,
                ForQuery = true,
                PrivateAttributes = true,
                PrivateSequences = true
            };
        }
    }

    public static ValidationOptions Basic
    {
        get
        {
            return new ValidationOptions
            {
                CharacterSet = true,
                DataLength = true,
                Detailed = true,
                ForQuery = false,
                PrivateAttributes = false,
                PrivateSequences = false
            };
        }
    }

    /// <summary>
    /// Query enables ForQuery alone, the complement of Basic apart from the private-element flags,
    /// which both leave off.
    /// </summary>
    public static ValidationOptions Query
    {
        get
        {
            return new ValidationOptions
            {
                CharacterSet = false,
                DataLength = false,
                Detailed = false,
                ForQuery = true,
                PrivateAttributes = false,
                PrivateSequences = false
            };
        }
    }

    public bool DataLength
    {
        get
        {
            return dataLength;
        }
        set
        {
            dataLength = value;
        }
    }

    public bool Detailed
    {
        get
        {
            return detailed;
        }
        set
        {
            detailed = value;
        }
    }

    public bool ForQuery
    {
        get
        {
            return forQuery;
        }
        set
        {
            forQuery = value;
        }
    }

    public bool CharacterSet
    {
        get
        {
            return characterSet;
        }
        set
        {
            characterSet = value;
        }
    }

    public bool PrivateAttributes
    {
        get
        {
            return privateAttributes;
        }
        set
        {
            privateAttributes = value;
        }
    }

    public bool PrivateSequences
    {
        get
        {
            return privateSequences;
        }
        set
        {
            privateSequences = value;
        }
    }

    public List<Keyword> IgnoredAttributes
    {
        get
        {
            return ignoredAttributes;
        }
        set
        {
            ignoredAttributes = value;
        }
    }

    public bool DateRange
    {
        get
        {
            return dateRange;
        }
        set
        {
            dateRange = value;
        }
    }

    /// <summary>
    /// Equality looks only at the six main flags, so two instances that differ just in DateRange or
    /// IgnoredAttributes compare equal; null or any object that is not a ValidationOptions gives
    /// false.
    /// </summary>
    public override bool Equals(object obj)
    {
        ValidationOptions validationOptions = obj as ValidationOptions;
        if (validationOptions == null)
        {
            return false;
        }
        return DataLength == validationOptions.DataLength
            && Detailed == validationOptions.Detailed
            && ForQuery == validationOptions.ForQuery
            && CharacterSet == validationOptions.CharacterSet
            && PrivateAttributes == validationOptions.PrivateAttributes
            && PrivateSequences == validationOptions.PrivateSequences;
    }

    /// <summary>
    /// Folds the same six flags as Equals so equal instances get equal hashes; bool hashes as 1 or
    /// 0, so DataLength and Detailed both true give 397, then (397 ^ 1) * 397 = 157212, and later
    /// multiplications may wrap around in the default unchecked context.
    /// </summary>
    public override int GetHashCode()
    {
        int hash = DataLength.GetHashCode() * 397;
        hash = (hash ^ Detailed.GetHashCode()) * 397;
        hash = (hash ^ ForQuery.GetHashCode()) * 397;
        hash = (hash ^ CharacterSet.GetHashCode()) * 397;
        hash = (hash ^ PrivateAttributes.GetHashCode()) * 397;
        return hash ^ PrivateSequences.GetHashCode();
    }
}
