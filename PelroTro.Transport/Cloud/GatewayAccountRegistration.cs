/*
 * Signs the owner in through the caller's authenticate delegate, then binds this Client to that
 * account on the server and returns the bound owner status with a login and display name. The
 * session is read from the transient token store after authentication and is used for the account
 * lookup and the bind. Between awaits, a local check fails the call if it was cancelled, if the
 * account's session version changed, or if a different token is now stored. The token store is
 * cleared in the finally block, so the session is held only for the length of this call.
 */
namespace PelroTro.Transport.Cloud;

public sealed record GatewayAccountRegistrationResult(
    GatewayOwnerStatus Owner,
    string Login,
    string? DisplayName = null);

public static class GatewayAccountRegistration
{
    public static async Task<GatewayAccountRegistrationResult> AuthenticateAndBindAsync(
        GatewayOwnershipClient ownership,
        EngineerCloudService account,
        TransientEngineerAccountTokenStore tokens,
        Func<CancellationToken, Task> authenticate,
        Action? authenticated = null,
        CancellationToken cancellationToken = default)
    {
        try
        {
            await authenticate(cancellationToken);
            cancellationToken.ThrowIfCancellationRequested();
            var session = tokens.Session ?? throw new InvalidOperationException("Сначала войдите в аккаунт владельца.");
            var accountSessionVersion = account.SessionVersion;
            authenticated?.Invoke();
            var (accountId, displayName) = await account.ResolveAccountIdentityAsync(cancellationToken);
            ThrowIfAccountChanged();
            var owner = await ownership.BindAsync(session.AccessToken, cancellationToken);
            ThrowIfAccountChanged();
            // The server must report an owner and the same account id resolved earlier; a bind to
            // any other account is rejected.
            if (!owner.OwnerBound || owner.AccountId != accountId)
                throw new InvalidDataException("Сервер не подтвердил привязку Client к текущему аккаунту.");
            return new GatewayAccountRegistrationResult(owner, account.AccountLogin ?? session.Login, displayName);

            void ThrowIfAccountChanged()
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (account.SessionVersion != accountSessionVersion ||
                    tokens.Session?.AccessToken != session.AccessToken)
                    throw new InvalidOperationException("Аккаунт изменился во время привязки. Повторите вход.");
            }
        }
        finally
        {
            tokens.Clear();
        }
    }
}
