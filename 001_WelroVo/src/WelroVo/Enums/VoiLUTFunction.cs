/*
 * Picks one of two VOI LUT functions: Linear at zero, or Sigmoid.
 */
namespace WelroVo.Enums {
	public enum VoiLUTFunction
	{
		Linear						= 0,
		Sigmoid						= 1
	}
}
