/*
 * Four progress stages, numbered in order from NotStarted at zero to WholeImage.
 */
namespace WelroVo.Enums {
	public enum ProgressiveStatus
	{
		NotStarted					= 0,
		Incomplete					= 1,
		RequiredResolution			= 2,
		WholeImage					= 3
	}
}
