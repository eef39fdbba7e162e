/*
 * Exposes the basic offset table and the nested per-frame fragment streams of encapsulated data
 * for inspection, with a Modified flag for reporting changes.
 */
using System.Collections.Generic;
using System.IO;

namespace WelroVo.EventArguments
{
	public class ValidateFragmentsArgs
	{
		private uint[] basicOffsetTable;
		private List<List<Stream>> fragments;
		private bool modified;
		private DicomDataSet dataSet;

		public uint[] BasicOffsetTable
		{
			get { return basicOffsetTable; }
			set { basicOffsetTable = value; }
		}

		public List<List<Stream>> Fragments
		{
			get { return fragments; }
			set { fragments = value; }
		}

		public bool Modified
		{
			get { return modified; }
			set { modified = value; }
		}

		/// <summary>
		/// Only library code can assign the data set; handlers can read it but cannot replace it.
		/// </summary>
		public DicomDataSet DataSet { get { return dataSet; } internal set { dataSet = value; } }
	}
}
