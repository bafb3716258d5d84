/*
 * Checks setup asynchronously, returning a snapshot, and applies one fix asynchronously.
 */
namespace RALVALIA.Core.Readiness;

public interface ISetupReadiness
{
    Task<SetupReadinessSnapshot> CheckAsync();

    Task PerformAsync(ReadinessFix fix);
}
