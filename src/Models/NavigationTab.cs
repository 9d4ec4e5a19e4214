/*
 * Enumeration of the application's main navigation tabs.
 */
using EnigmaSuite.Services;

namespace EnigmaSuite.Models;

public enum NavigationTab
{
    Remote,
    TimersAndMovies,
    Channels,
    SettingsSync,
    Bootlogo,
    BoxManager,
    Support
}
