/*
 * Carries the outcome of a licence operation. Success fills in the edition, the update expiry and
 * the machine counts. Failure carries only a message and an IsTransient flag, which the
 * registration service sets for timeouts and unreachable servers.
 */
namespace AVCue.Infrastructure.Registration;

public sealed record RegistrationResult(
    bool Succeeded,
    string Message,
    string? Edition = null,
    DateTime? UpdatesUntilUtc = null,
    int MachinesUsed = 0,
    int MaxMachines = 0,
    bool IsTransient = false)
{
    public static RegistrationResult Success(
        string message,
        string? edition = null,
        DateTime? updatesUntilUtc = null,
        int machinesUsed = 0,
        int maxMachines = 0)
        => new(true, message, edition, updatesUntilUtc, machinesUsed, maxMachines, IsTransient: false);

    public static RegistrationResult Failure(string message, bool isTransient = false)
        => new(false, message, IsTransient: isTransient);
}
