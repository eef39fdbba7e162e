/*
 * Carries replaceable label text together with its image; only code inside this assembly can set
 * the image.
 */
namespace WelroVo.Delegates
{
	public class CustomFormatLabelTextEventArgs
	{
		private string customLabelTextBey;

		public string CustomLabelText
		{
			get
			{
				return customLabelTextBey;
			}
			set
			{
				customLabelTextBey = value;
			}
		}

		private DicomImage imageBey;

		public DicomImage Image
		{
			get
			{
				return imageBey;
			}
			internal set
			{
				imageBey = value;
			}
		}
	}
}
