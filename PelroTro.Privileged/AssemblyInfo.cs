using System.Runtime.CompilerServices;

// The service deletes legacy files through ReleaseFileInventory's size-checked match; tests reach the inventory parser.
[assembly: InternalsVisibleTo("PelroTro.PrivilegedService")]
[assembly: InternalsVisibleTo("PelroTro.Tests")]
