/*
 * The display language. Choice is held here rather than in AppModel, which saves it through Key and
 * restores it through Parse; S picks the Chinese or the English text at the moment it is called.
 */
using System.Globalization;

namespace PingQi.Core;

public enum LanguageChoice { System, Zh, En }

public static class Lang
{
    public static LanguageChoice Choice { get; set; }

    /// <summary>Zh, or System while Windows' display language is Chinese.</summary>
    public static bool Chinese => Choice == LanguageChoice.Zh ||
        (Choice == LanguageChoice.System && CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "zh");

    public static string S(string chinese, string english) => Chinese ? chinese : english;

    public static string Key(LanguageChoice choice) => choice.ToString().ToLowerInvariant();

    /// <summary>Null or an unknown key gives System.</summary>
    public static LanguageChoice Parse(string? key) => Enum.GetValues<LanguageChoice>().FirstOrDefault(c => Key(c) == key);
}
