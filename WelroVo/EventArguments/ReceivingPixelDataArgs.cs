/*
 * Hands an event handler the association and the data set being received, with two helpers that
 * forward that data set to its own SaveToFile or SaveToStream.
 */
using System.IO;

namespace WelroVo.EventArguments
{
    public class ReceivingPixelDataArgs
    {
        private readonly DicomAssociation association;
        private readonly DicomDataSet dataSet;

        /// <summary>
        /// Only this assembly can construct it, and both references are fixed once construction
        /// finishes.
        /// </summary>
        internal ReceivingPixelDataArgs(DicomAssociation association, DicomDataSet dataSet)
        {
            this.association = association;
            this.dataSet = dataSet;
        }

        public DicomAssociation Association
        {
            get
            {
                return this.association;
            }
        }

        public DicomDataSet Dataset
        {
            get
            {
                return this.dataSet;
            }
        }

        public void ReceiveToDisk(string FileName)
        {
            this.Dataset.SaveToFile(FileName);
        }

        public void ReceiveToStream(Stream stream)
        {
            this.Dataset.SaveToStream(stream);
        }
    }
}
