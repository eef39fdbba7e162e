using System.Collections.Generic;
using System.Linq;
using WelroVo.Enums;

namespace WelroVo.DicomWeb
{
    /// <summary>
    /// Query string values, QIDO/WADO level names and the media types and transfer syntaxes that
    /// the DICOMweb server offers.
    /// </summary>
    internal static class ContentTypeProvider
    {
        private static readonly string[] uncompressedSyntaxes =
        {
            "1.2.840.10008.1.2.1", "1.2.840.10008.1.2"
        };

        private static readonly string[] compressedSyntaxes =
        {
            "1.2.840.10008.1.2.4.50", "1.2.840.10008.1.2.4.51", "1.2.840.10008.1.2.4.57", "1.2.840.10008.1.2.4.70",
            "1.2.840.10008.1.2.4.80", "1.2.840.10008.1.2.4.81", "1.2.840.10008.1.2.4.90", "1.2.840.10008.1.2.4.91",
            "1.2.840.10008.1.2.5"
        };

        /// <summary>
        /// The first value of the named parameter as an integer, or defaultValue when it is absent
        /// or not a number.
        /// </summary>
        internal static int GetValue(List<KeyValuePair<string, string>> queryStrings, string name, int defaultValue)
        {
            int value;
            string text = queryStrings.FirstOrDefault(pair => pair.Key == name).Value;
            return int.TryParse(text, out value) ? value : defaultValue;
        }

        /// <summary>
        /// The level of a WADO route value ("studies", "series", "instances" or "frames").
        /// </summary>
        internal static QueryLevel Convert(string level)
        {
            switch (level)
            {
                case "studies": return QueryLevel.STUDY;
                case "series": return QueryLevel.SERIES;
                case "instances": return QueryLevel.IMAGE;
                case "frames": return QueryLevel.FRAME;
                default: return QueryLevel.NONE;
            }
        }

        /// <summary>
        /// The QIDO resource name of a level.
        /// </summary>
        internal static string ToQidoString(this QueryLevel level)
        {
            switch (level)
            {
                case QueryLevel.PATIENT: return "patients";
                case QueryLevel.STUDY: return "studies";
                case QueryLevel.SERIES: return "series";
                default: return "instances";
            }
        }

        /// <summary>
        /// The transfer syntaxes in which data sets are offered, Explicit VR Little Endian first.
        /// </summary>
        internal static IEnumerable<string> DataSetMediaTypes(bool compressed, bool uncompressed)
        {
            var syntaxes = new List<string>();
            if (uncompressed)
                syntaxes.AddRange(uncompressedSyntaxes);
            if (compressed)
                syntaxes.AddRange(compressedSyntaxes);
            return syntaxes;
        }

        /// <summary>
        /// The content types of bulk data parts.
        /// </summary>
        internal static ContentTypeList BulkDataTypes()
        {
            return new ContentTypeList(ContentTypes.OctetStream);
        }

        /// <summary>
        /// The rendered media types of a data set: its own document type for an encapsulated
        /// document, otherwise images, and video too when it has several frames.
        /// </summary>
        internal static List<string> GetMediaTypes(DicomDataSet dataSet)
        {
            if (dataSet[Keyword.EncapsulatedDocument].ExistsWithValue)
                return new List<string> { dataSet[Keyword.MIMETypeOfEncapsulatedDocument].ToString().ToLower() == "text/xml" ? "text/xml" : "application/pdf" };
            var types = new List<string> { "image/jpeg", "image/png", "image/gif" };
            if (dataSet.FrameCount > 1)
            {
                types.Add("video/mpeg");
                types.Add("video/mp4");
            }
            return types;
        }
    }
}
