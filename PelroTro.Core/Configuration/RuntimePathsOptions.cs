namespace PelroTro.Core.Configuration;

/// <summary>Configured runtime folders ("RuntimePaths" section); %APPDATA% is expanded by RuntimePathBuilder.</summary>
public sealed class RuntimePathsOptions
{
  public string BaseDirectory { get; set; } = Path.Combine("%APPDATA%", "PelroTro");
  public string LogDirectory { get; set; } = Path.Combine("%APPDATA%", "PelroTro", "logs");
  public string CacheDirectory { get; set; } = Path.Combine("%APPDATA%", "PelroTro", "cache");

  /// <summary>"engineer", "gateway", or empty for no per-role isolation.</summary>
  public string DiagnosticRole { get; set; } = "";
}
