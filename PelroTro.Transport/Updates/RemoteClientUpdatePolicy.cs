/*
 * Decides whether an engineer may force an update of a remote client, and returns a user-facing
 * message explaining the decision. Checks run in a fixed order: the versions must both parse, then
 * they must differ, then the client must be online, then it must have no active session. Last
 * comes the direction of the difference. Only a mismatch that passes all of these sets
 * CanRequestUpdate.
 */
namespace PelroTro.Transport.Updates;

public sealed record RemoteClientUpdateEligibility(
    bool HasVersionMismatch,
    bool CanRequestUpdate,
    string Message,
    bool IsVersionKnown = true);

public static class RemoteClientUpdatePolicy
{
    public static RemoteClientUpdateEligibility Evaluate(
        string? engineerVersion,
        string? clientVersion,
        bool clientOnline,
        bool clientHasActiveSession)
    {
        if (!UpdateVersionComparer.TryCompare(engineerVersion, clientVersion, out var comparison))
        {
            // Comparing the engineer version with itself tests whether that string alone parses;
            // if it does, the failed comparison is blamed on the client version.
            var message = !UpdateVersionComparer.TryCompare(engineerVersion, engineerVersion, out _)
                ? string.IsNullOrWhiteSpace(engineerVersion)
                    ? "Версия Engineer не получена. Проверьте сведения о приложении."
                    : "Версия Engineer не распознана. Проверьте установленную сборку."
                : string.IsNullOrWhiteSpace(clientVersion)
                    ? "Версия Client ещё не получена. Обновите данные об объекте."
                    : "Версия Client не распознана. Сначала обновите данные об объекте.";
            // IsVersionKnown is false only on this path; HasVersionMismatch is false because no
            // comparison exists.
            return new(false, false, message, false);
        }
        if (comparison == 0)
        {
            return new(false, false, "Версии Engineer и Client совпадают.");
        }
        if (!clientOnline)
        {
            return new(true, false, "Принудительное обновление станет доступно, когда Client появится в сети.");
        }
        if (clientHasActiveSession)
        {
            return new(true, false, "Сначала завершите активную сетевую сессию Client.");
        }
        // A negative comparison is reported as the client being newer, which would be a downgrade,
        // so only a positive comparison allows the request.
        return comparison < 0
            ? new(
                true, false,
                "Client новее Engineer. Сначала обновите Engineer, "
                + "чтобы не пытаться понизить версию Client.")
            : new(
                true,
                true,
                "Client можно принудительно обновить до актуальной версии официального канала.");
    }
}
