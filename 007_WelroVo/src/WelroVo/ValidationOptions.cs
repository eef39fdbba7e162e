/*
 * Holds six independent validation switches and offers three preset combinations. Equality and
 * hashing are value-based over all six flags, so two separately built instances with the same
 * switches compare equal.
 */
namespace WelroVo
{
    public class ValidationOptions
    {
        /// <summary>
        /// Returns a fresh instance on every call, so changing the result never alters later
        /// presets.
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

        /// <summary>
        /// Turns on only ForQuery; every other switch is off.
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
            get { return this.dataLength; }
            set { this.dataLength = value; }
        }

        public bool Detailed
        {
            get { return this.detailed; }
            set { this.detailed = value; }
        }

        public bool ForQuery
        {
            get { return this.forQuery; }
            set { this.forQuery = value; }
        }

        public bool CharacterSet
        {
            get { return this.characterSet; }
            set { this.characterSet = value; }
        }

        public bool PrivateAttributes
        {
            get { return this.privateAttributes; }
            set { this.privateAttributes = value; }
        }

        public bool PrivateSequences
        {
            get { return this.privateSequences; }
            set { this.privateSequences = value; }
        }

        /// <summary>
        /// Compares all six flags. A null argument or a non-ValidationOptions argument gives false,
        /// while a subclass instance can still match.
        /// </summary>
        public override bool Equals(object other)
        {
            ValidationOptions validationOptions = other as ValidationOptions;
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
        /// Folds the six flag hashes in order with xor and a multiply by 397. A bool hashes to 1 or
        /// 0, so all-false gives 0. Products can wrap in an unchecked context, and the result stays
        /// consistent with Equals because it uses the same flags.
        /// </summary>
        public override int GetHashCode()
        {
            int num = this.DataLength.GetHashCode() * 397;
            int num2 = (num ^ this.Detailed.GetHashCode()) * 397;
            int num3 = (num2 ^ this.ForQuery.GetHashCode()) * 397;
            int num4 = (num3 ^ this.CharacterSet.GetHashCode()) * 397;
            int num5 = (num4 ^ this.PrivateAttributes.GetHashCode()) * 397;
            return num5 ^ this.PrivateSequences.GetHashCode();
        }

        /// <summary>
        /// A plain new instance starts with DataLength and Detailed on and the rest off, which
        /// differs from both None and All.
        /// </summary>
        private bool dataLength = true;
        private bool detailed = true;
        private bool forQuery;
        private bool characterSet;
        private bool privateAttributes;
        private bool privateSequences;
    }
}
