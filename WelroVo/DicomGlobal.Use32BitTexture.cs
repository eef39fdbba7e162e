namespace WelroVo
{
	public static partial class DicomGlobal
	{
		/// <summary>
		/// This field is static, so the setting is shared by every image in the process.
		/// </summary>
		private static bool use32BitArray;

		public static bool Use32BitTexture {
			get { return use32BitArray; }
			set { use32BitArray = value; }
		}
	}
}
