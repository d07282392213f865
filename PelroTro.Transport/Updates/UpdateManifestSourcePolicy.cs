/*
 * Holds two parts of the update source logic: checking a release manifest against a detached ECDSA
 * signature with an embedded public key, and choosing which manifest URL to use. The signature is
 * base64 text served at the manifest path plus ".sig". The selector probes the server's
 * role-specific Test manifest with a HEAD request and falls back to the configured public manifest
 * when the device is not admitted.
 */
using PelroTro.Core.Configuration;
using PelroTro.Transport.Configuration;
using System.Net.Http;
using System.Text;
using System.Security.Cryptography;
namespace PelroTro.Transport.Updates;

internal static class UpdateManifestAuthentication
{
/// <summary>
/// The SPKI text and the body of PublicKeyPem are the same characters, so a key change must update
/// both.
/// </summary>
internal const string PublicKeySpkiBase64 =
    "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAErhkdqrIe9klAkPeD1G0PH0Cd4gUQ+FKT4wlK3ev5mr2VfnsStauOcoJUcdxkMAQ0nvE1aG470BHQs24qHz7/og==";
internal static string PublicKeyPem =>
    "-----BEGIN PUBLIC KEY-----\nMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAErhkdqrIe9klAkPeD1G0PH0Cd4gUQ+FKT4wlK3ev5mr2VfnsStauOcoJUcdxkMAQ0nvE1aG470BHQs24qHz7/og==\n-----END PUBLIC KEY-----";

internal static Uri GetSignatureUri(Uri manifestUri) =>
    new UriBuilder(manifestUri){Path=manifestUri.AbsolutePath+".sig",Fragment=string.Empty}.Uri;

internal static bool Verify(
    ReadOnlySpan<byte> manifestBytes,
    ReadOnlySpan<byte> signatureBytes,
    string verificationPublicKeyPem)
{
    // Bad input returns false rather than throwing. The size caps match the ones the installer
    // uses when reading.
    if(manifestBytes.IsEmpty||manifestBytes.Length>1024*1024||
        signatureBytes.IsEmpty||signatureBytes.Length>4096||
        string.IsNullOrWhiteSpace(verificationPublicKeyPem))
        return false;
    // Any byte above 0x7F is rejected here, because ASCII decoding would otherwise turn it into
    // '?' silently.
    foreach(var value in signatureBytes)
        if(value>0x7f)
            return false;
    // Trim removes surrounding whitespace such as a trailing newline. Whitespace inside the text
    // is then rejected by the alphabet check.
    var signatureText=Encoding.ASCII.GetString(signatureBytes).Trim();
    if(signatureText.Length==0)
        return false;
    // Only base64 characters are allowed, because FromBase64String would otherwise accept embedded
    // whitespace.
    foreach(var ch in signatureText)
        if(!((ch>='A'&&ch<='Z')||(ch>='a'&&ch<='z')||
            (ch>='0'&&ch<='9')||ch=='+'||ch=='/'||ch=='='))
            return false;

    try
    {
        var signature=Convert.FromBase64String(signatureText);
        using var ecdsa=ECDsa.Create();
        ecdsa.ImportFromPem(verificationPublicKeyPem);
        var parameters=ecdsa.ExportParameters(false);
        // Only a 256-bit key on this exact named curve is accepted, so a different key in the PEM
        // fails even if its signature is valid.
        if(ecdsa.KeySize!=256||parameters.Curve.Oid.Value!="1.2.840.10045.3.1.7")
            return false;
        // The signature must be DER-encoded and cover the raw manifest bytes hashed with SHA-256.
        return ecdsa.VerifyData(
            manifestBytes,
            signature,
            HashAlgorithmName.SHA256,
            DSASignatureFormat.Rfc3279DerSequence);
    }
    catch(Exception exception) when(
        exception is CryptographicException or FormatException or ArgumentException)
    {
        // A malformed key, bad base64 or wrong argument means "not verified". Other exception
        // types still propagate.
        return false;
    }
}
}

internal sealed class UpdateManifestSourceSelector
{
    private IServerHttpClientFactory _factory;

    public UpdateManifestSourceSelector(IServerHttpClientFactory factory)
    {
        _factory=factory;
    }

    /// <summary>
    /// Picks the release manifest: the server's role-bound Test channel when this device is
    /// admitted to it, otherwise the configured public manifest. With <paramref name="requireTestChannel"/>
    /// a refusal of the Test channel is raised as the server's HTTP error instead of falling back.
    /// </summary>
    public async Task<string> SelectAsync(HttpClient http,UpdateOptions updates,ServerConnectionOptions server,
        CancellationToken cancellationToken,bool requireTestChannel=false)
    {
        // An unknown product fails before any network call. "PelroTro Client" and "PelroTro
        // Gateway" share the gateway channel.
        if(!TryGetRole(updates.ProductName,out var role))
            throw new InvalidDataException("Update product has no known role.");
        if(!Uri.TryCreate((server.ServerBaseUrl??"").TrimEnd('/')+"/",UriKind.Absolute,out var origin)||
            origin.Scheme is not ("https" or "http"))
        {
            if(requireTestChannel)
                throw new InvalidOperationException("Server address is not configured.");
            return updates.ManifestUrl;
        }
        var testManifest=new Uri(origin,$"api/test-updates/v1/{role}/manifest.json");
        using var request=new HttpRequestMessage(HttpMethod.Head,testManifest);
        // HEAD with ResponseHeadersRead checks only admission, without downloading the manifest
        // body.
        using var response=await http.SendAsync(request,HttpCompletionOption.ResponseHeadersRead,cancellationToken).ConfigureAwait(false);
        if(response.IsSuccessStatusCode)
            return testManifest.AbsoluteUri;
        // A 404, 403 or 401 means "not admitted" and falls back to the public manifest. Any other
        // failure status throws. With requireTestChannel, every non-success status throws.
        if(requireTestChannel||response.StatusCode is not (System.Net.HttpStatusCode.NotFound or
               System.Net.HttpStatusCode.Forbidden or System.Net.HttpStatusCode.Unauthorized))
            response.EnsureSuccessStatusCode();
        return updates.ManifestUrl;
    }

    private static bool TryGetRole(string? product,out string role)
    {
        role=product switch
        {
            "PelroTro Engineer"=>"engineer",
            "PelroTro Gateway" or "PelroTro Client"=>"gateway",
            _=>string.Empty
        };
        // An empty role marks a product with no mapping.
        return role.Length>0;
    }
}
