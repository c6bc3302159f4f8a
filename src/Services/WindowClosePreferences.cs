/*
 * The saved answer to "what does closing the main window do": ask, exit or go to the tray. It is
 * kept with LocalPreferences; setting it saves and raises Changed so an open settings page and
 * the main window follow. A stored value outside the enum reads as Ask.
 */
namespace PelleNor.Services;

public static class WindowClosePreferences
{
    private const string Key = "window.close-behavior";
    public static event Action? Changed;

    public static WindowCloseBehavior Current
    {
        get => LocalPreferences.Read(Key, WindowCloseBehavior.Ask) is var value && Enum.IsDefined(value) ? value : WindowCloseBehavior.Ask;
        set
        {
            if (!Enum.IsDefined(value) || value == Current) return;
            LocalPreferences.Save(Key, value);
            Changed?.Invoke();
        }
    }
}
