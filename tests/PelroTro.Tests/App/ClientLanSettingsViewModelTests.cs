using System.Text.Json;
using PelroTro.MasterApp.ViewModels;
using PelroTro.Protocol.Commands;
using PelroTro.Transport.Commands;
using Xunit;

namespace PelroTro.Tests.App;

public sealed class ClientLanSettingsViewModelTests
{
    private static ClientLanAdapterDto Adapter(string id, int index, string name, string type, bool virtualAdapter, string status, params string[] addresses) =>
        new(id, index, name, name + " adapter", status, type, virtualAdapter, addresses, [], []);

    private static readonly ClientLanSnapshotDto Snapshot = new(
        DateTimeOffset.UtcNow,
        SelectedInterfaceId: "eth1",
        PublishedRoute: "192.168.1.0/24",
        ProbeTarget: "",
        TemporaryAddress: "192.168.1.200",
        TemporaryPrefixLength: 24,
        TemporaryAddressActive: true,
        Adapters:
        [
            Adapter("eth1", 4, "Ethernet", "Ethernet", false, "Up", "192.168.1.10/24", "192.168.1.200/24"),
            Adapter("wifi", 7, "Wi-Fi", "Wireless80211", false, "Up", "10.0.0.5/24"),
            Adapter("tun", 12, "Wintun", "Tunnel", true, "Up", "100.64.0.2/30")
        ],
        Issues: [new ClientLanIssueDto("LAN_ROUTE_AMBIGUOUS", "warning", "Сеть доступна через два адаптера")]);

    [Fact]
    public async Task Load_RequestsTheSnapshotAndAppliesIt()
    {
        var client = new FakeCommandClient(DeviceCommandResult.Succeeded, new ClientLanCommandResponse(true, "Данные Client получены.", Snapshot));
        var viewModel = new ClientLanSettingsViewModel(client, "master-1");
        bool? selectionRequired = null;
        viewModel.AdapterSelectionRequirementChanged += required => selectionRequired = required;
        viewModel.SetAccessState(true);

        await viewModel.LoadAsync(AppTestData.Item(AppTestData.Site()));

        var command = Assert.Single(client.Enqueued);
        Assert.Equal(DeviceCommandType.GetLanSnapshot, command.Type);
        Assert.Equal("gw_site1", command.TargetDeviceId);
        Assert.Equal("Данные Client получены.", viewModel.Status);
        Assert.Equal("#9CA3AF", viewModel.StatusBrush);
        Assert.Equal(["eth1", "wifi", "tun"], viewModel.Adapters.Select(adapter => adapter.Id));
        Assert.Equal("eth1", Assert.Single(viewModel.RecommendedAdapters).Adapter.Id);
        Assert.Equal("wifi", Assert.Single(viewModel.OtherAdapters).Adapter.Id);
        Assert.Equal("tun", Assert.Single(viewModel.SystemAdapters).Adapter.Id);
        Assert.Equal("eth1", viewModel.SelectedAdapter?.Id);
        Assert.Equal("ИСПОЛЬЗУЕТСЯ PELROTRO", viewModel.SelectedBadge);
        Assert.Equal("Используется PelroTro", viewModel.UseAdapterActionText);
        Assert.Equal("Подтверждено Windows: 192.168.1.200/24", viewModel.ConfiguredRoute);
        Assert.True(viewModel.CanRestoreTemporaryAddress);
        Assert.Equal("Сеть доступна через два адаптера", viewModel.Warning);
        Assert.Equal(["[warning] Сеть доступна через два адаптера"], viewModel.Issues);
        Assert.False(selectionRequired);
    }

    [Fact]
    public async Task Load_WithoutAnActiveConnection_SendsNothing()
    {
        var client = new FakeCommandClient(DeviceCommandResult.Succeeded, new ClientLanCommandResponse(true, "ok", Snapshot));
        var viewModel = new ClientLanSettingsViewModel(client, "master-1");

        await viewModel.LoadAsync(AppTestData.Item(AppTestData.Site()));

        Assert.Empty(client.Enqueued);
        Assert.Empty(viewModel.Adapters);
        Assert.Equal("#EF4444", viewModel.StatusBrush);
    }

    [Fact]
    public async Task RejectedCommand_IsReportedWithoutRetryOrSnapshot()
    {
        var client = new FakeCommandClient(DeviceCommandResult.Rejected, null, "Команда запрещена локальной политикой.");
        var viewModel = new ClientLanSettingsViewModel(client, "master-1");
        viewModel.SetAccessState(true);

        await viewModel.LoadAsync(AppTestData.Item(AppTestData.Site()));

        Assert.Single(client.Enqueued);
        Assert.Empty(viewModel.Adapters);
        Assert.Equal("Команда запрещена локальной политикой.", viewModel.Status);
        Assert.Equal("#EF4444", viewModel.StatusBrush);
    }

    private sealed class FakeCommandClient(DeviceCommandResult result, ClientLanCommandResponse? response, string? message = null) : ICommandAgentClient
    {
        public List<DeviceCommandDto> Enqueued { get; } = [];

        public Task EnqueueAsync(DeviceCommandDto command, CancellationToken cancellationToken = default)
        {
            Enqueued.Add(command);
            return Task.CompletedTask;
        }

        public Task<IReadOnlyList<CommandResultRequest>> GetResultsAsync(CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<CommandResultRequest>>(Enqueued
                .Select(command => new CommandResultRequest(
                    command.CommandId,
                    command.TargetDeviceId,
                    result,
                    DateTimeOffset.UtcNow,
                    message ?? JsonSerializer.Serialize(response, new JsonSerializerOptions(JsonSerializerDefaults.Web))))
                .ToArray());

        public Task<IReadOnlyList<DeviceCommandDto>> PollAsync(string deviceId, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<DeviceCommandDto>>([]);

        public Task ReportResultAsync(CommandResultRequest request, CancellationToken cancellationToken = default) => Task.CompletedTask;

        public Task<IReadOnlyList<CommandResultRow>> ListResultsAsync(int page, CancellationToken cancellationToken = default) =>
            Task.FromResult<IReadOnlyList<CommandResultRow>>([]);
    }
}
