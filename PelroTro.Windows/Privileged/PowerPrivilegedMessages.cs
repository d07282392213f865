/*
 * Reply to a privileged power call: resulting active state plus lifecycle events to raise.
 */
using PelroTro.Windows.Power;

namespace PelroTro.Windows.Privileged;

public sealed record PowerOperationResponse(bool IsActive, PowerLifecycleEvent[] Events);
