/*
 * Paired calls that raise process priority and later restore it.
 */
namespace RALVALIA.Core.Reading;

public interface IProcessPriority
{
    void Raise();

    void Restore();
}
