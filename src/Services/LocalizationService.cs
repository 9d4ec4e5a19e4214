/*
 * Switches the application's string resources between a Finnish and an English ResourceDictionary
 * and tells listeners when the language changes. The configured value is "fi", "en" or "auto";
 * EffectiveLanguage turns it into the language actually loaded, and SetLanguage swaps the merged
 * dictionary that GetString and XAML lookups read. Initialize is meant for startup and raises no
 * event.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Threading;

namespace EnigmaSuite.Services
{
    public class LocalizationService
    {
        private static LocalizationService? _instance;
        /// <summary>
        /// Created on first access.
        /// </summary>
        public static LocalizationService Instance => _instance ??= new LocalizationService();

        public event Action? LanguageChanged;

        private string _currentConfiguredLanguage = "auto";

        public string CurrentConfiguredLanguage => _currentConfiguredLanguage;

        /// <summary>
        /// Any value other than "fi" or "en", including "auto" or an unknown code such as "sv",
        /// falls back to the system UI language: Finnish Windows gives "fi", any other language
        /// gives "en".
        /// </summary>
        public string EffectiveLanguage
        {
            get
            {
                if (_currentConfiguredLanguage.Equals("fi", StringComparison.OrdinalIgnoreCase)) return "fi";
                if (_currentConfiguredLanguage.Equals("en", StringComparison.OrdinalIgnoreCase)) return "en";

                // "auto" -> look at system culture
                var cultureName = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
                return cultureName.Equals("fi", StringComparison.OrdinalIgnoreCase) ? "fi" : "en";
            }
        }

        public bool IsFinnish => EffectiveLanguage == "fi";

        public void Initialize(string configuredLanguage)
        {
            SetLanguage(configuredLanguage, notify: false);
        }

        public void SetLanguage(string langCode, bool notify = true)
        {
            // Blank input becomes "auto"; other codes are stored in lower case, so "FI" and "fi"
            // behave alike.
            _currentConfiguredLanguage = string.IsNullOrWhiteSpace(langCode) ? "auto" : langCode.ToLowerInvariant();
            string effective = EffectiveLanguage;

            // Resolve dictionary source URI path
            string sourceUri = effective == "fi" ? "Resources/Strings.fi.xaml" : "Resources/Strings.en.xaml";

            try
            {
                var newDict = new ResourceDictionary { Source = new Uri(sourceUri, UriKind.Relative) };

                // Without a running Application nothing is loaded; errors while loading the
                // dictionary are swallowed, and listeners are still notified afterwards.
                if (Application.Current != null)
                {
                    // Find existing localization dictionary in application merged dictionaries
                    var mergedDictionaries = Application.Current.Resources.MergedDictionaries;
                    
                    ResourceDictionary? existingDict = null;
                    foreach (var d in mergedDictionaries)
                    {
                        // The previous language dictionary is recognized by its file name and
                        // removed, so only one of the two stays merged and its keys cannot shadow
                        // the new ones.
                        if (d.Source != null && (d.Source.OriginalString.Contains("Strings.fi.xaml") || d.Source.OriginalString.Contains("Strings.en.xaml")))
                        {
                            existingDict = d;
                            break;
                        }
                    }

                    if (existingDict != null)
                    {
                        mergedDictionaries.Remove(existingDict);
                    }
                    mergedDictionaries.Add(newDict);
                    _currentLanguageDictionary = newDict;
                }
            }
            catch (Exception)
            {
            }

            if (notify)
            {
                LanguageChanged?.Invoke();
            }
        }

        private ResourceDictionary? _currentLanguageDictionary;

        /// <summary>
        /// Searches application resources including merged dictionaries; returns the fallback when
        /// there is no Application, the key is missing or its value is not a string.
        /// </summary>
        public string GetString(string key, string fallback = "")
        {
            if (Application.Current?.Resources.Contains(key) == true)
            {
                if (Application.Current.Resources[key] is string value)
                {
                    return value;
                }
            }
            return fallback;
        }
    }
}
