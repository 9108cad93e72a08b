using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Text.Json;

namespace VelbeVel.Core.Localization;

/// <summary>
/// Le lingue dell'interfaccia. <see cref="Current"/> è quella effettivamente messa,
/// <see cref="Set"/> ne sceglie una: una lingua che non c'è ricade su quella del
/// sistema, senza errore.
/// </summary>
public static class Languages
{
    public const string Base = "it";
    public const string Auto = "auto";

    /// <summary>codice -> nome mostrato. L'ordine è quello del menu.</summary>
    public static readonly IReadOnlyDictionary<string, string> Supported = new Dictionary<string, string>
    {
        [Base] = "Italiano",
        ["en"] = "English",
    };

    /// <summary>
    /// Initialized from the system UI culture at type load, before any Set call.
    /// </summary>
    private static string _current = Detect(CultureInfo.CurrentUICulture);
    public static string Current => _current;

    /// <summary>Le stringhe usano la cultura della lingua scelta, non quella del sistema.</summary>
    public static CultureInfo Culture => CultureInfo.GetCultureInfo(_current);

    public static event Action? Changed;

    /// <summary>
    /// Vuota, "auto" o non supportata: si usa la lingua del sistema.
    /// </summary>
    public static void Set(string? language)
    {
        var chosen = string.IsNullOrEmpty(language) || language == Auto || !Supported.ContainsKey(language)
            ? Detect(CultureInfo.CurrentUICulture)
            : language;

        // Changed fires only when the effective language actually changes.
        if (chosen == _current)
        {
            return;
        }

        _current = chosen;
        Changed?.Invoke();
    }

    /// <summary>Il codice della cultura se è supportato, altrimenti l'inglese.</summary>
    public static string Detect(CultureInfo culture)
    {
        var code = culture.TwoLetterISOLanguageName;
        // Only the two-letter code is checked, so "it-CH" maps to "it"; unsupported languages go
        // to English, not the base language.
        return Supported.ContainsKey(code) ? code : "en";
    }
}

/// <summary>
/// Traduzione per chiave dei cataloghi JSON incorporati nell'assembly, o di quelli
/// passati al costruttore. Una chiave che manca nella lingua richiesta ricade
/// sull'italiano, e infine sulla chiave stessa.
/// </summary>
public sealed class Localizer
{
    private readonly Dictionary<string, Dictionary<string, string>> _catalogs = [];

    public Localizer(Assembly assembly, string prefix)
    {
        foreach (var code in Languages.Supported.Keys)
        {
            using var stream = assembly.GetManifestResourceStream(prefix + code + ".json");
            if (stream is null)
            {
                continue;
            }
            // A missing resource for a supported language is skipped; only the base language is
            // required.
            _catalogs[code] = Parse(stream);
        }

        if (!_catalogs.ContainsKey(Languages.Base))
        {
            throw new InvalidOperationException("Manca il file della lingua base (" + prefix + Languages.Base + ".json).");
        }
    }

    /// <summary>
    /// This constructor does not require the base catalog; lookups then fall back straight to the
    /// key.
    /// </summary>
    public Localizer(IDictionary<string, Dictionary<string, string>> catalogs)
    {
        foreach (var (code, catalog) in catalogs)
        {
            _catalogs[code] = catalog;
        }
    }

    /// <summary>
    /// Le chiavi che hanno davvero una traduzione per <paramref name="language"/>;
    /// vuoto se la lingua non ha un catalogo.
    /// </summary>
    public IReadOnlyDictionary<string, string> Catalog(string language)
        => _catalogs.TryGetValue(language, out var c) ? c : new Dictionary<string, string>();

    /// <summary>
    /// Notazione a indice solo in lettura: traduce nella lingua corrente.
    /// </summary>
    public string this[string key] => Get(key, Languages.Current);

    /// <summary>Traduce e poi compone gli argomenti nel formato .NET.</summary>
    public string Format(string key, params object[] args)
        => string.Format(Languages.Culture, Get(key, Languages.Current), args);

    /// <remarks>
    /// La chiave al posto della frase quando manca anche in italiano: una schermata
    /// sbagliata si vede subito.
    /// </remarks>
    public string Get(string key, string language)
    {
        if (_catalogs.TryGetValue(language, out var here) && here.TryGetValue(key, out var value))
        {
            return value;
        }
        if (_catalogs.TryGetValue(Languages.Base, out var base_) && base_.TryGetValue(key, out value))
        {
            return value;
        }
        return key;
    }

    /// <summary>
    /// Differenze strutturali tra i cataloghi e l'italiano — caso vuoto: coincidono tutti.
    /// </summary>
    public IReadOnlyList<string> Problems()
    {
        var problems = new List<string>();
        var italian = Catalog(Languages.Base);

        foreach (var code in _catalogs.Keys.Where(l => l != Languages.Base))
        {
            var catalog = _catalogs[code];

            foreach (var key in italian.Keys.Except(catalog.Keys))
            {
                problems.Add($"{code}: manca \"{key}\"");
            }
            foreach (var key in catalog.Keys.Except(italian.Keys))
            {
                problems.Add($"{code}: \"{key}\" non esiste in italiano");
            }
            foreach (var key in italian.Keys.Intersect(catalog.Keys))
            {
                // Only the placeholder indices are compared: {0:N0} and {0} count as the same,
                // while a missing {1} is reported.
                if (!Placeholders(italian[key]).SetEquals(Placeholders(catalog[key])))
                {
                    problems.Add($"{code}: segnaposto diversi in \"{key}\"");
                }
            }
        }

        // Also reports supported languages that have no catalog at all.
        foreach (var code in Languages.Supported.Keys.Where(l => !_catalogs.ContainsKey(l)))
        {
            problems.Add($"{code}: file della lingua mancante");
        }
        return problems;
    }

    private static HashSet<string> Placeholders(string text)
        => Regex.Matches(text, @"\{(\d+)(?:[:,][^}]*)?\}").Select(m => m.Groups[1].Value).ToHashSet();

    /// <summary>
    /// I cataloghi possono contenere commenti e virgole finali.
    /// </summary>
    private static Dictionary<string, string> Parse(Stream stream)
        => JsonSerializer.Deserialize<Dictionary<string, string>>(
               stream,
               new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true })
           ?? [];
}
