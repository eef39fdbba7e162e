/*
 * Five internal activation methods: online by dialog or source code, offline, and online
 * re-activation.
 */
namespace WelroVo.ZenmeRen {
	internal enum LicenseActivationMethod
	{
		Online_Dialog				= 0,
		Online_SourceCode			= 1,
		Offline						= 2,
		ReActivateOnline_SourceCode = 3,
		ReActivateOnline_Dialog		= 4
	};
}
