/*
 * Tests the gate that lets maintenance start only when no resources are active and holds back
 * gated operations while maintenance runs. TryReserveMaintenance takes the reservation and
 * CompleteMaintenance releases it. AdmitAsync runs its delegate only outside that window and
 * otherwise throws.
 */
using PelroTro.PrivilegedService;
using Xunit;

namespace PelroTro.Tests.Service;

public sealed class BrokerAdmissionTests
{
    [Fact]
    public async Task Maintenance_reservation_refuses_gated_operations_until_completed()
    {
        var admission = new BrokerAdmission(() => false);
        // Counts delegate runs, so the test can show that a refused admission never invoked it.
        var ran = 0;

        Assert.True(admission.TryReserveMaintenance());
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            admission.AdmitAsync(() => Task.FromResult(++ran), CancellationToken.None));
        Assert.Contains("maintenance", refused.Message);
        Assert.Equal(0, ran);

        admission.CompleteMaintenance();
        Assert.Equal(1, await admission.AdmitAsync(() => Task.FromResult(++ran), CancellationToken.None));
    }

    [Fact]
    public void Reservation_is_refused_while_resources_are_active()
    {
        // The constructor's predicate is read at each reservation attempt, so flipping this
        // captured local changes the result.
        var active = true;
        var admission = new BrokerAdmission(() => active);

        Assert.False(admission.TryReserveMaintenance());
        active = false;
        Assert.True(admission.TryReserveMaintenance());
    }
}
