/*
 * Adds to the DICOM exception the attribute that failed validation and its location as a path of
 * item locations. Each constructor passes the code and message arguments to the base, which
 * formats and logs the message. It then calls SetLocation, which copies the caller's location
 * stack into a new list and adds a last entry for the attribute and item index. DataSet, Group and
 * Element all read through the stored attribute.
 */
using System;
using System.Collections.Generic;

namespace WelroVo
{
    /// <summary>
    /// Represents an error that occurred during attribute or file validation.
    /// </summary>
    public class DicomValidationException : DicomException
    {
        /// <summary>
        /// Set only by SetLocation. DataSet, Group and Element dereference it, so if it is null
        /// those getters throw NullReferenceException.
        /// </summary>
        private DicomAttribute attribute;
        /// <summary>
        /// A new list for each exception, so later pushes or pops on the validator's stack leave
        /// the recorded path as it was.
        /// </summary>
        private List<ItemLocation> path;
        
        /// <summary>
        /// Gets the attribute in error.
        /// </summary>
        public DicomAttribute Attribute
        {
            get {return this.attribute;}
            internal set {this.attribute = value;}
        }

        /// <summary>
        /// Gets the location of the attribute in error.
        /// </summary>
        public List<ItemLocation> Path
        {
            get {return this.path;}
            internal set {this.path = value;}
        }

        /// <summary>
        /// Returns the dataset containing the attribute in error.
        /// </summary>
        public DicomDataSet DataSet
        {
            get {return this.Attribute.parentDataSet;}
        }

        /// <summary>
        /// Returns the group number of the attribute in error.
        /// </summary>
        public int Group
        {
            get {return this.Attribute.Group;}
        }

        /// <summary>
        /// Returns the element number of the attribute in error.
        /// </summary>
        public int Element
        {
            get {return this.Attribute.Element;}
        }

        internal DicomValidationException(int code, DicomAttribute attribute, Stack<ItemLocation> locations, int itemIndex) : base(code)
        {
            // Runs after the base constructor has already logged the message, so the logged text
            // carries no attribute or path.
            this.SetLocation(attribute, locations, itemIndex);
        }

        internal DicomValidationException(int code, string arg1, DicomAttribute attribute, Stack<ItemLocation> locations, int itemIndex) : base(code, arg1)
        {
            this.SetLocation(attribute, locations, itemIndex);
        }

        internal DicomValidationException(int code, int arg1, int arg2, string detail, DicomAttribute attribute, Stack<ItemLocation> locations, int itemIndex) : base(code, arg1, arg2, detail)
        {
            this.SetLocation(attribute, locations, itemIndex);
        }

        internal DicomValidationException(int code, int arg1, int arg2, int arg3, string detail, DicomAttribute attribute, Stack<ItemLocation> locations, int itemIndex) : base(code, arg1, arg2, arg3, detail)
        {
            this.SetLocation(attribute, locations, itemIndex);
        }

        internal DicomValidationException(int code, string arg1, string arg2, DicomAttribute attribute, Stack<ItemLocation> locations, int itemIndex) : base(code, arg1, arg2)
        {
            this.SetLocation(attribute, locations, itemIndex);
        }
        
        internal DicomValidationException(int code, string arg1, string arg2, string arg3, DicomAttribute attribute, Stack<ItemLocation> locations, int itemIndex) : base(code, arg1, arg2, arg3)
        {
            this.SetLocation(attribute, locations, itemIndex);
        }

        private void SetLocation(DicomAttribute attribute, Stack<ItemLocation> locations, int itemIndex)
        {
            this.Attribute = attribute;
            this.CopyPath(locations);
            // The failing attribute's own entry goes last, after the copied locations: a stack of
            // two locations gives a path of three entries.
            this.Path.Add(new ItemLocation(attribute, itemIndex));
        }

        private void CopyPath(Stack<ItemLocation> locations)
        {
            // Replaces any earlier path rather than adding to it.
            this.Path = new List<ItemLocation>();
            // Stack<T> enumerates from the most recently pushed item to the oldest, so the list
            // holds the locations in that order. Each entry is the result of Clone, not the
            // caller's instance.
            foreach (ItemLocation il in locations)
                this.Path.Add(il.Clone());
        }
    }
}
