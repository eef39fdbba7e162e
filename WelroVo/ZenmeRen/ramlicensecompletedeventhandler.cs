namespace WelroVo.ZenmeRen
{
    using System.CodeDom.Compiler;


    /// <remarks/>
    [GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
    public delegate void RamLicenseCompletedEventHandler(object sender, RamLicenseCompletedEventArgs e);
}
