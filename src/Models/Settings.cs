/*
 * Enumerations for settings categories, tuner families and tuner compatibility results; each
 * includes a catch-all member such as All, Unknown or Misc.
 */
using System.Windows;
using EnigmaSuite.Services;

namespace EnigmaSuite.Models;

public enum SettingsCategory
{
    All,
    Tuners,
    SkinAndDisplay,
    Recording,
    Language,
    Epg,
    Timezone,
    Plugins,
    Usage,
    Misc
}

public enum TunerFamily
{
    Cable,
    Satellite,
    Terrestrial,
    Unknown
}

public enum TunerCompatibilityType
{
    NotTuner,
    Compatible,
    IncompatibleType,
    MissingInTarget,
    Unknown
}
