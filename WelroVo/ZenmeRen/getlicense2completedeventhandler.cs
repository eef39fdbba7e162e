namespace WelroVo.ZenmeRen
{
    using System.CodeDom.Compiler;


    /// <remarks/>
    [GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
    public delegate void GetLicense2CompletedEventHandler(object sender, GetLicense2CompletedEventArgs e);
}
