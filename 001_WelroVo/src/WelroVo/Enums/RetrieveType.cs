/*
 * Two retrieval choices: Full at zero, or NoBulkData at one.
 */
namespace WelroVo.Enums {
	public enum RetrieveType
	{
		Full						= 0,
		NoBulkData					= 1
	}
}
