namespace PelroTro.Core.Configuration;

/// <summary>Settings of the local L3 adapter (section "L3Interface").</summary>
public sealed class L3InterfaceOptions
{
    public const string SectionName = "L3Interface";

    /// <summary>"Wintun", "RawL3WinDivert" or anything else for the managed stub.</summary>
    public string Backend { get; set; } = "Wintun";
    public string AdapterName { get; set; } = "PelroTro L3";
    public string TunnelType { get; set; } = "PelroTro";
    public string LocalAddressCidr { get; set; } = "100.64.0.2/30";
    public int Mtu { get; set; } = 1100;
    public bool ApplyRoutes { get; set; } = true;
    public bool CreateAdapterOnConnect { get; set; } = true;
    public bool ConfigureAddressOnCreate { get; set; } = true;
    public bool EnableGatewayNat { get; set; }
    public bool EnableManagedStub { get; set; }

    /// <summary>Path to wintun.dll; empty or relative resolves beside the application.</summary>
    public string WintunDllPath { get; set; } = "";
}
