/*
 * Holds the alphabetic, ideographic and phonetic forms of a name.
 */
namespace WelroVo.DicomWeb.Internal {
	public class JsonPersonName
	{
		public string Alphabetic { get; set; }
		public string Ideographic { get; set; }
		public string Phonetic { get; set; }
	}
}
