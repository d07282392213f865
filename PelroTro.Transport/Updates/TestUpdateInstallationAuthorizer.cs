/*
 * Decides whether an update manifest points at the protected Test update path and, if it does,
 * confirms access by asking the source selector for a source that must itself lie on that path.
 * When access cannot be confirmed, the caller receives TestUpdateAccessDeniedException with its
 * fixed message.
 */
using System.Net;
using System.Text.Json;
using PelroTro.Core.Configuration;
using PelroTro.Transport.Configuration;
using Microsoft.Extensions.Options;

namespace PelroTro.Transport.Updates;

/// <summary>
/// Raised when access to the protected Test update source cannot be confirmed. The message is
/// static, so source names and hosts are never leaked.
/// </summary>
public sealed class TestUpdateAccessDeniedException : InvalidOperationException
{
    internal TestUpdateAccessDeniedException(Exception? inner = null)
        : base("Не удалось подтвердить доступ к обновлению Test. Проверьте обновление ещё раз.", inner)
    {
    }
}

public sealed class TestUpdateInstallationAuthorizer : ITestUpdateInstallationAuthorizer, IDisposable
{
    private readonly UpdateOptions _updates;
    private readonly ServerConnectionOptions _server;
    private readonly HttpClient _http;
    private readonly UpdateManifestSourceSelector _selector;

    public TestUpdateInstallationAuthorizer(
        IOptions<UpdateOptions> updates,
        IOptions<ServerConnectionOptions> server,
        IServerHttpClientFactory factory)
    {
        _updates = updates.Value;
        _server = server.Value;
        // The client created here with a 15-second timeout belongs to this instance and is
        // released in Dispose.
        _http = factory.Create(TimeSpan.FromSeconds(15));
        _selector = new UpdateManifestSourceSelector(factory);
    }

    /// <summary>
    /// Only a manifest whose package or installer URL points at the protected Test path requires authorization.
    /// </summary>
    internal static bool RequiresAuthorization(byte[] exactManifestBytes)
    {
        // Only top-level properties are checked; invalid JSON or nesting deeper than 16 throws
        // from Parse, and a URL property that holds a non-string value throws from GetString.
        using var document = JsonDocument.Parse(exactManifestBytes, new JsonDocumentOptions { MaxDepth = 16 });
        // An absolute URL whose path begins with /api/test-updates/v1/ matches, compared ordinally
        // and case-sensitively; a relative URL never matches.
        return document.RootElement.EnumerateObject().Any(property =>
            (property.Name.Equals("packageUrl", StringComparison.OrdinalIgnoreCase)
             || property.Name.Equals("installerUrl", StringComparison.OrdinalIgnoreCase))
            && Uri.TryCreate(property.Value.GetString(), UriKind.Absolute, out var uri)
            && uri.AbsolutePath.StartsWith("/api/test-updates/v1/", StringComparison.Ordinal));
    }

    public async Task AuthorizeAsync(byte[] exactManifestBytes, CancellationToken cancellationToken)
    {
        if (!RequiresAuthorization(exactManifestBytes))
            return;

        string source;
        try
        {
            source = await _selector.SelectAsync(_http, _updates, _server, cancellationToken, true).ConfigureAwait(false);
        }
        catch (HttpRequestException exception) when (exception.StatusCode == HttpStatusCode.Forbidden)
        {
            throw new TestUpdateAccessDeniedException(exception);
        }

        // A selected source that is not an absolute URI, or that lies outside the protected path,
        // is also treated as denied.
        if (!Uri.TryCreate(source, UriKind.Absolute, out var uri)
            || !uri.AbsolutePath.StartsWith("/api/test-updates/v1/", StringComparison.Ordinal))
        {
            throw new TestUpdateAccessDeniedException();
        }
    }

    public void Dispose() => _http.Dispose();
}
