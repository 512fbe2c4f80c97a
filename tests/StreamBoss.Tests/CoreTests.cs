/*
 * Tests the services against real files in a fresh directory from TestFiles.NewDir. One shared
 * playlist feeds both M3U import and IPTV cataloguing. WAV files are scanned into a library.db
 * database. Icecast source connections and metadata updates are checked against a local
 * FakeIcecast, and settings go through a save and load. M3UService, IptvService and
 * AppSettingsService are reached through their Instance singletons, so their state is shared
 * across these tests.
 */
using System.Text;
using StreamBoss.Models;
using StreamBoss.Services;

namespace StreamBoss.Tests;

public class M3UTests
{
    /// <summary>
    /// There are seven entries, and the last URL has no #EXTINF line. The mix of group-title,
    /// tvg-logo, "CO |"/"ZZ |" prefixes and S01Exx titles gives each classification asserted below
    /// a case to hit.
    /// </summary>
    private const string Playlist = """
        #EXTM3U
        #EXTINF:-1 tvg-logo="http://logo/cn.png" group-title="Noticias",CO | Canal Noticias
        http://tv.example/cn.m3u8
        #EXTINF:-1 group-title="Peliculas",Gran Película (1999)
        http://tv.example/movie.mp4
        #EXTINF:-1 group-title="Series Drama",Mi Serie S01E02
        http://tv.example/s1e2.mp4
        #EXTINF:-1 group-title="Series Drama",Mi Serie S01E03
        http://tv.example/s1e3.mp4
        #EXTINF:-1,CO | ESPN HD
        http://tv.example/espn.m3u8
        #EXTINF:-1,ZZ | Desconocido
        http://tv.example/zz.m3u8
        http://tv.example/sin-extinf.mp3
        """;

    [Fact]
    public void ImportReadsGroupTypeAndLogo()
    {
        var path = Path.Combine(TestFiles.NewDir(), "lista.m3u");
        File.WriteAllText(path, Playlist);

        var list = M3UService.Instance.Import(path);

        // The list name is the file name without its extension: "lista.m3u" becomes "lista".
        Assert.Equal("lista", list.Name);
        Assert.Equal(7, list.Entries.Count);
        var news = list.Entries[0];
        Assert.Equal(("CO | Canal Noticias", "Noticias", "Live", "http://logo/cn.png"), (news.Title, news.Group, news.Type, news.LogoUrl));
        Assert.Equal("Movie", list.Entries[1].Type);
        Assert.Equal("Series", list.Entries[2].Type);
        Assert.Equal(("sin-extinf", ""), (list.Entries[6].Title, list.Entries[6].Group));   // sin #EXTINF: título del archivo
        // The two S01Exx episodes give SeriesCount 2.
        Assert.Equal(2, list.SeriesCount);

        M3UService.Instance.ToggleFavorite("http://tv.example/espn.m3u8");
        Assert.Single(M3UService.Instance.AllFavs);
        M3UService.Instance.Import(path);                        // reimportar reemplaza la lista del mismo archivo
        // The predicate checks that only one list remains for this path after the reimport.
        Assert.Single(M3UService.Instance.Lists, l => l.FilePath == path);
    }

    [Fact]
    public async Task IptvCatalogueGroupsChannelsMoviesSportsAndSeries()
    {
        var path = Path.Combine(TestFiles.NewDir(), "iptv.m3u");
        File.WriteAllText(path, Playlist);
        var iptv = IptvService.Instance;

        await iptv.LoadAsync(path);

        Assert.True(iptv.IsLoaded);
        // Only "Canal Noticias" is a channel: ESPN lands in Sports, and the ZZ entry is left out.
        Assert.Equal("CO | Canal Noticias", Assert.Single(iptv.Channels).Title);
        // The channel group is the "CO" prefix before " | ", not the group-title "Noticias".
        Assert.Equal("CO", iptv.Channels[0].Group);
        Assert.Equal("CO | ESPN HD", Assert.Single(iptv.Sports).Title);
        Assert.Equal("Gran Película (1999)", Assert.Single(iptv.Movies).Title);
        // Both episodes collapse into one show, named by the title before S01Exx, with
        // EpisodeCount 2.
        var serie = Assert.Single(iptv.Series);
        Assert.Equal(("Mi Serie", 2), (serie.ShowName, serie.EpisodeCount));   // prefijo ZZ desconocido: fuera
    }
}

public class LibraryTests
{
    [Fact]
    public async Task ScannedWavsAreStoredAndFound()
    {
        var dir = TestFiles.NewDir();
        Directory.CreateDirectory(Path.Combine(dir, "rock"));
        TestFiles.Sine(dir, "Primera.wav", 0.2);
        // This file is 22050 Hz mono inside a subfolder, so the scan must recurse and read another
        // format. The count of 2 also shows that notas.txt is skipped.
        var second = TestFiles.Sine(Path.Combine(dir, "rock"), "Segunda.wav", 0.5, rate: 22050, channels: 1);
        File.WriteAllText(Path.Combine(dir, "notas.txt"), "no es audio");

        var scanner = new MediaScannerService();
        var found = new List<Song>();
        scanner.SongFound += found.Add;
        await scanner.ScanFolderAsync(dir);
        Assert.Equal(2, found.Count);

        var db = new DatabaseService(Path.Combine(dir, "library.db"));
        db.UpsertSongBatch(found);
        db.UpsertSongBatch(found);                        // la ruta es única: no duplica
        Assert.Equal(2, db.CountSongs());

        var hit = Assert.Single(db.SearchSongs("Segunda"));
        Assert.Equal(second, hit.FilePath);
        // The duration read back matches 0.5 s to one decimal.
        Assert.Equal(0.5, hit.Duration.TotalSeconds, 1);

        // ToggleFavorite flips the state, so the first call adds the song and the second call
        // removes it.
        db.ToggleFavorite(second);
        Assert.Equal(second, Assert.Single(db.GetFavoriteSongs()).FilePath);
        db.ToggleFavorite(second);
        Assert.Empty(db.GetFavoriteSongs());
    }
}

public class IcecastClientTests
{
    [Fact]
    public async Task ConnectsSendsAndUpdatesMetadata()
    {
        using var server = new FakeIcecast("hackme");
        using var client = new IcecastService { BitrateKbps = 128 };

        // With maxAttempts 1 there is no retry, so the result reflects a single attempt.
        Assert.True(await client.ConnectAsync("127.0.0.1", server.Port, "/live", "hackme", maxAttempts: 1));
        Assert.True(client.IsConnected);
        // The HTTP/1.0 PUT goes to the mount, and ice-bitrate carries the BitrateKbps value.
        var request = Assert.Single(server.SourceRequests);
        Assert.StartsWith("PUT /live HTTP/1.0", request);
        Assert.Contains("ice-bitrate: 128", request);

        await client.SendAudioAsync(Encoding.ASCII.GetBytes("MP3DATA"));
        await client.UpdateMetadataAsync("127.0.0.1", server.Port, "/live", "hackme", "Canción", "Artista");
        Assert.True(await server.MetadataArrived.WaitAsync(3000));
        // The song is sent as "Artist - Title", percent-encoded in UTF-8: the space becomes %20
        // and ó becomes %C3%B3.
        Assert.Contains("mode=updinfo&song=Artista%20-%20Canci%C3%B3n", server.MetadataRequests[0]);

        client.Disconnect();
        // This waits for the server to see the source close before checking that the body holds
        // exactly the bytes sent.
        await TestFiles.Until(() => server.SourceClosed, 3000);
        Assert.Equal("MP3DATA", Encoding.ASCII.GetString(server.Body));
    }

    [Fact]
    public async Task RefusedPasswordGivesTheServersAnswer()
    {
        using var server = new FakeIcecast("hackme");
        using var client = new IcecastService();
        string status = "";
        client.StatusChanged += s => status = s;

        // The wrong password is sent with 2 attempts 10 ms apart. The server records two PUTs, and
        // the status carries the server's reply line after "Error: ".
        Assert.False(await client.ConnectAsync("127.0.0.1", server.Port, "/live", "mala", maxAttempts: 2, retryDelayMs: 10));

        Assert.False(client.IsConnected);
        Assert.Equal(2, server.SourceRequests.Count);
        Assert.Equal("Error: HTTP/1.0 401 Authentication Required", status);
    }
}

public class SettingsTests
{
    [Fact]
    public void SettingsRoundTripWithSecrets()
    {
        var svc = AppSettingsService.Instance;
        svc.Current.StationName = "Radio Prueba";
        svc.Current.ActiveServerHost = "127.0.0.1";
        svc.Current.ActiveServerPort = 8123;
        svc.Current.ActiveServerPassword = "clave-secreta";
        svc.Current.TwitchStreamKey = "live_123";
        int saved = 0;
        // SettingsSaved is static. Expecting exactly 1 means Save raises it once and Load does not
        // raise it.
        AppSettingsService.SettingsSaved += () => saved++;

        svc.Save();
        svc.Load();

        Assert.Equal(1, saved);
        Assert.Equal(("Radio Prueba", "127.0.0.1", 8123), (svc.Current.StationName, svc.Current.ActiveServerHost, svc.Current.ActiveServerPort));
        Assert.Equal(("clave-secreta", "live_123"), (svc.Current.ActiveServerPassword, svc.Current.TwitchStreamKey));
    }
}
