// The results of the licence web service's asynchronous calls, as LicenseService raises them
// (one class a web method, in the form that wsdl.exe generates).

public partial class RemoveLicenseCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
    /// <summary>
    /// Holds the web method's return value and out values in call order; only element 0, the return
    /// value, is read here, so the array must have at least one element.
    /// </summary>
    private object[] results;
    internal RemoveLicenseCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }
    /// <summary>
    /// Handlers should check Error and Cancelled before reading, or be ready for the throw below.
    /// </summary>
    public string Result {
        get {
            // Throws before results is touched: TargetInvocationException wrapping Error if the
            // call failed, InvalidOperationException if it was cancelled. A failed or cancelled
            // call may carry no results, so this must stay first.
            this.RaiseExceptionIfNecessary();
            // The cast throws InvalidCastException if element 0 holds another type; null passes
            // through as null.
            return ((string)(this.results[0]));
        }
    }
}

public partial class RamLicenseCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
    private object[] results;
    internal RamLicenseCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }
    public byte[] Result {
        get {
            this.RaiseExceptionIfNecessary();
            // The stored array is returned as it is, not copied, so every handler of the event
            // sees the same bytes.
            return ((byte[])(this.results[0]));
        }
    }
}

public partial class RemoveRAMLicenseCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
    private object[] results;
    internal RemoveRAMLicenseCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }
    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

public partial class RamLicense2CompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
    private object[] results;
    internal RamLicense2CompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }
    public byte[] Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((byte[])(this.results[0]));
        }
    }
}

public partial class GetLicenseCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
    private object[] results;
    internal GetLicenseCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }
    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

public partial class GetActiveRamLicensesCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
    private object[] results;
    internal GetActiveRamLicensesCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }
    public byte[] Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((byte[])(this.results[0]));
        }
    }
}

public partial class LicenseDiagnosticCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
    private object[] results;
    internal LicenseDiagnosticCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }
    public int Result {
        get {
            this.RaiseExceptionIfNecessary();
            // Unboxing needs a boxed int exactly; null or another numeric type here throws rather
            // than converting.
            return ((int)(this.results[0]));
        }
    }
}

public partial class GetLicense2CompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
    private object[] results;
    internal GetLicense2CompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }
    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

public partial class OfflineActivationCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
    private object[] results;
    internal OfflineActivationCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }
    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

public partial class SignExecutableCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
    private object[] results;
    internal SignExecutableCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }
    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

public partial class SignHashStringCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
    private object[] results;
    internal SignHashStringCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }
    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}

public partial class SignHashBytesCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs {
    private object[] results;
    internal SignHashBytesCompletedEventArgs(object[] results, System.Exception exception, bool cancelled, object userState) : base(exception, cancelled, userState) {
        this.results = results;
    }
    public string Result {
        get {
            this.RaiseExceptionIfNecessary();
            return ((string)(this.results[0]));
        }
    }
}
