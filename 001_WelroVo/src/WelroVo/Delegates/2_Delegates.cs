using WelroVo.EventArguments;
using WelroVo.Structures;
using System;
using System.ComponentModel;
using System.Windows.Forms;
using WelroVo.Internal;
using WelroVo.Enums;

namespace WelroVo.Delegates
{
	/// <summary>
	/// This Hander Allows Conditioning Of Progressive
    /// DownLoading Of JP2K And JLS Files
    /// </summary>
    /// <param name="DataSet">The relevant Dataset</param>
	public delegate string GetUrlHandler(DicomDataSet DataSet);
	/// <summary>
	/// Internal Documentaion
	/// </summary>
	/// <param name="Request">Internal Documentaion</param>
	/// <param name="Status">Internal Documentaion</param>
	public delegate void StatusUpdateHandler(DicomDataSet DataSet, PixelRequest Request, ProgressiveStatus Status);

    /// <summary>
    /// This Event is fired whenever WelroVo .NET needs to query the programmer
    /// for The licensekey. If you wish to provide back the key, simply return the key
    /// value.
    /// </summary>
	public delegate string RetrieveLicenseHandler();

    /// <summary>
    /// This Event Occurs when ever WelroVo .NET needs to Save the License Key
    /// to Registry, or other Source.
    /// </summary>
    /// <param name="LicenseToken">The License Key Token</param>
	public delegate bool StoreLicenseHandler(string LicenseToken);

    /// <summary>
    /// This Event allows you to determine how smoothed images are drawn.
    /// </summary>
	public delegate bool UserSmoothingHandler(UserSmoothingArgs e);

	/// <summary>
	/// This Handler Simply Provides License Epiration Feedback
    /// <param name="remaining">This is a timespan structure indicating the amount remaining
    /// on the license</param>
    /// </summary>
	public delegate void LicenseExpirationHandler(TimeSpan remaining);

	/// <summary>
	/// Internal Documentaion
	/// </summary>
	/// <param name="Sender">Internal Documentaion</param>
	/// <param name="e">Internal Documentaion</param>
    /// <param name="DrawStartArgs">Internal Documentaion</param>
	public delegate void DrawStartHandler(Object Sender, PaintEventArgs e, DrawStartEventArgs DrawStartArgs);

	/// <summary>
	/// Debug information is passed through this event.
	/// </summary>
	/// <param name="e">Log event arguments</param>
	public delegate void LogHandler(LogEventArgs e);

	/// <summary>
	/// Internal Documentaion
	/// </summary>
	/// <param name="Sender">Internal Documentaion</param>
	/// <param name="e">Internal Documentaion</param>
	public delegate void InfoMessageHandler(Object Sender, InfoMessageArgs e);

	/// <summary>
	/// Event Handler for making a display control
	/// </summary>
	/// <param name="e">Internal Documentaion</param>
	public delegate Control MakeControlHandler( MakeControlArgs e);

    /// <summary>
    /// This Event Can Be Sent By The Server Application To Determine Matches For The Query.
    /// </summary>
    /// <param name="Sender">Internal Documentaion</param>
    /// <param name="e">Internal Documentaion</param>
	public delegate void QueryReceivedHandler(Object Sender, QueryReceivedArgs e);

    /// <summary>
    /// Event Handler for Verify NetCommunication
    /// </summary>
    /// <param name="Sender">Internal Documentaion</param>
    /// <param name="e">Internal Documentaion</param>
    public delegate void VerifyReceivedHandler(Object Sender, VerifyReceivedArgs e);

    /// <summary>
    /// This Event Is Fired Whenever Dicom Data Is Received.
    /// </summary>
    /// <param name="Sender">Sender Object</param>
    /// <param name="e">InstanceReceivedArgs</param>
    public delegate void InstanceReceivedHandler(Object Sender, InstanceReceivedArgs e);

    /// <summary>
    /// Event Handler for normalised operations
    /// </summary>
    /// <param name="Sender">Internal Documentaion</param>
    /// <param name="e">Internal Documentaion</param>
    public delegate void NormalisedReceivedHandler(Object Sender, NormalisedReceivedArgs e);



    /// <summary>
    /// Event Handler for N-EVENT-REPORT Operations
    /// </summary>
    /// <param name="Sender">Internal Documentaion</param>
    /// <param name="e">Internal Documentaion</param>
    public delegate void N_Event_ReportHandler(Object Sender, N_Event_ReportArgs e);

    /// <summary>
    /// Gives Feedback On Status Of Pixel Data being received.
    /// </summary>
    /// <param name="Sender">Sender Object</param>
    /// <param name="e">ReceivingPixelDataArgs</param>
    public delegate void ReceivingPixelDataHandler(Object Sender, ReceivingPixelDataArgs e);

    /// <summary>
    /// Event Handler for received responses
    /// </summary>
    /// <param name="Sender">Sender Object</param>
    /// <param name="e">ResponseReceivedArgs</param>
	public delegate void ResponseReceivedHandler(Object Sender, ResponseReceivedArgs e);

    /// <summary>
    /// Fired If The Server Receives An Error From The PDU Decode Routines
    /// </summary>
    /// <param name="Sender">Sender Object</param>
    /// <param name="e">ErrorReceivedArgs</param>
    public delegate void ErrorReceivedHandler(Object Sender, ErrorReceivedArgs e);

    /// <summary>
    /// Fired when the position of an image changes
    /// </summary>
    /// <param name="Image">The Image Affected</param>
	public delegate void PositionChangedHandler(Object Sender, DicomImage Image);

    /// <summary>
    /// Fired when a DICOM Label Changes
    /// </summary>
    /// <param name="label">The Label Affected</param>
    /// <param name="rectangle">The Rect Positioned at</param>
	public delegate void LabelChangedHandler(Object Sender,DicomLabel label,System.Drawing.RectangleF rectangle);
}
