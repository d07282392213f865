using System.IO.Compression;
using System.Security.Cryptography;
using PelroTro.Core.Configuration;
using Microsoft.Extensions.Options;

namespace PelroTro.Diagnostics.Runtime;

public sealed record DiagnosticsBundleRequest(
	string Role,
	string? DisplayId = null,
	string? NodeId = null,
	string? AppRunId = null,
	string? SessionId = null,
	string? AppVersion = null,
	string? Reason = null,
	string? AttemptId = null,
	Guid? CaptureId = null);

public sealed record DiagnosticsBundleResult(
	string FilePath,
	long SizeBytes);

/// <summary>
/// Resolves the effective file-system paths used by the PelroTro runtime,
/// with per-role isolation so that two PelroTro processes running on the
/// same Windows machine never contend for the same log or cache file.
/// </summary>
public sealed class RuntimePathBuilder
{
	/// <summary>
	/// Computes the effective paths from the configured <paramref name="options"/>
	/// without touching the file system.
	/// </summary>
	public RuntimePathSet Build(RuntimePathsOptions options)
	{
		var baseDirectory = ExpandPath(options.BaseDirectory);
		var logDirectory = ExpandPath(options.LogDirectory);
		var cacheDirectory = ExpandPath(options.CacheDirectory);
		var role = options.DiagnosticRole;
		if (role.Length > 0 && role is not ("engineer" or "gateway")) {
			throw new ArgumentException("Unsupported diagnostics role.", nameof(options));
		}

		return new RuntimePathSet(
			baseDirectory,
			ScopeDirectory(logDirectory, role),
			cacheDirectory) {
				DiagnosticDirectory = ScopeDirectory(Path.Combine(baseDirectory, "diagnostics"), role),
				DiagnosticQueueDirectory = ScopeDirectory(
					Path.Combine(baseDirectory, "diagnostics-queue"),
					role),
		};
	}

	/// <summary>
	/// Applies per-role subdirectory isolation when a diagnostic role is
	/// configured. When <paramref name="role"/> is empty the original
	/// directory is returned unchanged.
	/// </summary>
	public static string ScopeDirectory(string directory, string role) =>
		role.Length == 0 ? directory : Path.Combine(directory, role);

	/// <summary>
	/// Ensures the base, log, and cache directories exist on the file system.
	/// </summary>
	public RuntimePathSet EnsureCreated(RuntimePathsOptions options)
	{
		var paths = Build(options);
		Directory.CreateDirectory(paths.BaseDirectory);
		Directory.CreateDirectory(paths.LogDirectory);
		Directory.CreateDirectory(paths.CacheDirectory);
		return paths;
	}

	/// <summary>
	/// Returns default <see cref="RuntimePathsOptions"/> values located under
	/// the user's application-data folder.
	/// </summary>
	public static RuntimePathsOptions CreateDefaultOptions()
	{
		var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
		var baseDir = Path.Combine(appData, "PelroTro");
		return new RuntimePathsOptions {
			BaseDirectory = baseDir,
			LogDirectory = Path.Combine(baseDir, "logs"),
			CacheDirectory = Path.Combine(baseDir, "cache"),
		};
	}

	internal static string ExpandPath(string? path)
	{
		if (string.IsNullOrWhiteSpace(path)) {
			return Path.Combine(
					Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
					"PelroTro");
		}

		var appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
		return Environment.ExpandEnvironmentVariables(
			path.Replace("%APPDATA%", appData, StringComparison.OrdinalIgnoreCase));
	}
}

public sealed record SupportIssue(
	string Rule,
	string Source,
	string Detail);
