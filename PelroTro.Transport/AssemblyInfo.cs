using System.Runtime.CompilerServices;

// Tests reach the internal update trust checks (manifest signature with a test key, ZIP ranges) and queue internals.
[assembly: InternalsVisibleTo("PelroTro.Tests")]
