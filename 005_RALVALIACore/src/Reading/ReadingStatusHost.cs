/*
 * Where the status shows, stage or home; Stage is the default.
 */
namespace RALVALIA.Core.Reading;

public enum ReadingStatusHost
{
    Stage,
    Home,
}
