using System.CodeDom.Compiler;


/// <remarks/>
[GeneratedCode("wsdl", "4.6.1055.0")]
public delegate void GetLicense2CompletedEventHandler(object sender, GetLicense2CompletedEventArgs e);

/// <remarks/>
[GeneratedCode("wsdl", "4.6.1055.0")]
public delegate void GetLicenseCompletedEventHandler(object sender, GetLicenseCompletedEventArgs e);

/// <remarks/>
[GeneratedCode("wsdl", "4.6.1055.0")]
public delegate void LicenseDiagnosticCompletedEventHandler(object sender, LicenseDiagnosticCompletedEventArgs e);

/// <remarks/>
[GeneratedCode("wsdl", "4.6.1055.0")]
public delegate void OfflineActivationCompletedEventHandler(object sender, OfflineActivationCompletedEventArgs e);
