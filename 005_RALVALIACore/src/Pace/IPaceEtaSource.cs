/*
 * Supplies the current PaceEta through a read-only property.
 */
namespace RALVALIA.Core.Pace;

public interface IPaceEtaSource
{
    PaceEta Current { get; }
}
