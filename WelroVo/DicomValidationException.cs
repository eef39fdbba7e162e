using System;
using System.Collections.Generic;

namespace WelroVo
{
    /// <summary>
    /// Exception used to report that an attribute is invalid or not correct.
    /// </summary>
    public class DicomValidationException : DicomException
    {
        private DicomAttribute attribute;
        private List<ItemLocation> path;

        /// <summary>
        /// All constructors differ only in the message arguments passed to the base class; each
        /// records the attribute and its location the same way.
        /// </summary>
        internal DicomValidationException(int resourceId, DicomAttribute attribute, Stack<ItemLocation> path, int listIndex)
            : base(resourceId)
        {
            SetAttribute(attribute, path, listIndex);
        }

        internal DicomValidationException(int resourceId, string extraInfo, DicomAttribute attribute, Stack<ItemLocation> path, int listIndex)
            : base(resourceId, extraInfo)
        {
            SetAttribute(attribute, path, listIndex);
        }

        internal DicomValidationException(int resourceId, int extraInfoValue1, int extraInfoValue2, string extraInfoText, DicomAttribute attribute, Stack<ItemLocation> path, int listIndex)
            : base(resourceId, extraInfoValue1, extraInfoValue2, extraInfoText)
        {
            SetAttribute(attribute, path, listIndex);
        }

        internal DicomValidationException(int resourceId, int extraInfoValue1, int extraInfoValue2, int extraInfoValue3, string extraInfoText, DicomAttribute attribute, Stack<ItemLocation> path, int listIndex)
            : base(resourceId, extraInfoValue1, extraInfoValue2, extraInfoValue3, extraInfoText)
        {
            SetAttribute(attribute, path, listIndex);
        }

        internal DicomValidationException(int resourceId, string localisingInfo, string exceptionCode, DicomAttribute attribute, Stack<ItemLocation> path, int listIndex)
            : base(resourceId, localisingInfo, exceptionCode)
        {
            SetAttribute(attribute, path, listIndex);
        }

        internal DicomValidationException(int resourceId, string localisingInfo, string extraInfo, string exceptionCode, DicomAttribute attribute, Stack<ItemLocation> path, int listIndex)
            : base(resourceId, localisingInfo, extraInfo, exceptionCode)
        {
            SetAttribute(attribute, path, listIndex);
        }

        /// <summary>
        /// Gets the DicomAttribute that is causing the exception.
        /// </summary>
        public DicomAttribute Attribute
        {
            get
            {
                return attribute;
            }
            internal set
            {
                attribute = value;
            }
        }

        /// <summary>
        /// Gets the path to the Attribute that is causing the exception.
        /// </summary>
        public List<ItemLocation> Path
        {
            get
            {
                return path;
            }
            internal set
            {
                path = value;
            }
        }

        /// <summary>
        /// Gets the DataSet that contains the validation error.
        /// </summary>
        public DicomDataSet DataSet
        {
            get
            {
                // Group, Element and DataSet all dereference Attribute, so they throw if the
                // exception was built or later set with a null attribute.
                return Attribute.DataSet;
            }
        }

        /// <summary>
        /// Gets the Group value of the attribute that contains the validation error.
        /// </summary>
        public int Group
        {
            get
            {
                return Attribute.Group;
            }
        }

        /// <summary>
        /// Gets the Element value of the attribute that contains the validation error.
        /// </summary>
        public int Element
        {
            get
            {
                return Attribute.Element;
            }
        }

        private void SetAttribute(DicomAttribute attribute, Stack<ItemLocation> path, int listIndex)
        {
            Attribute = attribute;
            SetPath(path);
            // The attribute itself is appended after the cloned enclosing path, so the last entry
            // always locates the faulty attribute and listIndex identifies which item or value
            // within it.
            Path.Add(new ItemLocation(attribute, listIndex));
        }

        private void SetPath(Stack<ItemLocation> path)
        {
            // A new list is created for every exception, so separate exceptions never share one
            // path list.
            Path = new List<ItemLocation>();

            // Enumerating a Stack yields the most recently pushed location first, so each
            // location is inserted at the front and the list runs outermost first.
            foreach (ItemLocation itemLocation in path)
            {
                // Each location is cloned so that later pushes, pops or changes to the caller's
                // stack during validation do not alter the path recorded in this exception.
                Path.Insert(0, itemLocation.CloneLocation());
            }
        }
    }
}
