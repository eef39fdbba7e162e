/*
 * Records a position as an attribute plus an index, taking the attribute's data set once at
 * construction; only code in this assembly can create or move one.
 */
namespace WelroVo
{
	public class ItemLocation
	{
		public DicomDataSet DataSet
		{
			get
			{
				return this.dataSet;
			}
			internal set
			{
				this.dataSet = value;
			}
		}

		public int Index
		{
			get
			{
				return this.index;
			}
			internal set
			{
				this.index = value;
			}
		}

		public DicomAttribute Attribute
		{
			get
			{
				return this.attribute;
			}
			internal set
			{
				this.attribute = value;
			}
		}

		internal ItemLocation(DicomAttribute attribute, int index)
		{
			this.Attribute = attribute;
			this.DataSet = attribute.DataSet;
			this.Index = index;
		}

		internal ItemLocation CloneLocation()
		{
			// Shallow copy: the clone shares the same attribute and data set objects.
			return this.MemberwiseClone() as ItemLocation;
		}

		private DicomDataSet dataSet;

		private int index;

		private DicomAttribute attribute;
	}
}
