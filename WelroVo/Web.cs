using System.CodeDom.Compiler;

/// <remarks/>
[GeneratedCode("wsdl", "4.6.1055.0")]
public delegate void RamLicense2CompletedEventHandler(object sender, RamLicense2CompletedEventArgs e);

/// <remarks/>
[GeneratedCode("wsdl", "4.6.1055.0")]
public delegate void RamLicenseCompletedEventHandler(object sender, RamLicenseCompletedEventArgs e);

/// <remarks/>
[GeneratedCode("wsdl", "4.6.1055.0")]
public delegate void RemoveLicenseCompletedEventHandler(object sender, RemoveLicenseCompletedEventArgs e);

/// <remarks/>
[GeneratedCode("wsdl", "4.6.1055.0")]
public delegate void RemoveRAMLicenseCompletedEventHandler(object sender, RemoveRAMLicenseCompletedEventArgs e);

/// <remarks/>
[GeneratedCode("wsdl", "4.6.1055.0")]
public delegate void SignExecutableCompletedEventHandler(object sender, SignExecutableCompletedEventArgs e);

/// <remarks/>
[GeneratedCode("wsdl", "4.6.1055.0")]
public delegate void SignHashBytesCompletedEventHandler(object sender, SignHashBytesCompletedEventArgs e);

/// <remarks/>
[GeneratedCode("wsdl", "4.6.1055.0")]
public delegate void SignHashStringCompletedEventHandler(object sender, SignHashStringCompletedEventArgs e);
