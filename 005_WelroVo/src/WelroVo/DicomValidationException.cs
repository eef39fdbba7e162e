namespace WelroVo
{
    using System;
    using System.Collections.Generic;

    /// <summary>Provides the exception that is thrown when there is an attempt to create an
    /// invalid DICOM data set or to <b>Validate</b> a data set and find that it is not valid.</summary>
    /// <remarks>This class has the same members that are in the <b>DicomException</b> class with
    /// additional members that describe where an error has occurred in a data set. The
    /// <b>Attribute</b> is the top level attribute that contains the error. The <b>Path</b>
    /// describes the path to an attribute that contains an error.</remarks>
    public class DicomValidationException : DicomException
    {
        #region Fields

        private DicomAttribute attribute;
        private List<ItemLocation> path;

        #endregion

        #region Constructors

        /// <summary>
        /// Every constructor passes its error details to the base exception and then records the
        /// attribute and path in the same way.
        /// </summary>
        internal DicomValidationException(int errorNumber, DicomAttribute attribute,
            Stack<ItemLocation> path, int index) : base(errorNumber)
        {
            SetMembers(attribute, path, index);
        }

        internal DicomValidationException(int errorNumber, string message, DicomAttribute attribute,
            Stack<ItemLocation> path, int index) : base(errorNumber, message)
        {
            SetMembers(attribute, path, index);
        }

        internal DicomValidationException(int errorNumber, int intArg, int intArg2, string message,
            DicomAttribute attribute, Stack<ItemLocation> path, int index) :
            base(errorNumber, intArg, intArg2, message)
        {
            SetMembers(attribute, path, index);
        }

        internal DicomValidationException(int errorNumber, int a, int b, int c, string message,
            DicomAttribute attribute, Stack<ItemLocation> path, int index) :
            base(errorNumber, a, b, c, message)
        {
            SetMembers(attribute, path, index);
        }

        internal DicomValidationException(int errorNumber, string stringArg, string stringArg2,
            DicomAttribute attribute, Stack<ItemLocation> path, int index) :
            base(errorNumber, stringArg, stringArg2)
        {
            SetMembers(attribute, path, index);
        }

        internal DicomValidationException(int errorNumber, string stringArg, string stringArg2,
            string stringArg3, DicomAttribute attribute, Stack<ItemLocation> path, int index) :
            base(errorNumber, stringArg, stringArg2, stringArg3)
        {
            SetMembers(attribute, path, index);
        }

        #endregion

        #region Properties

        /// <summary>The <b>Attribute</b> that contains the error.</summary>
        public DicomAttribute Attribute
        {
            get { return attribute; }
            internal set { attribute = value; }
        }

        /// <summary>Provides access to a list of data items that give
        /// the data set path to the attribute containing the error.</summary>
        public List<ItemLocation> Path
        {
            get { return path; }
            internal set { path = value; }
        }

        /// <summary>A reference to the <see cref="DicomDataSet"/> that contains the <b>Attribute</b>.</summary>
        public DicomDataSet DataSet
        {
            // Reads through Attribute, so this and the Group and Element properties fail if the
            // exception was built with a null attribute.
            get { return Attribute.dataSet; }
        }

        /// <summary>The group of the attribute.</summary>
        public new int Group
        {
            get { return Attribute.Group; }
        }

        /// <summary>The <b>Element</b> of the attribute.</summary>
        public new int Element
        {
            get { return Attribute.Element; }
        }

        #endregion

        /// <summary>
        /// The path is copied from the caller's stack, then the faulting attribute and its index
        /// are appended, so the last entry always names the attribute itself and the list is never
        /// empty.
        /// </summary>
        private void SetMembers(DicomAttribute attribute, Stack<ItemLocation> path, int index)
        {
            Attribute = attribute;
            CreatePath(path);
            Path.Add(new ItemLocation(attribute, index));
        }

        private void CreatePath(Stack<ItemLocation> path)
        {
            Path = new List<ItemLocation>();
            // Enumerating a Stack yields the most recently pushed location first, so each location
            // is inserted at the front and the list runs outermost first. Each location is cloned so later changes to the caller's stack or its
            // entries do not alter the recorded path.
            foreach (ItemLocation location in path)
                Path.Insert(0, location.Clone());
        }
    }
}
