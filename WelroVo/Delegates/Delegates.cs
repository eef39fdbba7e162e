/*
 * Declares the public delegate types for the library's events and callbacks. Most follow the .NET
 * event shape of a sender object plus an arguments class. ChangeUidHandler,
 * LicenseExpirationHandler, LogHandler, PSLabelCreatedHandler and StatusUpdateHandler carry no
 * sender. Several return a value to the caller: GetUrlHandler and RetrieveLicenseHandler return a
 * string, MakeControlHandler a Control, StoreLicenseHandler and UserSmoothingHandler a bool, and
 * the two TLS delegates a Stream.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using System.Net.Sockets;
using System.IO;
using WelroVo.EventArguments;
using WelroVo.Internal;
using WelroVo.Enums;

namespace WelroVo.Delegates
{
    public delegate void AssociationClosedHandler(object Sender, AssociationClosedArgs e);
    public delegate void AssociationRequestHandler(object Sender, AssociationRequestArgs e);
    public delegate void ChangeUidHandler(ChangeUidArgs e);
    public delegate void DataChangedHandler(object Sender);
    public delegate void DisplayChangedHandler(object Sender, Region Area);
    public delegate void DrawExceptionHandler(object Sender, DrawExceptionArgs e);
    /// <summary>
    /// Handlers get both the standard WinForms paint arguments and the library's own
    /// DrawStartEventArgs in one call.
    /// </summary>
    public delegate void DrawStartHandler(object Sender, PaintEventArgs e, DrawStartEventArgs DrawStartArgs);
    public delegate void ErrorReceivedHandler(object Sender, ErrorReceivedArgs e);
    public delegate string GetUrlHandler(DicomDataSet DataSet);
    public delegate void InfoMessageHandler(object Sender, InfoMessageArgs e);
    public delegate void InstanceReceivedHandler(object Sender, InstanceReceivedArgs e);
    public delegate void LabelChangedHandler(object Sender, DicomLabel label);
    public delegate void LicenseExpirationHandler(TimeSpan remaining);
    public delegate void LogHandler(LogEventArgs e);
    public delegate Control MakeControlHandler(MakeControlArgs e);
    public delegate void N_Event_ReportHandler(object Sender, N_Event_ReportArgs e);
    public delegate void NormalisedReceivedHandler(object Sender, NormalisedReceivedArgs e);
    public delegate void PSLabelCreatedHandler(PSLabelCreatedArgs args);
    public delegate void PositionChangedHandler(object Sender, DicomImage Image);
    /// <summary>
    /// .NET Delegate for a query (C-Find) has been received.
    /// </summary>
    public delegate void QueryReceivedHandler(object Sender, QueryReceivedArgs e);
    public delegate void ReceivingPixelDataHandler(object Sender, ReceivingPixelDataArgs e);
    public delegate void ResponseReceivedHandler(object Sender, ResponseReceivedArgs e);
    public delegate string RetrieveLicenseHandler();
    /// <summary>
    /// Callback function to receive status updates for all progressivley downloaded data sets.
    /// </summary>
    public delegate void StatusUpdateHandler(DicomDataSet DataSet, PixelRequest Request, ProgressiveStatus Status);
    public delegate bool StoreLicenseHandler(string LicenseToken);
    /// <summary>
    /// Takes the encrypted stream of an incoming connection, the remote address and the local port,
    /// and returns a Stream, so a handler can hand back a wrapper around it.
    /// </summary>
    public delegate Stream TlsAcceptor(Stream EncryptedStream, string RemoteAddress, int LocalPort);
    /// <summary>
    /// Outgoing counterpart of TlsAcceptor: gets the clear-text stream with the remote address and
    /// port, and likewise returns a Stream.
    /// </summary>
    public delegate Stream TlsInitiator(Stream ClearTextStream, string RemoteAddress, int RemotePort);
    public delegate bool UserSmoothingHandler(UserSmoothingArgs e);
    public delegate void VerifyReceivedHandler(object Sender, VerifyReceivedArgs e);

}
