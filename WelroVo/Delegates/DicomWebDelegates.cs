using System.Threading.Tasks;
using WelroVo.DicomWeb;
using WelroVo.Enums;

namespace WelroVo.Delegates
{
	public delegate void QidoReceivedDelegate(QidoEventArgs e);
	public delegate Task QidoReceivedDelegateAsync(QidoEventArgs e);
	public delegate void WadoReceivedDelegate(WadoEventArgs e);
	public delegate Task WadoReceivedDelegateAsync(WadoEventArgs e);
	public delegate void StowReceivedDelegate(StowEventArgs e);
	public delegate Task StowReceivedDelegateAsync(StowEventArgs e);
	public delegate void WorklistReceivedDelegate(WorklistEventArgs e);
	public delegate Task WorklistReceivedDelegateAsync(WorklistEventArgs e);
	/// <summary>
	/// The handler sets CustomLabelText on the arguments.
	/// </summary>
	public delegate void CustomFormatLabelTextDelegate(CustomFormatLabelTextEventArgs e);
	/// <summary>
	/// Returns the filter weights for the given mode and table size, and the kernel size in Size2D.
	/// </summary>
	public delegate SharpDX.Vector4[] CustomSmoothingFunctionDelegate(out SharpDX.Vector2 Size2D, FilterMode Mode, int Count);
	/// <summary>
	/// Returns the window width and centre for the given low and high values of a PET image.
	/// </summary>
	public delegate void CustomPETWindowingFunctionDelegate(float Low, float High, out float Width, out float Center);
	public delegate void CStoreRequestHandler(object Sender, WelroVo.EventArguments.CStoreRequestArgs e);
	public delegate void InstanceFrameReceivedHandler(object Sender, WelroVo.EventArguments.FrameReceivedArgs e);
}
