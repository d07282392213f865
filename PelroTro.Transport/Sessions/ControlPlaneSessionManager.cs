/*
 * Opens remote-access sessions through the control plane and tracks the one current session. When
 * access levels are enabled, BeginAccessAttemptAsync must run before ConnectAsync. It either marks
 * a saved session for the gateway as the resume candidate or starts a new access attempt.
 * ConnectAsync then resumes or creates a session, stores UDP credentials when UDP is selected, and
 * clears that attempt state. DisconnectAsync closes the session and always marks it Ended.
 */
using PelroTro.Core.Configuration;
using PelroTro.Core.Identity;
using PelroTro.Core.Models;
using PelroTro.Core.Sessions;
using PelroTro.Core.Versioning;
using PelroTro.Protocol.Sessions;
using PelroTro.Transport.ControlPlane;
using PelroTro.Transport.DataPlane;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.Sessions;

public sealed partial class ControlPlaneSessionManager : ISessionManager, IAccessAttemptSessionManager {
    /// <summary>
    /// Passed as the user id for every session that ConnectAsync builds.
    /// </summary>
    private static readonly Guid DevUserId =
        Guid.Parse("11111111-1111-1111-1111-111111111111");

    private readonly IControlPlaneClient _controlPlaneClient;
    private readonly IDeviceIdentityProvider _identityProvider;
    private readonly IOptions<MasterOptions> _masterOptions;
    private readonly IUdpSessionCredentialStore _udpCredentials;
    private readonly AccessLevelClient _accessLevels;
    private readonly AccessSessionResumeStore? _resumeStore;
    /// <summary>
    /// These two fields carry state from BeginAccessAttemptAsync to the next ConnectAsync. They are
    /// cleared after a successful connect or an abort.
    /// </summary>
    private AccessSessionResume? _resumeCandidate;
    private AccessAttempt? _accessAttempt;

    public ControlPlaneSessionManager(
        IControlPlaneClient controlPlaneClient,
        IDeviceIdentityProvider identityProvider,
        IOptions<MasterOptions> masterOptions,
        IUdpSessionCredentialStore udpCredentials,
        AccessLevelClient? accessLevels = null,
        AccessSessionResumeStore? resumeStore = null) {
        _controlPlaneClient = controlPlaneClient;
        _identityProvider = identityProvider;
        _masterOptions = masterOptions;
        _udpCredentials = udpCredentials;
        // The null-forgiving operator only silences the compiler, so the field can still be null,
        // and the other members check it with ?. before use.
        _accessLevels = accessLevels!;
        // A resume store exists only when access levels are enabled. The given store is used, or
        // else a JSON file under the user's application-data folder.
        _resumeStore = _accessLevels?.Enabled == true
            ? resumeStore ?? new AccessSessionResumeStore(
                Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.ApplicationData),
                    "PelroTro", "access-session-resume.json"))
            : null;
    }

    /// <summary>
    /// For an engineer identity, the gateway guard runs before anything else, even when access
    /// levels are off.
    /// </summary>
    public async Task BeginAccessAttemptAsync(string gateway,
        CancellationToken cancellationToken) {
        if (_identityProvider is EngineerDeviceIdentityProvider engineer)
            new LocalGatewayGuard(engineer.BaseIdentity.DeviceId).EnsureRemote(gateway);
        if (_accessLevels?.Enabled != true) return;
        var saved = _resumeStore?.Load();
        // A saved session for the same gateway becomes the resume candidate instead of a new
        // attempt. A saved session for another gateway is ignored.
        if (saved?.GatewayId == gateway) {
            await _accessLevels.BindAsync(cancellationToken);
            _resumeCandidate = saved;
            return;
        }
        _accessAttempt = await _accessLevels.BeginAsync(gateway, cancellationToken);
    }

    /// <summary>
    /// State is cleared before the await, so it stays cleared even if AbortAsync throws. A null
    /// attempt is passed through when only a resume candidate existed.
    /// </summary>
    public async Task AbortAccessAttemptAsync(CancellationToken cancellationToken) {
        var attempt = _accessAttempt;
        _accessAttempt = null;
        _resumeCandidate = null;
        if (_accessLevels is not null)
            await _accessLevels.AbortAsync(attempt, cancellationToken);
    }

    public RemoteAccessSession? CurrentSession { get; private set; }

    public async Task<RemoteAccessSession> ConnectAsync(
        Guid siteId,
        string? gatewayId = null,
        string? userLogin = null,
        CancellationToken cancellationToken = default) {
        return await ConnectAsync(siteId, gatewayId, userLogin, null, cancellationToken);
    }

    public async Task<RemoteAccessSession> ConnectAsync(
        Guid siteId,
        string? gatewayId,
        string? userLogin,
        string? accessPasswordProof,
        CancellationToken cancellationToken) {
        var identity = _identityProvider.GetIdentity();

        // A resume candidate is only set after _accessLevels.Enabled was checked, so _accessLevels
        // is not null on that branch.
        var response = _resumeCandidate is null
            ? await BeginSessionAsync()
            : WithAccess(await _accessLevels.ResumeAsync(_resumeCandidate.SessionId, cancellationToken));

        // If the configured display name is blank, the machine name is sent instead. The
        // access-level field is 1 only when levels are enabled. The reservation id is sent only
        // for an attempt marked Existing.
        async Task<CreateSessionResponse> BeginSessionAsync()
            => await _controlPlaneClient.CreateSessionAsync(new CreateSessionRequest(
            siteId,
            TransportMode.Auto,
            gatewayId,
            identity.DeviceId,
            identity.DisplayId,
            string.IsNullOrWhiteSpace(_masterOptions.Value.DisplayName)
                ? identity.MachineName
                : _masterOptions.Value.DisplayName,
            userLogin,
            BuildVersion.Current,
            accessPasswordProof,
            _accessLevels?.Enabled == true ? 1 : null,
            _accessAttempt?.AttemptId,
            _accessAttempt?.Existing == true ? _accessAttempt.ReservationId : null
        ), cancellationToken);

        // If UDP is selected without a UDP payload, the method throws before the attempt state is
        // cleared, so that state stays in place.
        if (response.SelectedTransport == TransportMode.Udp) {
            if (response.UdpDataPlane is null) {
                throw new InvalidOperationException(
                    "Control Plane returned TransportMode=Udp without a UDP session.");
            }

            // The credentials are keyed by session id, and DisconnectAsync removes them with that
            // same key.
            _udpCredentials.Store(
                response.SessionId,
                response.UdpDataPlane);
        }

        // One-shot state is cleared only after a successful response, so the next connect starts
        // with no attempt.
        _resumeCandidate = null;
        _accessAttempt = null;
        CurrentSession = response.ToRemoteAccessSession(siteId, gatewayId, DevUserId);
        return CurrentSession;
    }

    /// <summary>
    /// Does nothing when no session exists. An Ended session stays in CurrentSession, and a later
    /// call closes it again.
    /// </summary>
    public async Task DisconnectAsync(
        CancellationToken cancellationToken = default) {
        if (CurrentSession is not null) {
            try {
                await _controlPlaneClient.CloseSessionAsync(
                    CurrentSession.SessionId,
                    cancellationToken);
            }
            finally {
                // The finally block runs even if CloseSessionAsync throws or is cancelled, so UDP
                // credentials are still removed and the state still becomes Ended.
                if (CurrentSession.TransportMode == TransportMode.Udp) {
                    _udpCredentials.Remove(CurrentSession.SessionId);
                }
                CurrentSession = CurrentSession with { State = SessionState.Ended };
            }
        }
    }
}
