using System.Runtime.CompilerServices;

// Tests reach the broker framing loop, the admission gate, report queueing and the update store.
[assembly: InternalsVisibleTo("PelroTro.Tests")]
