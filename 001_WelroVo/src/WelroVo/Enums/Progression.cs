/*
‘LRCP’

Layers (L) then resolutions (R) then components (C) then the positions (P).

‘RLCP’

Resolutions then layers then components then positions.

‘RPCL’

Resolutions then positions (P) then components (C) then layers (L).

‘PCRL’

Positions then components (C) then resolutions (R) then layers.

‘CPRL’

Components then positions then resolutions then layers.
*/

namespace WelroVo.Enums {
	/// <summary>
	/// Stored in a byte; the numbers 0 to 4 follow the order of the five progression orders listed
	/// above.
	/// </summary>
	public enum Progression : byte
	{
		/// <summary>
		/// Also QualityScalable (PSNR SNR)
		/// </summary>
		LRCP						= 0,
		/// <summary>
		/// Resolutions, then layers, components and positions.
		/// </summary>
		RLCP						= 1,
		/// <summary>
		/// Also Resolution Scalable
		/// </summary>
		RPCL						= 2,
		/// <summary>
		/// Positions, then components, resolutions and layers.
		/// </summary>
		PCRL						= 3,
		/// <summary>
		/// Also Spatially Scalable
		/// </summary>
		CPRL						= 4
	};
}
