/*
 * Reads an M3U playlist once, in the background, and sorts each entry into the channel, movie,
 * sports, series and music lists that the single shared instance exposes. LoadAsync runs Parse on
 * the thread pool. Parse pairs each #EXTINF title with the next URL line and passes the pair to
 * Classify, whose regex tests pick the list in a fixed order. Series episodes are grouped by show
 * name through ExtractShow. The lists are replaced together when loading ends, and then
 * LoadCompleted fires.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Serilog;
using StreamBoss.Models;

namespace StreamBoss.Services;

// Carga y clasifica la playlist M3U en canales, películas, deportes, series y música.
public sealed class IptvService
{
    public static readonly IptvService Instance = new();

    /// <summary>
    /// These are the prefix words accepted before a "|" or ":" in a title, compared ignoring case.
    /// A prefixed title whose prefix is not here is dropped entirely, so "XYZ | News" never reaches
    /// the sports or music checks.
    /// </summary>
    public static readonly HashSet<string> KnownPrefixes = new(StringComparer.OrdinalIgnoreCase)
    {
        "CO", "COL", "COLOMBIA", "MX", "MEX", "AR", "ARG", "VE", "VEN", "PE", "PER", "CL", "CHI",
        "EC", "ECU", "BO", "BOL", "PY", "PAR", "UY", "URU", "PA", "PAN", "GT", "GTM", "CU", "CUB",
        "DO", "RD", "SV", "SAL", "SALVADOR", "HN", "HOND", "NI", "NIC", "CR", "COS", "PR",
        "US", "USA", "CA", "CAN", "ES", "ESP", "PT", "BR", "BRA", "UK", "IT", "FR", "DE", "RU", "TR", "R",
        "PREMIUM", "CINE", "PPV", "INFANTIL", "KIDS", "ESPN", "FOX", "NBC", "CBS", "ABC", "CNN", "GOL"
    };

    public static readonly HashSet<string> ColombiaGroups =
        new(new[] { "CO", "COL", "COLOMBIA" }, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Holds the same country codes as the first rows of KnownPrefixes, without the other countries
    /// and the topic words.
    /// </summary>
    public static readonly HashSet<string> LatamGroups = new(StringComparer.OrdinalIgnoreCase)
    {
        "CO", "COL", "COLOMBIA", "MX", "MEX", "AR", "ARG", "VE", "VEN", "PE", "PER", "CL", "CHI",
        "EC", "ECU", "BO", "BOL", "PY", "PAR", "UY", "URU", "PA", "PAN", "GT", "GTM", "CU", "CUB",
        "DO", "RD", "SV", "SAL", "SALVADOR", "HN", "HOND", "NI", "NIC", "CR", "COS", "PR"
    };

    /// <summary>
    /// Matches an episode marker in "S01E02" style or "1x05" style, so "My Show 2x10" counts as a
    /// series episode.
    /// </summary>
    private static readonly Regex SeriesRx = new(
        @"\bS\d{1,2}E\d{1,2}\b|\b\d{1,2}[xX]\d{2,3}\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Matches a year in parentheses from 1930 through 2039, so "Film (2015)" matches and "(1925)"
    /// does not.
    /// </summary>
    private static readonly Regex MovieRx = new(
        @"\((19[3-9]\d|20[0-3]\d)\)",
        RegexOptions.Compiled);

    /// <summary>
    /// This is case-sensitive: the prefix must be one uppercase letter followed by up to seven
    /// uppercase letters or digits. "MX | Canal" matches, but "mx | Canal" does not and falls
    /// through to the checks for titles without a prefix.
    /// </summary>
    private static readonly Regex PrefixRx = new(
        @"^([A-Z][A-Z0-9]{0,7})\s*[\|:]\s*.+",
        RegexOptions.Compiled);

    private static readonly Regex SportsNoPfxRx = new(
        @"\b(NBA|MLB|NFL|NHL|UFC|MMA|FIFA|COPA|F1|FORMULA|NASCAR|GOLF|BOXING|BOX|SPORTS|DEPORT|CHAMPIONS|PREMIER LEAGUE|LA LIGA|BUNDESLIGA|SERIE A|LIGUE 1|ATP|WTA|WIMBLEDON|ROLAND GARROS|RUGBY|CRICKET|OLIMP|CYCLING|INDYCAR)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex SportsInPfxRx = new(
        @"\b(WIN\+|WIN SPORT|ESPN|FOX SPORT|DIRECTV SPORT|GOLF|UFC|MMA|NASCAR|F1|FORMULA|DEPORT|SPORT|NBA|NFL|MLB|NHL|FUTBOL|SOCCER|COPA|FIFA|CHAMPIONS|PREMIER|LA LIGA)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    private static readonly Regex MusicRx = new(
        @"\b(KARAOKE|MUSICA|MÚSICA|MUSIC|BANDA|RANCHERA|VALLENATO|CUMBIA|SALSA|REGGAETON|URBANO)\b",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    // Títulos que se descartan por contenido adulto.
    private static readonly string[] AdultWords =
    {
        "sexmex", "brazzers", "pornhub", "moms teach sex", "naughty america", "bangbros", "reality kings",
        "hustler tv", "xvideos", "xnxx", "redtube", "sex mex", "porn ", " porn", "xxxmovies", "hentai",
        "adult", "pornbox", "xxx", "onlyfans"
    };

    /// <summary>
    /// Lazily captures everything before the first episode marker that follows whitespace. "My Show
    /// - S02E10" captures "My Show -", which ExtractShow then trims to "My Show".
    /// </summary>
    private static readonly Regex ShowNameRx = new(
        @"^(.+?)\s+(?:S\d{1,2}E\d{1,2}|\d{1,2}[xX]\d{2,3}\b)",
        RegexOptions.IgnoreCase | RegexOptions.Compiled);

    /// <summary>
    /// Each list is replaced, not edited, when a load finishes, so readers should fetch the
    /// property again after LoadCompleted.
    /// </summary>
    public List<M3UEntry> Channels { get; private set; } = new();
    public List<M3UEntry> Movies { get; private set; } = new();
    public List<M3UEntry> Sports { get; private set; } = new();
    public List<SeriesGroup> Series { get; private set; } = new();
    public List<M3UEntry> Music { get; private set; } = new();

    private IptvService() { }

    public bool IsLoaded { get; private set; }
    public bool IsLoading { get; private set; }

    public event Action? LoadCompleted;

    public static string DefaultPlaylistPath =>
        System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "playlist_sNsVpusYF3.m3u");

    /// <summary>
    /// At most one load succeeds: once IsLoaded is true, further calls return at once, even with a
    /// different path. After a failure the exception is logged, IsLoaded stays false and a later
    /// call can retry. LoadCompleted fires in both cases.
    /// </summary>
    public async Task LoadAsync(string? m3uPath = null)
    {
        if (IsLoaded || IsLoading) return;
        IsLoading = true;
        var path = m3uPath ?? DefaultPlaylistPath;
        try
        {
            // File reading and regex matching run off the calling thread, and the results are
            // assigned after the await.
            var result = await Task.Run(() => Parse(path));
            Channels = result.Channels;
            Movies   = result.Movies;
            Sports   = result.Sports;
            Series   = result.Series;
            Music    = result.Music;
            IsLoaded = true;
        }
        catch (Exception ex) { Log.Warning(ex, "IptvService: fallo cargando playlist {Path}", path); }
        finally
        {
            IsLoading = false;
            LoadCompleted?.Invoke();
        }
    }

    private static (List<M3UEntry> Channels, List<M3UEntry> Movies, List<M3UEntry> Sports, List<SeriesGroup> Series, List<M3UEntry> Music) Parse(string path)
    {
        var channels   = new List<M3UEntry>();
        var movies     = new List<M3UEntry>();
        var sports     = new List<M3UEntry>();
        var music      = new List<M3UEntry>();
        // Keys ignore case, so "My Show" and "my show" episodes share one group, named with the
        // first spelling seen.
        var seriesDict = new Dictionary<string, SeriesGroup>(StringComparer.OrdinalIgnoreCase);

        // Holds the title of the latest #EXTINF line that is still waiting for its URL. It is
        // reset after use, so a URL line with no #EXTINF before it is ignored.
        string? pendingTitle = null;
        foreach (var raw in File.ReadLines(path))
        {
            var line = raw.Trim();
            if (line.StartsWith("#EXTINF:", StringComparison.OrdinalIgnoreCase))
            {
                // The title is the text after the last comma, so a title that contains commas
                // keeps only its final piece. An #EXTINF line with no comma gives an empty title,
                // which no later check matches, so that entry is dropped.
                var comma = line.LastIndexOf(',');
                pendingTitle = comma >= 0 ? line.Substring(comma + 1).Trim() : "";
            }
            else if (!line.StartsWith('#') && !string.IsNullOrWhiteSpace(line) && pendingTitle != null)
            {
                Classify(pendingTitle, line, channels, movies, sports, seriesDict, music);
                pendingTitle = null;
            }
        }

        // Series come out ordered by show name, while the other lists keep playlist order.
        return (channels, movies, sports, seriesDict.Values.OrderBy(s => s.ShowName).ToList(), music);
    }

    /// <summary>
    /// The order of the tests decides the list: adult filter, series, movie, prefixed live, then
    /// sports and music without a prefix. A title that matches none is dropped, so Channels only
    /// ever receives prefixed titles. "My Show (2010) S01E01", for example, becomes a series
    /// episode, not a movie.
    /// </summary>
    private static void Classify(string title, string url,
        List<M3UEntry> channels, List<M3UEntry> movies, List<M3UEntry> sports,
        Dictionary<string, SeriesGroup> seriesDict, List<M3UEntry> music)
    {
        // This is a plain substring test that ignores case, so any title containing one of the
        // words is skipped.
        if (AdultWords.Any(k => title.Contains(k, StringComparison.OrdinalIgnoreCase))) return;

        if (SeriesRx.IsMatch(title))
        {
            var show = ExtractShow(title);
            if (!seriesDict.TryGetValue(show, out var group))
                seriesDict[show] = group = new SeriesGroup { ShowName = show };
            group.Episodes.Add(new M3UEntry { Title = title, Url = url, Type = "Series" });
            return;
        }

        if (MovieRx.IsMatch(title))
        {
            movies.Add(new M3UEntry { Title = title, Url = url, Type = "Movie" });
            return;
        }

        var m = PrefixRx.Match(title);
        if (m.Success)
        {
            var prefix = m.Groups[1].Value.ToUpperInvariant();
            if (!KnownPrefixes.Contains(prefix)) return;
            var entry = new M3UEntry { Title = title, Url = url, Type = "Live", Group = prefix };
            // Within a known prefix, sports is checked before music, and anything else becomes a
            // channel grouped under the prefix.
            if (SportsInPfxRx.IsMatch(title)) { sports.Add(entry); return; }
            if (MusicRx.IsMatch(title)) { music.Add(entry); return; }
            channels.Add(entry);
            return;
        }

        // Titles without a prefix get fixed group names, and only sports and music are kept.
        if (SportsNoPfxRx.IsMatch(title))
        {
            sports.Add(new M3UEntry { Title = title, Url = url, Type = "Live", Group = "SPORTS" });
            return;
        }

        if (MusicRx.IsMatch(title))
            music.Add(new M3UEntry { Title = title, Url = url, Type = "Live", Group = "MUSIC" });
    }

    private static string ExtractShow(string title)
    {
        var m = ShowNameRx.Match(title);
        // If no marker follows whitespace, the whole title becomes the show name. "My Show-S01E01"
        // passes SeriesRx but fails here, so the title stays as one group.
        return m.Success ? m.Groups[1].Value.Trim(' ', '-', ':') : title;
    }
}
