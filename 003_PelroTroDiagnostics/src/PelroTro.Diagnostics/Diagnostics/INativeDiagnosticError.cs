namespace PelroTro.Diagnostics.Diagnostics;

public interface INativeDiagnosticError
{
    int NativeResult { get; }

    string NativeCall { get; }
}
