#pragma warning disable 1591

using System;
using System.Web.Services;
using System.Diagnostics;
using System.Web.Services.Protocols;
using System.Xml.Serialization;


/// <remarks/>
[System.CodeDom.Compiler.GeneratedCodeAttribute("wsdl", "4.6.1055.0")]
[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.ComponentModel.DesignerCategoryAttribute("code")]
[System.Web.Services.WebServiceBindingAttribute(Name="LicenseServiceSoap", Namespace="http://licensing.example/")]
public class LicenseService : System.Web.Services.Protocols.SoapHttpClientProtocol {
    
    private System.Threading.SendOrPostCallback RemoveLicenseOperationCompleted;
    
    private System.Threading.SendOrPostCallback RamLicenseOperationCompleted;
    
    private System.Threading.SendOrPostCallback RemoveRAMLicenseOperationCompleted;
    
    private System.Threading.SendOrPostCallback RamLicense2OperationCompleted;
    
    private System.Threading.SendOrPostCallback GetLicenseOperationCompleted;
    
    private System.Threading.SendOrPostCallback GetActiveRamLicensesOperationCompleted;
    
    private System.Threading.SendOrPostCallback LicenseDiagnosticOperationCompleted;
    
    private System.Threading.SendOrPostCallback GetLicense2OperationCompleted;
    
    private System.Threading.SendOrPostCallback OfflineActivationOperationCompleted;
    
    private System.Threading.SendOrPostCallback SignExecutableOperationCompleted;
    
    private System.Threading.SendOrPostCallback SignHashStringOperationCompleted;
    
    private System.Threading.SendOrPostCallback SignHashBytesOperationCompleted;
    
    /// <remarks/>
    public LicenseService() {
        this.Url = "http://licenseserver1.example/licenseservice.asmx";
    }
    
    /// <remarks/>
    public event RemoveLicenseCompletedEventHandler RemoveLicenseCompleted;
    
    /// <remarks/>
    public event RamLicenseCompletedEventHandler RamLicenseCompleted;
    
    /// <remarks/>
    public event RemoveRAMLicenseCompletedEventHandler RemoveRAMLicenseCompleted;
    
    /// <remarks/>
    public event RamLicense2CompletedEventHandler RamLicense2Completed;
    
    /// <remarks/>
    public event GetLicenseCompletedEventHandler GetLicenseCompleted;
    
    /// <remarks/>
    public event GetActiveRamLicensesCompletedEventHandler GetActiveRamLicensesCompleted;
    
    /// <remarks/>
    public event LicenseDiagnosticCompletedEventHandler LicenseDiagnosticCompleted;
    
    /// <remarks/>
    public event GetLicense2CompletedEventHandler GetLicense2Completed;
    
    /// <remarks/>
    public event OfflineActivationCompletedEventHandler OfflineActivationCompleted;
    
    /// <remarks/>
    public event SignExecutableCompletedEventHandler SignExecutableCompleted;
    
    /// <remarks/>
    public event SignHashStringCompletedEventHandler SignHashStringCompleted;
    
    /// <remarks/>
    public event SignHashBytesCompletedEventHandler SignHashBytesCompleted;
    
    /// <remarks/>
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://licensing.example/RemoveLicense", RequestNamespace="http://licensing.example/", ResponseNamespace="http://licensing.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public string RemoveLicense(string[] Info, string CustomerInfo1, string CustomerInfo2, string Version) {
        object[] results = this.Invoke("RemoveLicense", new object[] {
                    Info,
                    CustomerInfo1,
                    CustomerInfo2,
                    Version});
        return ((string)(results[0]));
    }
    
    /// <remarks/>
    public System.IAsyncResult BeginRemoveLicense(string[] Info, string CustomerInfo1, string CustomerInfo2, string Version, System.AsyncCallback callback, object asyncState) {
        return this.BeginInvoke("RemoveLicense", new object[] {
                    Info,
                    CustomerInfo1,
                    CustomerInfo2,
                    Version}, callback, asyncState);
    }
    
    /// <remarks/>
    public string EndRemoveLicense(System.IAsyncResult asyncResult) {
        object[] results = this.EndInvoke(asyncResult);
        return ((string)(results[0]));
    }
    
    /// <remarks/>
    public void RemoveLicenseAsync(string[] Info, string CustomerInfo1, string CustomerInfo2, string Version) {
        this.RemoveLicenseAsync(Info, CustomerInfo1, CustomerInfo2, Version, null);
    }
    
    /// <remarks/>
    public void RemoveLicenseAsync(string[] Info, string CustomerInfo1, string CustomerInfo2, string Version, object userState) {
        if ((this.RemoveLicenseOperationCompleted == null)) {
            this.RemoveLicenseOperationCompleted = new System.Threading.SendOrPostCallback(this.OnRemoveLicenseOperationCompleted);
        }
        this.InvokeAsync("RemoveLicense", new object[] {
                    Info,
                    CustomerInfo1,
                    CustomerInfo2,
                    Version}, this.RemoveLicenseOperationCompleted, userState);
    }
    
    private void OnRemoveLicenseOperationCompleted(object arg) {
        if ((this.RemoveLicenseCompleted != null)) {
            System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
            this.RemoveLicenseCompleted(this, new RemoveLicenseCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
        }
    }
    
    /// <remarks/>
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://licensing.example/RamLicense", RequestNamespace="http://licensing.example/", ResponseNamespace="http://licensing.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    [return: System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
    public byte[] RamLicense(string AuthenticationKey, string UserID, string MachineID, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] log, [System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] signature, out string error) {
        object[] results = this.Invoke("RamLicense", new object[] {
                    AuthenticationKey,
                    UserID,
                    MachineID,
                    log,
                    signature});
        error = ((string)(results[1]));
        return ((byte[])(results[0]));
    }
    
    /// <remarks/>
    public System.IAsyncResult BeginRamLicense(string AuthenticationKey, string UserID, string MachineID, byte[] log, byte[] signature, System.AsyncCallback callback, object asyncState) {
        return this.BeginInvoke("RamLicense", new object[] {
                    AuthenticationKey,
                    UserID,
                    MachineID,
                    log,
                    signature}, callback, asyncState);
    }
    
    /// <remarks/>
    public byte[] EndRamLicense(System.IAsyncResult asyncResult, out string error) {
        object[] results = this.EndInvoke(asyncResult);
        error = ((string)(results[1]));
        return ((byte[])(results[0]));
    }
    
    /// <remarks/>
    public void RamLicenseAsync(string AuthenticationKey, string UserID, string MachineID, byte[] log, byte[] signature) {
        this.RamLicenseAsync(AuthenticationKey, UserID, MachineID, log, signature, null);
    }
    
    /// <remarks/>
    public void RamLicenseAsync(string AuthenticationKey, string UserID, string MachineID, byte[] log, byte[] signature, object userState) {
        if ((this.RamLicenseOperationCompleted == null)) {
            this.RamLicenseOperationCompleted = new System.Threading.SendOrPostCallback(this.OnRamLicenseOperationCompleted);
        }
        this.InvokeAsync("RamLicense", new object[] {
                    AuthenticationKey,
                    UserID,
                    MachineID,
                    log,
                    signature}, this.RamLicenseOperationCompleted, userState);
    }
    
    private void OnRamLicenseOperationCompleted(object arg) {
        if ((this.RamLicenseCompleted != null)) {
            System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
            this.RamLicenseCompleted(this, new RamLicenseCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
        }
    }
    
    /// <remarks/>
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://licensing.example/RemoveRAMLicense", RequestNamespace="http://licensing.example/", ResponseNamespace="http://licensing.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public string RemoveRAMLicense(string machineID) {
        object[] results = this.Invoke("RemoveRAMLicense", new object[] {
                    machineID});
        return ((string)(results[0]));
    }
    
    /// <remarks/>
    public System.IAsyncResult BeginRemoveRAMLicense(string machineID, System.AsyncCallback callback, object asyncState) {
        return this.BeginInvoke("RemoveRAMLicense", new object[] {
                    machineID}, callback, asyncState);
    }
    
    /// <remarks/>
    public string EndRemoveRAMLicense(System.IAsyncResult asyncResult) {
        object[] results = this.EndInvoke(asyncResult);
        return ((string)(results[0]));
    }
    
    /// <remarks/>
    public void RemoveRAMLicenseAsync(string machineID) {
        this.RemoveRAMLicenseAsync(machineID, null);
    }
    
    /// <remarks/>
    public void RemoveRAMLicenseAsync(string machineID, object userState) {
        if ((this.RemoveRAMLicenseOperationCompleted == null)) {
            this.RemoveRAMLicenseOperationCompleted = new System.Threading.SendOrPostCallback(this.OnRemoveRAMLicenseOperationCompleted);
        }
        this.InvokeAsync("RemoveRAMLicense", new object[] {
                    machineID}, this.RemoveRAMLicenseOperationCompleted, userState);
    }
    
    private void OnRemoveRAMLicenseOperationCompleted(object arg) {
        if ((this.RemoveRAMLicenseCompleted != null)) {
            System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
            this.RemoveRAMLicenseCompleted(this, new RemoveRAMLicenseCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
        }
    }
    
    /// <remarks/>
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://licensing.example/RamLicense2", RequestNamespace="http://licensing.example/", ResponseNamespace="http://licensing.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    [return: System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
    public byte[] RamLicense2(string AuthenticationKey, string MachineID, long StartTime, string UserInfo, out string error) {
        object[] results = this.Invoke("RamLicense2", new object[] {
                    AuthenticationKey,
                    MachineID,
                    StartTime,
                    UserInfo});
        error = ((string)(results[1]));
        return ((byte[])(results[0]));
    }
    
    /// <remarks/>
    public System.IAsyncResult BeginRamLicense2(string AuthenticationKey, string MachineID, long StartTime, string UserInfo, System.AsyncCallback callback, object asyncState) {
        return this.BeginInvoke("RamLicense2", new object[] {
                    AuthenticationKey,
                    MachineID,
                    StartTime,
                    UserInfo}, callback, asyncState);
    }
    
    /// <remarks/>
    public byte[] EndRamLicense2(System.IAsyncResult asyncResult, out string error) {
        object[] results = this.EndInvoke(asyncResult);
        error = ((string)(results[1]));
        return ((byte[])(results[0]));
    }
    
    /// <remarks/>
    public void RamLicense2Async(string AuthenticationKey, string MachineID, long StartTime, string UserInfo) {
        this.RamLicense2Async(AuthenticationKey, MachineID, StartTime, UserInfo, null);
    }
    
    /// <remarks/>
    public void RamLicense2Async(string AuthenticationKey, string MachineID, long StartTime, string UserInfo, object userState) {
        if ((this.RamLicense2OperationCompleted == null)) {
            this.RamLicense2OperationCompleted = new System.Threading.SendOrPostCallback(this.OnRamLicense2OperationCompleted);
        }
        this.InvokeAsync("RamLicense2", new object[] {
                    AuthenticationKey,
                    MachineID,
                    StartTime,
                    UserInfo}, this.RamLicense2OperationCompleted, userState);
    }
    
    private void OnRamLicense2OperationCompleted(object arg) {
        if ((this.RamLicense2Completed != null)) {
            System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
            this.RamLicense2Completed(this, new RamLicense2CompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
        }
    }
    
    /// <remarks/>
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://licensing.example/GetLicense", RequestNamespace="http://licensing.example/", ResponseNamespace="http://licensing.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public string GetLicense(string MachineID, string Version, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, string LicenseType) {
        object[] results = this.Invoke("GetLicense", new object[] {
                    MachineID,
                    Version,
                    AuthenticationKey,
                    CustomerInfo1,
                    CustomerInfo2,
                    LicenseType});
        return ((string)(results[0]));
    }
    
    /// <remarks/>
    public System.IAsyncResult BeginGetLicense(string MachineID, string Version, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, string LicenseType, System.AsyncCallback callback, object asyncState) {
        return this.BeginInvoke("GetLicense", new object[] {
                    MachineID,
                    Version,
                    AuthenticationKey,
                    CustomerInfo1,
                    CustomerInfo2,
                    LicenseType}, callback, asyncState);
    }
    
    /// <remarks/>
    public string EndGetLicense(System.IAsyncResult asyncResult) {
        object[] results = this.EndInvoke(asyncResult);
        return ((string)(results[0]));
    }
    
    /// <remarks/>
    public void GetLicenseAsync(string MachineID, string Version, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, string LicenseType) {
        this.GetLicenseAsync(MachineID, Version, AuthenticationKey, CustomerInfo1, CustomerInfo2, LicenseType, null);
    }
    
    /// <remarks/>
    public void GetLicenseAsync(string MachineID, string Version, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, string LicenseType, object userState) {
        if ((this.GetLicenseOperationCompleted == null)) {
            this.GetLicenseOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetLicenseOperationCompleted);
        }
        this.InvokeAsync("GetLicense", new object[] {
                    MachineID,
                    Version,
                    AuthenticationKey,
                    CustomerInfo1,
                    CustomerInfo2,
                    LicenseType}, this.GetLicenseOperationCompleted, userState);
    }
    
    private void OnGetLicenseOperationCompleted(object arg) {
        if ((this.GetLicenseCompleted != null)) {
            System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
            this.GetLicenseCompleted(this, new GetLicenseCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
        }
    }
    
    /// <remarks/>
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://licensing.example/GetActiveRamLicenses", RequestNamespace="http://licensing.example/", ResponseNamespace="http://licensing.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    [return: System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")]
    public byte[] GetActiveRamLicenses(string AuthenticationKey) {
        object[] results = this.Invoke("GetActiveRamLicenses", new object[] {
                    AuthenticationKey});
        return ((byte[])(results[0]));
    }
    
    /// <remarks/>
    public System.IAsyncResult BeginGetActiveRamLicenses(string AuthenticationKey, System.AsyncCallback callback, object asyncState) {
        return this.BeginInvoke("GetActiveRamLicenses", new object[] {
                    AuthenticationKey}, callback, asyncState);
    }
    
    /// <remarks/>
    public byte[] EndGetActiveRamLicenses(System.IAsyncResult asyncResult) {
        object[] results = this.EndInvoke(asyncResult);
        return ((byte[])(results[0]));
    }
    
    /// <remarks/>
    public void GetActiveRamLicensesAsync(string AuthenticationKey) {
        this.GetActiveRamLicensesAsync(AuthenticationKey, null);
    }
    
    /// <remarks/>
    public void GetActiveRamLicensesAsync(string AuthenticationKey, object userState) {
        if ((this.GetActiveRamLicensesOperationCompleted == null)) {
            this.GetActiveRamLicensesOperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetActiveRamLicensesOperationCompleted);
        }
        this.InvokeAsync("GetActiveRamLicenses", new object[] {
                    AuthenticationKey}, this.GetActiveRamLicensesOperationCompleted, userState);
    }
    
    private void OnGetActiveRamLicensesOperationCompleted(object arg) {
        if ((this.GetActiveRamLicensesCompleted != null)) {
            System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
            this.GetActiveRamLicensesCompleted(this, new GetActiveRamLicensesCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
        }
    }
    
    /// <remarks/>
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://licensing.example/LicenseDiagnostic", RequestNamespace="http://licensing.example/", ResponseNamespace="http://licensing.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public int LicenseDiagnostic(string info) {
        object[] results = this.Invoke("LicenseDiagnostic", new object[] {
                    info});
        return ((int)(results[0]));
    }
    
    /// <remarks/>
    public System.IAsyncResult BeginLicenseDiagnostic(string info, System.AsyncCallback callback, object asyncState) {
        return this.BeginInvoke("LicenseDiagnostic", new object[] {
                    info}, callback, asyncState);
    }
    
    /// <remarks/>
    public int EndLicenseDiagnostic(System.IAsyncResult asyncResult) {
        object[] results = this.EndInvoke(asyncResult);
        return ((int)(results[0]));
    }
    
    /// <remarks/>
    public void LicenseDiagnosticAsync(string info) {
        this.LicenseDiagnosticAsync(info, null);
    }
    
    /// <remarks/>
    public void LicenseDiagnosticAsync(string info, object userState) {
        if ((this.LicenseDiagnosticOperationCompleted == null)) {
            this.LicenseDiagnosticOperationCompleted = new System.Threading.SendOrPostCallback(this.OnLicenseDiagnosticOperationCompleted);
        }
        this.InvokeAsync("LicenseDiagnostic", new object[] {
                    info}, this.LicenseDiagnosticOperationCompleted, userState);
    }
    
    private void OnLicenseDiagnosticOperationCompleted(object arg) {
        if ((this.LicenseDiagnosticCompleted != null)) {
            System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
            this.LicenseDiagnosticCompleted(this, new LicenseDiagnosticCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
        }
    }
    
    /// <remarks/>
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://licensing.example/GetLicense2", RequestNamespace="http://licensing.example/", ResponseNamespace="http://licensing.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public string GetLicense2(string MachineID, string Version, string[] Info, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, string LicenseType) {
        object[] results = this.Invoke("GetLicense2", new object[] {
                    MachineID,
                    Version,
                    Info,
                    AuthenticationKey,
                    CustomerInfo1,
                    CustomerInfo2,
                    LicenseType});
        return ((string)(results[0]));
    }
    
    /// <remarks/>
    public System.IAsyncResult BeginGetLicense2(string MachineID, string Version, string[] Info, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, string LicenseType, System.AsyncCallback callback, object asyncState) {
        return this.BeginInvoke("GetLicense2", new object[] {
                    MachineID,
                    Version,
                    Info,
                    AuthenticationKey,
                    CustomerInfo1,
                    CustomerInfo2,
                    LicenseType}, callback, asyncState);
    }
    
    /// <remarks/>
    public string EndGetLicense2(System.IAsyncResult asyncResult) {
        object[] results = this.EndInvoke(asyncResult);
        return ((string)(results[0]));
    }
    
    /// <remarks/>
    public void GetLicense2Async(string MachineID, string Version, string[] Info, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, string LicenseType) {
        this.GetLicense2Async(MachineID, Version, Info, AuthenticationKey, CustomerInfo1, CustomerInfo2, LicenseType, null);
    }
    
    /// <remarks/>
    public void GetLicense2Async(string MachineID, string Version, string[] Info, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, string LicenseType, object userState) {
        if ((this.GetLicense2OperationCompleted == null)) {
            this.GetLicense2OperationCompleted = new System.Threading.SendOrPostCallback(this.OnGetLicense2OperationCompleted);
        }
        this.InvokeAsync("GetLicense2", new object[] {
                    MachineID,
                    Version,
                    Info,
                    AuthenticationKey,
                    CustomerInfo1,
                    CustomerInfo2,
                    LicenseType}, this.GetLicense2OperationCompleted, userState);
    }
    
    private void OnGetLicense2OperationCompleted(object arg) {
        if ((this.GetLicense2Completed != null)) {
            System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
            this.GetLicense2Completed(this, new GetLicense2CompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
        }
    }
    
    /// <remarks/>
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://licensing.example/OfflineActivation", RequestNamespace="http://licensing.example/", ResponseNamespace="http://licensing.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public string OfflineActivation(string MachineID, string Version, string Info, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, string LicenseType) {
        object[] results = this.Invoke("OfflineActivation", new object[] {
                    MachineID,
                    Version,
                    Info,
                    AuthenticationKey,
                    CustomerInfo1,
                    CustomerInfo2,
                    LicenseType});
        return ((string)(results[0]));
    }
    
    /// <remarks/>
    public System.IAsyncResult BeginOfflineActivation(string MachineID, string Version, string Info, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, string LicenseType, System.AsyncCallback callback, object asyncState) {
        return this.BeginInvoke("OfflineActivation", new object[] {
                    MachineID,
                    Version,
                    Info,
                    AuthenticationKey,
                    CustomerInfo1,
                    CustomerInfo2,
                    LicenseType}, callback, asyncState);
    }
    
    /// <remarks/>
    public string EndOfflineActivation(System.IAsyncResult asyncResult) {
        object[] results = this.EndInvoke(asyncResult);
        return ((string)(results[0]));
    }
    
    /// <remarks/>
    public void OfflineActivationAsync(string MachineID, string Version, string Info, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, string LicenseType) {
        this.OfflineActivationAsync(MachineID, Version, Info, AuthenticationKey, CustomerInfo1, CustomerInfo2, LicenseType, null);
    }
    
    /// <remarks/>
    public void OfflineActivationAsync(string MachineID, string Version, string Info, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, string LicenseType, object userState) {
        if ((this.OfflineActivationOperationCompleted == null)) {
            this.OfflineActivationOperationCompleted = new System.Threading.SendOrPostCallback(this.OnOfflineActivationOperationCompleted);
        }
        this.InvokeAsync("OfflineActivation", new object[] {
                    MachineID,
                    Version,
                    Info,
                    AuthenticationKey,
                    CustomerInfo1,
                    CustomerInfo2,
                    LicenseType}, this.OfflineActivationOperationCompleted, userState);
    }
    
    private void OnOfflineActivationOperationCompleted(object arg) {
        if ((this.OfflineActivationCompleted != null)) {
            System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
            this.OfflineActivationCompleted(this, new OfflineActivationCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
        }
    }
    
    /// <remarks/>
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://licensing.example/SignExecutable", RequestNamespace="http://licensing.example/", ResponseNamespace="http://licensing.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public string SignExecutable([System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] Executable, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, System.DateTime RequestedExpiryDate) {
        object[] results = this.Invoke("SignExecutable", new object[] {
                    Executable,
                    AuthenticationKey,
                    CustomerInfo1,
                    CustomerInfo2,
                    RequestedExpiryDate});
        return ((string)(results[0]));
    }
    
    /// <remarks/>
    public System.IAsyncResult BeginSignExecutable(byte[] Executable, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, System.DateTime RequestedExpiryDate, System.AsyncCallback callback, object asyncState) {
        return this.BeginInvoke("SignExecutable", new object[] {
                    Executable,
                    AuthenticationKey,
                    CustomerInfo1,
                    CustomerInfo2,
                    RequestedExpiryDate}, callback, asyncState);
    }
    
    /// <remarks/>
    public string EndSignExecutable(System.IAsyncResult asyncResult) {
        object[] results = this.EndInvoke(asyncResult);
        return ((string)(results[0]));
    }
    
    /// <remarks/>
    public void SignExecutableAsync(byte[] Executable, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, System.DateTime RequestedExpiryDate) {
        this.SignExecutableAsync(Executable, AuthenticationKey, CustomerInfo1, CustomerInfo2, RequestedExpiryDate, null);
    }
    
    /// <remarks/>
    public void SignExecutableAsync(byte[] Executable, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, System.DateTime RequestedExpiryDate, object userState) {
        if ((this.SignExecutableOperationCompleted == null)) {
            this.SignExecutableOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSignExecutableOperationCompleted);
        }
        this.InvokeAsync("SignExecutable", new object[] {
                    Executable,
                    AuthenticationKey,
                    CustomerInfo1,
                    CustomerInfo2,
                    RequestedExpiryDate}, this.SignExecutableOperationCompleted, userState);
    }
    
    private void OnSignExecutableOperationCompleted(object arg) {
        if ((this.SignExecutableCompleted != null)) {
            System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
            this.SignExecutableCompleted(this, new SignExecutableCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
        }
    }
    
    /// <remarks/>
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://licensing.example/SignHashString", RequestNamespace="http://licensing.example/", ResponseNamespace="http://licensing.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public string SignHashString(string Hash, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, System.DateTime RequestedExpiryDate) {
        object[] results = this.Invoke("SignHashString", new object[] {
                    Hash,
                    AuthenticationKey,
                    CustomerInfo1,
                    CustomerInfo2,
                    RequestedExpiryDate});
        return ((string)(results[0]));
    }
    
    /// <remarks/>
    public System.IAsyncResult BeginSignHashString(string Hash, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, System.DateTime RequestedExpiryDate, System.AsyncCallback callback, object asyncState) {
        return this.BeginInvoke("SignHashString", new object[] {
                    Hash,
                    AuthenticationKey,
                    CustomerInfo1,
                    CustomerInfo2,
                    RequestedExpiryDate}, callback, asyncState);
    }
    
    /// <remarks/>
    public string EndSignHashString(System.IAsyncResult asyncResult) {
        object[] results = this.EndInvoke(asyncResult);
        return ((string)(results[0]));
    }
    
    /// <remarks/>
    public void SignHashStringAsync(string Hash, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, System.DateTime RequestedExpiryDate) {
        this.SignHashStringAsync(Hash, AuthenticationKey, CustomerInfo1, CustomerInfo2, RequestedExpiryDate, null);
    }
    
    /// <remarks/>
    public void SignHashStringAsync(string Hash, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, System.DateTime RequestedExpiryDate, object userState) {
        if ((this.SignHashStringOperationCompleted == null)) {
            this.SignHashStringOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSignHashStringOperationCompleted);
        }
        this.InvokeAsync("SignHashString", new object[] {
                    Hash,
                    AuthenticationKey,
                    CustomerInfo1,
                    CustomerInfo2,
                    RequestedExpiryDate}, this.SignHashStringOperationCompleted, userState);
    }
    
    private void OnSignHashStringOperationCompleted(object arg) {
        if ((this.SignHashStringCompleted != null)) {
            System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
            this.SignHashStringCompleted(this, new SignHashStringCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
        }
    }
    
    /// <remarks/>
    [System.Web.Services.Protocols.SoapDocumentMethodAttribute("http://licensing.example/SignHashBytes", RequestNamespace="http://licensing.example/", ResponseNamespace="http://licensing.example/", Use=System.Web.Services.Description.SoapBindingUse.Literal, ParameterStyle=System.Web.Services.Protocols.SoapParameterStyle.Wrapped)]
    public string SignHashBytes([System.Xml.Serialization.XmlElementAttribute(DataType="base64Binary")] byte[] Hash, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, System.DateTime RequestedExpiryDate) {
        object[] results = this.Invoke("SignHashBytes", new object[] {
                    Hash,
                    AuthenticationKey,
                    CustomerInfo1,
                    CustomerInfo2,
                    RequestedExpiryDate});
        return ((string)(results[0]));
    }
    
    /// <remarks/>
    public System.IAsyncResult BeginSignHashBytes(byte[] Hash, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, System.DateTime RequestedExpiryDate, System.AsyncCallback callback, object asyncState) {
        return this.BeginInvoke("SignHashBytes", new object[] {
                    Hash,
                    AuthenticationKey,
                    CustomerInfo1,
                    CustomerInfo2,
                    RequestedExpiryDate}, callback, asyncState);
    }
    
    /// <remarks/>
    public string EndSignHashBytes(System.IAsyncResult asyncResult) {
        object[] results = this.EndInvoke(asyncResult);
        return ((string)(results[0]));
    }
    
    /// <remarks/>
    public void SignHashBytesAsync(byte[] Hash, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, System.DateTime RequestedExpiryDate) {
        this.SignHashBytesAsync(Hash, AuthenticationKey, CustomerInfo1, CustomerInfo2, RequestedExpiryDate, null);
    }
    
    /// <remarks/>
    public void SignHashBytesAsync(byte[] Hash, string AuthenticationKey, string CustomerInfo1, string CustomerInfo2, System.DateTime RequestedExpiryDate, object userState) {
        if ((this.SignHashBytesOperationCompleted == null)) {
            this.SignHashBytesOperationCompleted = new System.Threading.SendOrPostCallback(this.OnSignHashBytesOperationCompleted);
        }
        this.InvokeAsync("SignHashBytes", new object[] {
                    Hash,
                    AuthenticationKey,
                    CustomerInfo1,
                    CustomerInfo2,
                    RequestedExpiryDate}, this.SignHashBytesOperationCompleted, userState);
    }
    
    private void OnSignHashBytesOperationCompleted(object arg) {
        if ((this.SignHashBytesCompleted != null)) {
            System.Web.Services.Protocols.InvokeCompletedEventArgs invokeArgs = ((System.Web.Services.Protocols.InvokeCompletedEventArgs)(arg));
            this.SignHashBytesCompleted(this, new SignHashBytesCompletedEventArgs(invokeArgs.Results, invokeArgs.Error, invokeArgs.Cancelled, invokeArgs.UserState));
        }
    }
    
    /// <remarks/>
    public new void CancelAsync(object userState) {
        base.CancelAsync(userState);
    }
}

#pragma warning restore 1591
