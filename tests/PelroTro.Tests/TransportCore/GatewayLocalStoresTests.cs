/*
 * Tests two file-backed gateway stores: local settings that override configured `GatewayOptions`
 * at post-configure time, and a client-access password policy that keeps only a salted verifier.
 * Settings are written with `Save` or `Update`, read by fresh store instances, and applied through
 * `PostConfigure`, which normalizes the saved values. Unreadable files leave the configured
 * options as they were.
 */
using PelroTro.Core.Configuration;
using PelroTro.Transport.Configuration;
using Xunit;

namespace PelroTro.Tests.TransportCore;

public sealed class GatewayLocalStoresTests : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("pelrotro-gateway-").FullName;

    public void Dispose() => Directory.Delete(_directory, recursive: true);

    private GatewayLocalSettingsStore SettingsStore() => new(Path.Combine(_directory, "gateway-settings.json"));

    [Fact]
    public void Local_settings_round_trip_and_override_the_configured_options()
    {
        var store = SettingsStore();
        // Raw values go in on purpose: padded name and interface id, a host address inside a /24,
        // a bare address, a duplicate network, and a prefix length above 32.
        store.Save(new GatewayLocalSettings
        {
            GatewayObjectName = "  Насосная станция ",
            PublishedSubnets = ["192.168.10.17/24", "10.0.0.5", "192.168.10.0/24"],
            AllowBroadcastTraffic = true,
            LanInterfaceId = " {A1B2} ",
            LanTemporaryAddress = "192.168.10.250",
            LanTemporaryPrefixLength = 40,
        });
        // `Update` loads the current file, applies the delegate and saves the result, so fields
        // saved earlier survive (three subnets remain).
        store.Update(settings =>
        {
            settings.KeepAwakeEnabled = true;
            return settings;
        });

        var loaded = SettingsStore().Load();
        var options = new GatewayOptions { AllowDiscoveryTraffic = true };
        SettingsStore().PostConfigure(null, options);

        Assert.True(loaded.KeepAwakeEnabled);
        // The file keeps all three raw subnet strings; trimming and normalizing happen only in
        // `PostConfigure`.
        Assert.Equal(3, loaded.PublishedSubnets!.Count);
        Assert.Equal("Насосная станция", options.GatewayObjectName);
        Assert.Equal(["192.168.10.0/24", "10.0.0.5/32"], options.PublishedSubnets);
        // The single-subnet property takes the first normalized entry.
        Assert.Equal("192.168.10.0/24", options.PublishedSubnet);
        Assert.True(options.AllowBroadcastTraffic);
        Assert.False(options.AllowMulticastTraffic);
        // Discovery stays true from the configured options, because saving broadcast explicitly
        // turns off the legacy discovery mapping.
        Assert.True(options.AllowDiscoveryTraffic);
        Assert.Equal("{A1B2}", options.LanInterfaceId);
        // The saved prefix length of 40 is clamped to 32.
        Assert.Equal(32, options.LanTemporaryPrefixLength);
    }

    /// <summary>
    /// The first row is malformed JSON; the second is refused as a name. In both cases the
    /// configured name and subnet stay.
    /// </summary>
    [Theory]
    [InlineData("{ broken", "Промышленный объект")]
    [InlineData("""{"gatewayObjectName":"РџСЂРѕРјС‹С€Р»РµРЅРЅС‹Р№"}""", "Промышленный объект")]
    public void Corrupt_or_double_encoded_settings_fall_back_to_defaults(string json, string expectedName)
    {
        File.WriteAllText(Path.Combine(_directory, "gateway-settings.json"), json);
        var options = new GatewayOptions { GatewayObjectName = "Промышленный объект", PublishedSubnet = "172.16.0.0/16" };

        SettingsStore().PostConfigure(null, options);

        Assert.Equal(expectedName, options.GatewayObjectName);
        Assert.Equal("172.16.0.0/16", options.PublishedSubnet);
    }

    /// <summary>
    /// A saved legacy discovery flag turns on both broadcast and multicast only while neither
    /// protocol flag is saved. One explicit protocol value switches the mapping off for both, and
    /// clears the discovery flag itself.
    /// </summary>
    [Fact]
    public void Legacy_discovery_switch_applies_only_when_no_protocol_is_saved()
    {
        var store = SettingsStore();
        store.Save(new GatewayLocalSettings { AllowDiscoveryTraffic = true });
        var legacy = new GatewayOptions();
        store.PostConfigure(null, legacy);

        store.Save(new GatewayLocalSettings { AllowDiscoveryTraffic = true, AllowMulticastTraffic = false });
        var explicitOff = new GatewayOptions();
        store.PostConfigure(null, explicitOff);

        Assert.True(legacy.IsBroadcastTrafficAllowed() && legacy.IsMulticastTrafficAllowed());
        Assert.False(explicitOff.IsBroadcastTrafficAllowed() || explicitOff.IsMulticastTrafficAllowed());
        Assert.False(explicitOff.AllowDiscoveryTraffic);
    }

    /// <summary>
    /// `SetPassword` draws a new salt each call, stores salt, iteration count and derived verifier,
    /// and persists them so a new store reads an equal policy.
    /// </summary>
    [Fact]
    public void Access_policy_keeps_only_a_salted_verifier()
    {
        var path = Path.Combine(_directory, "client-access-policy.json");
        var store = new GatewayAccessPolicyStore(path);

        var policy = store.SetPassword("пароль-123");
        var reloaded = new GatewayAccessPolicyStore(path).Current;
        var other = store.SetPassword("пароль-123");

        Assert.True(reloaded.Enabled);
        Assert.Equal(policy, reloaded);
        // `DeriveVerifier` is deterministic for a given password, salt and iteration count; a
        // one-character change yields a different verifier.
        Assert.Equal(reloaded.PasswordVerifier, GatewayAccessPolicyStore.DeriveVerifier("пароль-123", reloaded.Salt, reloaded.Iterations));
        Assert.NotEqual(reloaded.PasswordVerifier, GatewayAccessPolicyStore.DeriveVerifier("пароль-124", reloaded.Salt, reloaded.Iterations));
        Assert.NotEqual(policy.Salt, other.Salt);
        Assert.DoesNotContain("пароль-123", File.ReadAllText(path));
        // A five-character password is rejected with `ArgumentException`.
        Assert.Throws<ArgumentException>(() => store.SetPassword("12345"));
        // `Disable` returns the disabled policy and also updates `Current`.
        Assert.False(store.Disable().Enabled);
        Assert.False(store.Current.Enabled);
    }
}
