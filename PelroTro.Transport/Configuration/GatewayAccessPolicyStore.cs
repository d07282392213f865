/*
 * Persists a client access password as a base64 salt, a PBKDF2-SHA256 verifier and an iteration
 * count in a JSON file, and reads it back as a GatewayAccessPolicy. SetPassword and Disable build
 * a policy and write it through Save. Current re-reads the file on every access, and any missing,
 * disabled, incomplete or unreadable file yields a disabled policy. The public DeriveVerifier
 * recomputes a verifier for a candidate password from a stored salt and iteration count.
 */
using System.Security.Cryptography;
using System.Text.Encodings.Web;
using System.Text.Json;
using PelroTro.Core.Configuration;

namespace PelroTro.Transport.Configuration;

/// <summary>
/// Stores a random salt plus a salted PBKDF2 verifier. The plaintext password is
/// never written to disk.
/// </summary>
public sealed class GatewayAccessPolicyStore(string path) : IGatewayAccessPolicyStore
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web)
    {
        WriteIndented = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    public const int DefaultIterations = 210_000;

    private readonly string _path = path;

    public GatewayAccessPolicyStore()
        : this(Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "PelroTro",
            "client-access-policy.json"))
    {
    }

    public GatewayAccessPolicy Current => Load();

    public GatewayAccessPolicy SetPassword(string password)
    {
        // Whitespace-only passwords and passwords shorter than six characters are rejected before
        // anything is written, so the existing file stays untouched.
        if (string.IsNullOrWhiteSpace(password) || password.Length < 6)
            throw new ArgumentException("Пароль Client должен содержать не менее 6 символов.", nameof(password));

        // The salt is 24 fresh random bytes on every call, so setting the same password twice
        // stores two different verifiers.
        var salt = RandomNumberGenerator.GetBytes(24);
        var policy = new GatewayAccessPolicy(true, Convert.ToBase64String(salt),
            DeriveVerifier(password, salt, DefaultIterations), DefaultIterations);
        Save(policy);
        return policy;
    }

    public GatewayAccessPolicy Disable()
    {
        var policy = new GatewayAccessPolicy(false, "", "", DefaultIterations);
        Save(policy);
        return policy;
    }

    public static string DeriveVerifier(string password, string salt, int iterations)
    {
        if (string.IsNullOrWhiteSpace(salt))
            throw new ArgumentException("Client password salt is missing.", nameof(salt));

        return DeriveVerifier(password, Convert.FromBase64String(salt), iterations);
    }

    private static string DeriveVerifier(string password, byte[] salt, int iterations)
    {
        // Iterations are clamped to 100,000–1,000,000, so a stored count of 50,000 is derived with
        // 100,000. Load applies the same clamp, which keeps the reported count equal to the one
        // actually used.
        var derived = Rfc2898DeriveBytes.Pbkdf2(
            password,
            salt,
            Math.Clamp(iterations, 100_000, 1_000_000),
            HashAlgorithmName.SHA256,
            32);
        return Convert.ToBase64String(derived);
    }

    private GatewayAccessPolicy Load()
    {
        try
        {
            if (!File.Exists(_path)) return new GatewayAccessPolicy(false, "", "", DefaultIterations);
            var policy = JsonSerializer.Deserialize<GatewayAccessPolicy>(File.ReadAllText(_path), JsonOptions);
            if (policy is null || !policy.Enabled ||
                string.IsNullOrWhiteSpace(policy.Salt) || string.IsNullOrWhiteSpace(policy.PasswordVerifier))
            {
                return new GatewayAccessPolicy(false, "", "", DefaultIterations);
            }

            return policy with { Iterations = Math.Clamp(policy.Iterations, 100_000, 1_000_000) };
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException or FormatException)
        {
            // The listed read and parse failures degrade to a disabled policy instead of throwing
            // to the caller.
            return new GatewayAccessPolicy(false, "", "", DefaultIterations);
        }
    }

    private void Save(GatewayAccessPolicy policy)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
        var temp = _path + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(policy, JsonOptions));
        // The full JSON goes to a .tmp file first and is then moved over the target, so a write
        // that fails part way leaves the previous file in place.
        File.Move(temp, _path, overwrite: true);
    }
}
