namespace PelroTro.Diagnostics.Diagnostics;

/// <summary>Optional evidence a native boundary may attach to its exception.</summary>
public interface INativeDiagnosticError
{
    // Numeric code only: avoids shipping a localized Win32 string that could
    // contain local paths, remote addresses or account details.
    int NativeResult { get; }
    string NativeCall { get; }
}

/// <summary>Stable native-call evidence; Message is never sent as diagnostics.</summary>
public sealed class NativeDiagnosticException : Exception, INativeDiagnosticError
{
    public NativeDiagnosticException(string nativeCall, int nativeResult)
        : base($"{nativeCall} failed with 0x{nativeResult:X8}.")
    {
        NativeCall = nativeCall;
        NativeResult = nativeResult;
    }

    public int NativeResult { get; }
    public string NativeCall { get; }
}
