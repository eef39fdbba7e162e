/*
 * Whether a retrieve is Full, the default zero, or omits bulk data.
 */
namespace WelroVo.Enums
{
    public enum RetrieveType
    {
        Full = 0,
        NoBulkData = 1
    }
}
