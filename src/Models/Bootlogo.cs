/*
 * Enumerations for boot image slots, scaling modes, output resolutions and Enigma2 image
 * distributions. Extension methods map each value to a receiver file name, a directory, pixel
 * dimensions or bilingual display text. Display text checks LocalizationService.Instance.IsFinnish
 * on every call, so it follows the language at the moment it is read. Every switch has a fallback
 * arm, so values cast from integers outside the declared members still return something.
 */
using EnigmaSuite.Services;

namespace EnigmaSuite.Models;

/// <summary>
/// Members take implicit values 0 to 4 in declaration order, so reordering them changes their
/// numeric values.
/// </summary>
public enum BootlogoType
{
    Bootlogo,
    BootlogoWait,
    Backdrop,
    Reboot,
    Switchoff
}

public enum ScalingMode
{
    Pad,
    Crop,
    Stretch
}

public enum ResolutionOption
{
    FHD1080,
    HD720,
    UHD4K
}

public enum EnigmaImageDistro
{
    Auto,
    VTi,
    OpenATV,
    BlackHole,
    OpenPLi
}

public static class BootlogoExtensions
{
    /// <summary>
    /// Gives the .mvi file name for a slot; any undefined value falls back to bootlogo.mvi.
    /// </summary>
    public static string FileName(this BootlogoType type)
    {
        return type switch
        {
            BootlogoType.Bootlogo => "bootlogo.mvi",
            BootlogoType.BootlogoWait => "bootlogo_wait.mvi",
            BootlogoType.Backdrop => "backdrop.mvi",
            BootlogoType.Reboot => "reboot.mvi",
            BootlogoType.Switchoff => "switchoff.mvi",
            _ => "bootlogo.mvi"
        };
    }
    
    /// <summary>
    /// English is the default branch; Finnish names are returned only when IsFinnish is true, and
    /// undefined values show their enum text.
    /// </summary>
    public static string DisplayName(this BootlogoType type)
    {
        if (!LocalizationService.Instance.IsFinnish)
        {
            return type switch
            {
                BootlogoType.Bootlogo => "Startup image (bootlogo)",
                BootlogoType.BootlogoWait => "Loading image (bootlogo_wait)",
                BootlogoType.Backdrop => "Backdrop (backdrop)",
                BootlogoType.Reboot => "Reboot image (reboot)",
                BootlogoType.Switchoff => "Shutdown image (switchoff)",
                _ => type.ToString()
            };
        }

        return type switch
        {
            BootlogoType.Bootlogo => "Käynnistyskuva (bootlogo)",
            BootlogoType.BootlogoWait => "Latauskuva (bootlogo_wait)",
            BootlogoType.Backdrop => "Taustakuva (backdrop)",
            BootlogoType.Reboot => "Uudelleenkäynnistys (reboot)",
            BootlogoType.Switchoff => "Sammutuskuva (switchoff)",
            _ => type.ToString()
        };
    }
    
    /// <summary>
    /// Uses the same language switch as DisplayName, but undefined values give an empty string
    /// rather than the enum text.
    /// </summary>
    public static string Description(this BootlogoType type)
    {
        if (!LocalizationService.Instance.IsFinnish)
        {
            return type switch
            {
                BootlogoType.Bootlogo => "Appears first when device turns on.",
                BootlogoType.BootlogoWait => "Appears while GUI (Enigma2) is loading.",
                BootlogoType.Backdrop => "Background image for radio mode or menus.",
                BootlogoType.Reboot => "Appears when device is rebooting.",
                BootlogoType.Switchoff => "Appears when device goes into deep standby.",
                _ => ""
            };
        }

        return type switch
        {
            BootlogoType.Bootlogo => "Näkyy ensimmäisenä laitteen käynnistyessä.",
            BootlogoType.BootlogoWait => "Näkyy käyttöliittymän (Enigma2) latautuessa.",
            BootlogoType.Backdrop => "Radiotilan tai valikon taustakuva.",
            BootlogoType.Reboot => "Näkyy laitteen käynnistyessä uudelleen.",
            BootlogoType.Switchoff => "Näkyy laitteen sammuessa lepotilaan.",
            _ => ""
        };
    }
}

public static class ScalingModeExtensions
{
    /// <summary>
    /// Labels keep the English mode name in parentheses in both languages; undefined values show
    /// the enum text.
    /// </summary>
    public static string DisplayName(this ScalingMode mode)
    {
        if (!LocalizationService.Instance.IsFinnish)
        {
            return mode switch
            {
                ScalingMode.Pad => "Black borders (Pad/Letterbox)",
                ScalingMode.Crop => "Crop to fill (Crop/Fill)",
                ScalingMode.Stretch => "Stretch to screen (Stretch)",
                _ => mode.ToString()
            };
        }

        return mode switch
        {
            ScalingMode.Pad => "Mustat reunat (Pad/Letterbox)",
            ScalingMode.Crop => "Rajaa kuva-alaan (Crop/Fill)",
            ScalingMode.Stretch => "Venytä kuva-alaan (Stretch)",
            _ => mode.ToString()
        };
    }
}

public static class ResolutionOptionExtensions
{
    /// <summary>
    /// Labels are the same in both languages and repeat the pixel sizes that Dimensions returns, so
    /// the two methods must change together.
    /// </summary>
    public static string DisplayName(this ResolutionOption res)
    {
        return res switch
        {
            ResolutionOption.FHD1080 => "1080p Full HD (1920 × 1080)",
            ResolutionOption.HD720 => "720p HD (1280 × 720)",
            ResolutionOption.UHD4K => "4K Ultra HD (3840 × 2160)",
            _ => res.ToString()
        };
    }

    /// <summary>
    /// FHD1080 has no arm of its own: it shares the default with undefined values, so
    /// (ResolutionOption)99 gives 1920 × 1080.
    /// </summary>
    public static (int width, int height) Dimensions(this ResolutionOption res)
    {
        return res switch
        {
            ResolutionOption.HD720 => (1280, 720),
            ResolutionOption.UHD4K => (3840, 2160),
            _ => (1920, 1080)
        };
    }
}

public static class EnigmaImageDistroExtensions
{
    /// <summary>
    /// Only Auto is localized; distribution names are the same in both languages.
    /// </summary>
    public static string DisplayName(this EnigmaImageDistro distro)
    {
        return distro switch
        {
            EnigmaImageDistro.Auto => LocalizationService.Instance.IsFinnish ? "Automaattinen tunnistus" : "Automatic detection",
            EnigmaImageDistro.VTi => "Vu+ VTi Image",
            EnigmaImageDistro.OpenATV => "OpenATV",
            EnigmaImageDistro.BlackHole => "Black Hole / OpenBlackHole",
            EnigmaImageDistro.OpenPLi => "OpenPLi",
            _ => distro.ToString()
        };
    }

    /// <summary>
    /// Only OpenATV and OpenPLi map to /usr/share/enigma2. VTi, BlackHole, Auto and undefined
    /// values all get /usr/share/vuplus-bootlogo, so Auto is not resolved here.
    /// </summary>
    public static string BootlogoPath(this EnigmaImageDistro distro)
    {
        return distro switch
        {
            EnigmaImageDistro.OpenATV or EnigmaImageDistro.OpenPLi => "/usr/share/enigma2",
            _ => "/usr/share/vuplus-bootlogo"
        };
    }
}
