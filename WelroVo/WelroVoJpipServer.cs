/*
 * Declares two delegates, one taking an HttpListenerContext and one mapping a DicomDataSet to a
 * string.
 */
namespace WelroVo {
    using System.Net;

    public delegate void CheckRequestHandler(HttpListenerContext Context);
    public delegate string GetUrlHandler(DicomDataSet DataSet);
}
