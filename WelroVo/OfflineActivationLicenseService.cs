using System.Xml.Serialization;
using System.Web.Services;
using System.Web.Services.Protocols;


[System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
public delegate void OfflineActivationCompletedEventHandler(object sender, OfflineActivationCompletedEventArgs e);
[System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
public delegate void LicenseDiagnosticCompletedEventHandler(object sender, LicenseDiagnosticCompletedEventArgs e);
[System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
public delegate void GetLicenseCompletedEventHandler(object sender, GetLicenseCompletedEventArgs e);
[System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
public delegate void GetLicense2CompletedEventHandler(object sender, GetLicense2CompletedEventArgs e);
[System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
public delegate void GetActiveRamLicensesCompletedEventHandler(object sender, GetActiveRamLicensesCompletedEventArgs e);
