/*
 * Switches the application's strings at runtime by loading a per-language XAML resource dictionary
 * and merging it into the application resources. Before adding the new one, it removes the first
 * merged dictionary loaded from the localization folder.
 */
using System.Windows;

namespace DRAVALIX.Services;

public sealed class LocalizationService
{
  public void ApplyLanguage(string languageCode)
  {
    // Only "en", in any casing, selects English; anything else, including null or "de", falls back
    // to "pl".
    var normalizedLanguage = string.Equals(languageCode, "en", StringComparison.OrdinalIgnoreCase) ? "en" : "pl";
    var dictionaryUri = new Uri(
        "/DRAVALIX;component/Localization/Strings." + normalizedLanguage + ".xaml",
        UriKind.Relative);
    var dictionary = new ResourceDictionary { Source = dictionaryUri };

    var dictionaries = Application.Current.Resources.MergedDictionaries;
    var existingDictionary = dictionaries.FirstOrDefault(IsLanguageDictionary);
    if (existingDictionary is not null)
    {
      dictionaries.Remove(existingDictionary);
    }

    dictionaries.Add(dictionary);
  }

  static bool IsLanguageDictionary(ResourceDictionary dictionary) =>
      (dictionary.Source?.OriginalString ?? string.Empty)
      .Contains("/Localization/Strings.", StringComparison.OrdinalIgnoreCase);
}
