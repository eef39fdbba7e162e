/*
 * Three request modes; Display is zero, so it is the enum's default value.
 */
namespace WelroVo.Enums {
	public enum RequestType
	{
		Display						= 0,
		Synchronous					= 1,
		Background					= 2
	}
}
