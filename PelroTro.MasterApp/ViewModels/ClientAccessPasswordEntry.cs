namespace PelroTro.MasterApp.ViewModels;

/// <summary>A Client access password entered (or restored) for one connection and whether to keep it in protected storage.</summary>
public sealed record ClientAccessPasswordEntry(string Password, bool Remember);
