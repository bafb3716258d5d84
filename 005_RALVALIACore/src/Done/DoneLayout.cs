/*
 * Two layouts; Free comes first, so it is the zero default.
 */
namespace RALVALIA.Core.Done;

public enum DoneLayout
{
    Free,
    Pro,
}
