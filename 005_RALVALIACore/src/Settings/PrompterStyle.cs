/*
 * Two prompter styles; UnderTheCamera is the zero default.
 */
namespace RALVALIA.Core.Settings;

public enum PrompterStyle
{
    UnderTheCamera,
    FullScreen,
}
