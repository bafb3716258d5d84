/*
 * Opens settings at a section; a null section names none.
 */
namespace RALVALIA.Presentation;

public interface ISettingsNavigator
{
    void Open(SettingsSection? section);
}
