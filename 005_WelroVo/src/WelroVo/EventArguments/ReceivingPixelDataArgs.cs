/*
 * Hands a handler the association and data set of pixel data being received, and lets it save that
 * data set to a file.
 */
namespace WelroVo.EventArguments
{
	public class ReceivingPixelDataArgs
	{
		private readonly DicomAssociation association;
		private readonly DicomDataSet dataSet;

		internal ReceivingPixelDataArgs(DicomAssociation association, DicomDataSet dataSet)
		{
			this.association = association;
			this.dataSet = dataSet;
		}

		public DicomAssociation Association
		{
			get { return association; }
		}

		public DicomDataSet Dataset
		{
			get { return dataSet; }
		}

		/// <summary>
		/// Only the data set is written; the association is not used here.
		/// </summary>
		public void ReceiveToDisk(string FileName)
		{
			Dataset.SaveToFile(FileName);
		}
	}
}
