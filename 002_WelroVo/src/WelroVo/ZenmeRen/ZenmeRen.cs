namespace WelroVo.ZenmeRen {
    using System.Xml.Serialization;
    using System.Security.Permissions;
    using System.Web.Services;
    using System.Web.Services.Protocols;
    using System.ServiceModel;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
    public delegate void RemoveLicenseCompletedEventHandler(object sender, RemoveLicenseCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
    public delegate void LicenseDiagnosticCompletedEventHandler(object sender, LicenseDiagnosticCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
    public delegate void SignHashStringCompletedEventHandler(object sender, SignHashStringCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
    public delegate void SignHashBytesCompletedEventHandler(object sender, SignHashBytesCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
    public delegate void SignExecutableCompletedEventHandler(object sender, SignExecutableCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
    public delegate void GetLicenseCompletedEventHandler(object sender, GetLicenseCompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
    public delegate void GetLicense2CompletedEventHandler(object sender, GetLicense2CompletedEventArgs e);
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
    public delegate void RamLicenseCompletedEventHandler(object sender, RamLicenseCompletedEventArgs e);

    internal enum LicenseActivationMethod
    {
        Online_Dialog = 0,
        Online_SourceCode,
        Offline,
        ReActivateOnline_SourceCode,
        ReActivateOnline_Dialog
    }
}
