/*
 * Flags misspelled words and a few fixed Portuguese usage errors in text items. It checks each
 * word against a pt_BR Hunspell dictionary, a per-user word list file and built-in technical
 * tokens. Check scans each item's text with the word pattern, skips words shorter than three
 * letters or accepted by any of those sources, and reports each word at most once per shape index.
 * It then runs context checks that share the same seen set. AddToDictionary updates both the
 * in-memory set and the file, so later Check calls on the same instance accept the word.
 */
using System.Text.RegularExpressions;
using WeCantSpell.Hunspell;

namespace BelteNex.Review;

internal sealed class SpellingReviewService
{
    /// <summary>
    /// Matches runs of Latin letters, including the accented Latin-1 ranges, optionally joined by
    /// single hyphens or apostrophes, so "guarda-chuva" or "d'água" counts as one word.
    /// </summary>
    private static readonly Regex Words = new(@"[A-Za-zÀ-ÖØ-öø-ÿ]+(?:[-'][A-Za-zÀ-ÖØ-öø-ÿ]+)*", RegexOptions.Compiled);
    private static readonly HashSet<string> TechnicalTokens = new(StringComparer.OrdinalIgnoreCase)
    {
        "PED", "DPI", "RGB", "CMYK", "PDF", "JPG", "PNG", "CPF", "CNPJ", "PIX", "WWW", "BANNER", "CORELDRAW", "POWERCLIP"
    };

    private readonly WordList _dictionary;
    private readonly string _customDictionaryPath;
    private readonly HashSet<string> _customWords;

    public SpellingReviewService()
    {
        var appBase = AppContext.BaseDirectory;
        _dictionary = WordList.CreateFromFiles(Path.Combine(appBase, "Dictionaries", "pt_BR.dic"));
        var dataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BelteNex");
        Directory.CreateDirectory(dataDirectory);
        _customDictionaryPath = Path.Combine(dataDirectory, "dicionario-personalizado.txt");
        // Blank lines are dropped, and lookups ignore case, so "Pix" in the file also accepts
        // "PIX" in the text.
        _customWords = File.Exists(_customDictionaryPath)
            ? File.ReadAllLines(_customDictionaryPath).Where(word => !string.IsNullOrWhiteSpace(word)).ToHashSet(StringComparer.OrdinalIgnoreCase)
            : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
    }

    public IReadOnlyList<SpellingIssue> Check(IEnumerable<BelteNex.Corel.CorelTextItem> textItems, string source = "Texto editável")
    {
        var issues = new List<SpellingIssue>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var item in textItems)
        {
            foreach (Match match in Words.Matches(item.Text))
            {
                var word = match.Value.Trim('-', '\'');
                // Words under three letters, such as "de" or "ou", are never reported.
                if (word.Length < 3 || _customWords.Contains(word) || IsTechnicalToken(word) || _dictionary.Check(word))
                    continue;
                // Keying on shape index plus word means a misspelling repeated inside one shape is
                // reported once, but the same misspelling in two shapes is reported twice.
                var key = $"{item.ShapeIndex}:{word}";
                if (!seen.Add(key))
                    continue;
                // Only the first five Hunspell suggestions are kept.
                var suggestions = _dictionary.Suggest(word).Take(5).ToArray();
                issues.Add(new SpellingIssue(item.ShapeIndex, word, ShortContext(item.Text), suggestions, source));
            }

            AddContextIssues(item, issues, seen, source);
        }

        return issues;
    }

    public void AddToDictionary(string word)
    {
        // A word already present in any letter case is not appended again, so the file gets no
        // duplicate lines.
        if (!_customWords.Add(word))
            return;
        File.AppendAllLines(_customDictionaryPath, [word]);
    }

    private static bool IsTechnicalToken(string word)
        => TechnicalTokens.Contains(word) || word.Equals("com", StringComparison.OrdinalIgnoreCase) || word.Equals("br", StringComparison.OrdinalIgnoreCase);

    private static void AddContextIssues(BelteNex.Corel.CorelTextItem item, List<SpellingIssue> issues, HashSet<string> seen, string source)
    {
        if (Regex.IsMatch(item.Text, @"\bVENDESSE\b", RegexOptions.IgnoreCase))
            AddIssue("vendesse", "VENDESSE", new[] { "VENDE-SE (quando for anúncio)" });
        // Only the first match per item is reported: in "ESTE CASA e ESSE LONA" only "ESTE CASA"
        // is flagged.
        var gender = Regex.Match(item.Text, @"\b(ESTE|ESSE|AQUELE)\s+(CASA|LOJA|LONA|FAIXA|CAMISETA|PROMOÇÃO)\b", RegexOptions.IgnoreCase);
        if (gender.Success)
        {
            // For example "esse loja" yields "ESSA loja": the pronoun is fixed in upper case and
            // the noun keeps its original case.
            var replacement = gender.Groups[1].Value.ToUpperInvariant() switch { "ESTE" => "ESTA", "ESSE" => "ESSA", _ => "AQUELA" };
            AddIssue("gender:" + gender.Value, gender.Value, new[] { replacement + " " + gender.Groups[2].Value });
        }

        void AddIssue(string key, string expression, string[] suggestions)
        {
            // The "context:" segment keeps these keys apart from plain word keys in the shared
            // seen set.
            if (!seen.Add($"{item.ShapeIndex}:context:{key}"))
                return;
            issues.Add(new SpellingIssue(item.ShapeIndex, expression, ShortContext(item.Text), suggestions, source));
        }
    }

    private static string ShortContext(string text)
    {
        var normalized = Regex.Replace(text, @"\s+", " ").Trim();
        // Whitespace runs collapse to single spaces, and text longer than 100 characters is cut to
        // 97 plus an ellipsis, giving 98 characters at most.
        return normalized.Length <= 100 ? normalized : normalized[..97] + "…";
    }
}

internal sealed record SpellingIssue(int ShapeIndex, string Word, string Context, IReadOnlyList<string> Suggestions, string Source = "Texto editável");
