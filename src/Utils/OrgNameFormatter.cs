/*
 * Abbreviates a legal-form phrase at the start of an organisation name and collapses whitespace
 * runs to single spaces.
 */
using System.Text.RegularExpressions;

namespace EvvoDex.Utils;

/// <summary>Сокращает организационно-правовую форму в названии организации.</summary>
public static class OrgNameFormatter
{
    /// <summary>
    /// Each pattern is anchored at the start and ignores case and spacing between words, so only a
    /// form that opens the name is shortened.
    /// </summary>
    private static readonly (Regex Pattern, string Short)[] Forms =
    {
        (new Regex(@"^\s*Общество\s+с\s+ограниченной\s+ответственностью", RegexOptions.IgnoreCase), "ООО"),
        (new Regex(@"^\s*Публичное\s+акционерное\s+общество", RegexOptions.IgnoreCase), "ПАО"),
        (new Regex(@"^\s*Непубличное\s+акционерное\s+общество", RegexOptions.IgnoreCase), "НАО"),
        (new Regex(@"^\s*Закрытое\s+акционерное\s+общество", RegexOptions.IgnoreCase), "ЗАО"),
        (new Regex(@"^\s*Открытое\s+акционерное\s+общество", RegexOptions.IgnoreCase), "ОАО"),
        (new Regex(@"^\s*Акционерное\s+общество", RegexOptions.IgnoreCase), "АО"),
        (new Regex(@"^\s*Индивидуальный\s+предприниматель", RegexOptions.IgnoreCase), "ИП"),
        (new Regex(@"^\s*Автономная\s+некоммерческая\s+организация", RegexOptions.IgnoreCase), "АНО"),
    };

    /// <summary>Пустое название — «-».</summary>
    public static string Shorten(string? orgName)
    {
        if (string.IsNullOrWhiteSpace(orgName)) return "-";
        var name = orgName.Trim();
        foreach (var (pattern, shortForm) in Forms)
        {
            if (pattern.IsMatch(name))
                return Regex.Replace(pattern.Replace(name, shortForm, 1), @"\s+", " ").Trim();
        }
        // Names with no known form only get whitespace collapsed; the ends were already trimmed.
        return Regex.Replace(name, @"\s+", " ");
    }
}
