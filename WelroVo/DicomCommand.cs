/*
 * Wraps a command data set and reads its operation from the CommandField element as an integer.
 */
using WelroVo;
using WelroVo.Enums;

internal class DicomCommand
{
	public DicomOperation Operation
	{
		get
		{
			object s = this.DataSet[Keyword.CommandField].AsInt();
			return (DicomOperation)s;
		}
	}

	public bool IsPending;

	public DicomDataSet DataSet;

	public byte Priority;
}
