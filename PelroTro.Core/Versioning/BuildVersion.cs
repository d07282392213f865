using System.Reflection;

namespace PelroTro.Core.Versioning;

/// <summary>Version of the running program, read from its entry assembly.</summary>
public static class BuildVersion
{
    private static readonly Assembly Source = Assembly.GetEntryAssembly() ?? typeof(BuildVersion).Assembly;

    /// <summary>Release version without build metadata, e.g. "0.5.0-beta.3".</summary>
    public static string Current { get; } = ReadCurrent();

    /// <summary>Four-part assembly version, e.g. "0.5.0.3".</summary>
    public static string BuildNumber { get; } = (Source.GetName().Version ?? new Version(0, 0, 0, 0)).ToString(4);

    private static string ReadCurrent()
    {
        var informational = Source.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (string.IsNullOrWhiteSpace(informational))
            return (Source.GetName().Version ?? new Version(0, 0, 0)).ToString(3);
        var metadata = informational.IndexOf('+');
        return (metadata >= 0 ? informational[..metadata] : informational).Trim();
    }
}
