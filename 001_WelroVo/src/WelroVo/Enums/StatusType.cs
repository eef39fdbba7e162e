/*
 * Six status outcomes, numbered from Unknown at zero up to Cancel at five.
 */
namespace WelroVo.Enums {
	public enum StatusType
	{
		Unknown						= 0,
		Pending						= 1,
		Failure						= 2,
		Warning						= 3,
		Success						= 4,
		Cancel						= 5
	};
}
