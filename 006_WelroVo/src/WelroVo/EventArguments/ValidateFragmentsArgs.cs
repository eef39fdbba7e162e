/*
 * Holds an encapsulated pixel data view as a basic offset table plus nested lists of fragment
 * streams. It also holds a Modified flag and the owning data set.
 */
using System.Collections.Generic;
using System.IO;

namespace WelroVo.EventArguments
{
    public class ValidateFragmentsArgs
    {
        /// <summary>
        /// The setters below store the value they are given unchanged and perform no checks, so
        /// null is allowed.
        /// </summary>
        private uint[] basicOffsetTable;
        private List<List<Stream>> fragments;
        private bool modified;
        private DicomDataSet dataSet;
        public uint[] BasicOffsetTable
        {
            get
            {
                return this.basicOffsetTable;
            }
            set
            {
                this.basicOffsetTable = value;
            }
        }
        /// <summary>
        /// Each inner list groups fragment streams; the outer list holds those groups.
        /// </summary>
        public List<List<Stream>> Fragments
        {
            get
            {
                return this.fragments;
            }
            set
            {
                this.fragments = value;
            }
        }
        public bool Modified
        {
            get
            {
                return this.modified;
            }
            set
            {
                this.modified = value;
            }
        }
        public DicomDataSet DataSet
        {
            get
            {
                return this.dataSet;
            }
            // The internal setter lets only code in this assembly attach the data set. Outside
            // code can read it but not replace it.
            internal set
            {
                this.dataSet = value;
            }
        }
    }
}
