/*
 * Exposes a basic offset table, fragment streams grouped as a list of stream lists, and a Modified
 * flag, all settable by any caller, plus a data set that only this assembly can attach.
 */
using System.Collections.Generic;
using System.IO;

namespace WelroVo.EventArguments
{
    public class ValidateFragmentsArgs
    {
        private uint[] basicOffsetTable;
        private List<List<Stream>> fragments;
        /// <summary>
        /// Starts false, and nothing in this class sets it, so it changes only when a caller
        /// assigns Modified.
        /// </summary>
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
            // Outside handlers can read the data set but cannot replace it.
            internal set
            {
                this.dataSet = value;
            }
        }
    }
}
