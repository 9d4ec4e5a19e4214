/*
 * XAML markup extension behind {services:L Key=...}: gives the string for Key from the language
 * dictionary that LocalizationService has loaded, read when the element is built.
 */
using System;
using System.Windows.Markup;

namespace EnigmaSuite.Services
{
    public class LExtension : MarkupExtension
    {
        public string Key { get; set; } = string.Empty;

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return LocalizationService.Instance.GetString(Key);
        }
    }
}
