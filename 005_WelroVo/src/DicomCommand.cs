/*
 * Holds a command data set and reads its operation from the CommandField element.
 */
using WelroVo;
using WelroVo.Enums;

internal class DicomCommand
{
    public bool IsSet;
    public DicomDataSet DataSet;
    public byte Flags;

    public DicomOperation Operation
    {
        get { return (DicomOperation)this.DataSet[Keyword.CommandField].n(); }
    }
}
