using System.Diagnostics;
using StreamBoss.Models;
using StreamBoss.Services;

namespace StreamBoss.Tests;

// Servicios sin WPF que mueven las pantallas de la mitad A (Biblioteca, Cart Wall, Canales TV).
// IcecastStatsService (Estadísticas) y PlatformSyncService (Peticiones) crean un DispatcherTimer
// en el constructor: fuera de Windows no se pueden instanciar, así que aquí no tienen prueba.

/// <summary>Biblioteca: lo que escanea y guarda MediaLibraryView, y sus listas M3U.</summary>
public class MediaLibraryScreenTests
{
    [Fact]
    public async Task ScannedSongsAndVideosComeBackAfterARestartWithTheirFavorite()
    {
        var dir = TestFiles.NewDir();
        var song = TestFiles.Sine(dir, "Canción.wav", 0.3);
        var video = Path.Combine(dir, "Clip de prueba.mp4");
        // A kilobyte of zeros has no readable tags, so the title comes from the file name and the
        // format from the extension.
        File.WriteAllBytes(video, new byte[1024]);               // sin etiquetas legibles: vale el nombre
        var dbPath = Path.Combine(dir, "library.db");

        // Como la vista: cada hallazgo del escaneo va a la base en el momento.
        var db = new DatabaseService(dbPath);
        var scanner = new MediaScannerService();
        scanner.SongFound += db.UpsertSong;
        scanner.VideoFound += db.UpsertVideo;
        await scanner.ScanFolderAsync(dir);
        db.ToggleFavorite(song);
        // The second scan upserts the same paths, and the favorite set in between must still be
        // there afterwards.
        await scanner.ScanFolderAsync(dir);                      // reescanear no duplica ni quita el favorito

        // A new instance on the same file shows the data was written to disk, not just held in
        // memory.
        var reopened = new DatabaseService(dbPath);              // la vista carga de la base al abrirse
        var s = Assert.Single(reopened.GetAllSongs());
        Assert.Equal((song, "Canción", "WAV", true), (s.FilePath, s.Title, s.Format, s.IsFavorite));
        Assert.Equal(0.3, s.Duration.TotalSeconds, 1);
        var v = Assert.Single(reopened.GetAllVideos());
        Assert.Equal((video, "Clip de prueba", "MP4"), (v.FilePath, v.Title, v.Format));
    }

    [Fact]
    public void ImportedListsFillTheLiveSeriesAndMovieTabsAndSurviveARestart()
    {
        var dir = TestFiles.NewDir();
        var news = Path.Combine(dir, "noticias.m3u");
        // One file uses CRLF and the other LF, so both line endings are parsed. An #EXTVLCOPT line
        // sits between #EXTINF and its URL.
        File.WriteAllText(news, "#EXTM3U\r\n#EXTINF:-1 group-title=\"Noticias\",Canal 1\r\n" +
                                "#EXTVLCOPT:http-user-agent=StreamBoss\r\nhttp://sb-a.test/c1.m3u8\r\n");
        var vod = Path.Combine(dir, "vod.m3u8");
        // The test expects "VOD Cine" to count as a movie and "Temporada 1" as a series.
        File.WriteAllText(vod, "#EXTM3U\n#EXTINF:-1 group-title=\"VOD Cine\",Película\nhttp://sb-a.test/p.mp4\n" +
                               "#EXTINF:-1 group-title=\"Temporada 1\",Serie E01\nhttp://sb-a.test/e1.mp4\n");
        // This filter keeps only this test's URLs, since the shared service may already hold other
        // imported lists.
        static bool Mine(M3UEntry e) => e.Url.StartsWith("http://sb-a.test/", StringComparison.Ordinal);
        var m3u = M3UService.Instance;
        var first = m3u.Import(news);
        var second = m3u.Import(vod);
        try
        {
            Assert.Equal((1, 0, 0), (first.LiveCount, first.SeriesCount, first.MovieCount));
            Assert.Equal((0, 1, 1), (second.LiveCount, second.SeriesCount, second.MovieCount));
            Assert.Equal("Canal 1", Assert.Single(m3u.AllLive, Mine).Title);   // la línea #EXTVLCOPT no corta el título
            Assert.Equal("Serie E01", Assert.Single(m3u.AllSeries, Mine).Title);
            Assert.Equal("Película", Assert.Single(m3u.AllMovies, Mine).Title);

            m3u.ToggleFavorite("http://sb-a.test/p.mp4");
            // A new instance is created through the non-public constructor to simulate a restart.
            // Lists and favorites must reload from what the shared instance saved.
            var restarted = (M3UService)Activator.CreateInstance(typeof(M3UService), nonPublic: true)!;
            Assert.Equal(3, restarted.AllLive.Concat(restarted.AllSeries).Concat(restarted.AllMovies).Count(Mine));
            Assert.True(Assert.Single(restarted.AllMovies, Mine).IsFavorite);
        }
        finally
        {
            // Removal runs in finally because the service is a shared singleton; leftover lists
            // would show up in other tests.
            m3u.Remove(first.Id);
            m3u.Remove(second.Id);
        }
    }
}

/// <summary>Cart Wall: el reproductor auxiliar de la columna derecha.</summary>
public class CartWallAuxTests
{
    [Fact]
    public async Task TheQueueMovesOnByItselfButStopStaysStopped()
    {
        var dir = TestFiles.NewDir();
        var aux = AuxPlayerService.Instance;
        aux.Clear();
        aux.RepeatMode = AuxRepeatMode.Off;
        // The first clip is 0.3 s so it ends quickly. The others are 5 s so they are still playing
        // when checked.
        aux.AddFiles([TestFiles.Sine(dir, "uno.wav", 0.3), TestFiles.Sine(dir, "dos.wav", 5), TestFiles.Sine(dir, "tres.wav", 5)]);
        try
        {
            aux.Play();
            for (int t = 0; t < 5000 && aux.CurrentIndex != 1; t += 20) await Task.Delay(20);
            Assert.Equal((1, true), (aux.CurrentIndex, aux.IsPlaying));   // "uno" terminó y siguió "dos"

            aux.Stop();                                                     // el botón ■
            // The 300 ms wait gives the player time to advance on its own if Stop did not hold.
            await Task.Delay(300);
            Assert.Equal((1, false), (aux.CurrentIndex, aux.IsPlaying));

            aux.Play();                                                     // vuelve a "dos"
            aux.Clear();                                                    // vaciar la cola también detiene
            await Task.Delay(300);
            Assert.Equal(((int?)null, false), (aux.CurrentIndex, aux.IsPlaying));
        }
        finally { aux.Clear(); }
    }
}

/// <summary>
/// Canales TV: RtmpStreamService empuja un video con el FFmpeg de Debian al servidor RTMP de
/// tests/StreamBoss.Tests/nginx-rtmp.conf (nginx + libnginx-mod-rtmp en 127.0.0.1:1935).
/// </summary>
public class TvChannelTests
{
    private const string Server = "rtmp://127.0.0.1/live";

    [Fact]
    public async Task PushesAVideoToTheRtmpServerReportsItLiveAndStops()
    {
        var video = MakeVideo();
        // The process id keeps stream keys distinct when several runs share the same RTMP server.
        var key = "sbtest" + Environment.ProcessId;
        var events = new List<(string, bool)>();
        Action<string, bool> onStatus = (p, live) => { lock (events) events.Add((p, live)); };
        RtmpStreamService.PlatformStatusChanged += onStatus;
        var rtmp = RtmpStreamService.Instance;
        try
        {
            await rtmp.SetCurrentVideoAsync(video);
            var clock = Stopwatch.StartNew();
            var (ok, error) = await rtmp.StartAsync("custom", Server, key);
            Assert.True(ok, error);
            Assert.True(clock.Elapsed < TimeSpan.FromSeconds(15));     // lo confirmó FFmpeg, no el plazo de 20 s
            Assert.True(rtmp.IsStreaming("custom"));
            lock (events) Assert.Equal(("custom", true), Assert.Single(events));

            // El directo está en el servidor: otro cliente lo lee con video y audio.
            var streams = Run("ffprobe", $"-v error -show_entries stream=codec_name -of csv=p=0 {Server}/{key}", 20000);
            Assert.Contains("h264", streams);
            Assert.Contains("aac", streams);

            await rtmp.StopAsync("custom");
            Assert.False(rtmp.IsStreaming("custom"));
            Assert.Equal(0, rtmp.ActiveCount);
            lock (events) Assert.Equal(("custom", false), events[1]);
        }
        finally
        {
            RtmpStreamService.PlatformStatusChanged -= onStatus;
            await rtmp.StopAllAsync();
            await rtmp.SetCurrentVideoAsync(null);
        }
    }

    [Fact]
    public async Task AServerThatRefusesGivesFFmpegsReasonWithoutTheKey()
    {
        var video = MakeVideo();
        var events = new List<(string, bool)>();
        Action<string, bool> onStatus = (p, live) => { lock (events) events.Add((p, live)); };
        RtmpStreamService.PlatformStatusChanged += onStatus;
        var rtmp = RtmpStreamService.Instance;
        try
        {
            await rtmp.SetCurrentVideoAsync(video);
            // Nothing listens on port 1, so FFmpeg's connection error should name the host and
            // port but must not echo the key.
            var (ok, error) = await rtmp.StartAsync("custom", "rtmp://127.0.0.1:1/live", "clave-secreta");
            Assert.False(ok);
            Assert.Contains("127.0.0.1:1", error);
            Assert.DoesNotContain("clave-secreta", error);
            Assert.False(rtmp.IsStreaming("custom"));
            lock (events) Assert.DoesNotContain(("custom", true), events);
        }
        finally
        {
            RtmpStreamService.PlatformStatusChanged -= onStatus;
            await rtmp.SetCurrentVideoAsync(null);
        }
    }

    // Video de 10 s hecho con FFmpeg; FindFfmpeg encuentra el FFmpeg "incluido" junto a la app.
    private static string MakeVideo()
    {
        var bundled = Path.Combine(AppContext.BaseDirectory, "ffmpeg.exe");
        // The link is created only when missing, so later runs reuse it.
        if (!File.Exists(bundled)) File.CreateSymbolicLink(bundled, "/usr/bin/ffmpeg");
        var video = Path.Combine(TestFiles.NewDir(), "clip.mp4");
        // This builds a 160x120 test pattern at 25 fps with a 440 Hz tone, in H.264/AAC, the
        // codecs the first test checks with ffprobe. -shortest ends at the 10 s limit.
        Run("ffmpeg", "-v error -y -f lavfi -i testsrc=size=160x120:rate=25 -f lavfi -i sine=frequency=440 -t 10 " +
                      $"-c:v libx264 -pix_fmt yuv420p -c:a aac -shortest \"{video}\"", 20000);
        return video;
    }

    private static string Run(string exe, string args, int timeoutMs)
    {
        using var p = Process.Start(new ProcessStartInfo(exe, args)
        {
            RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false
        })!;
        // Both streams are read before waiting so a full pipe cannot block the child process.
        var output = p.StandardOutput.ReadToEndAsync();
        var errors = p.StandardError.ReadToEndAsync();
        // Kill(true) also ends child processes so nothing outlives the test.
        if (!p.WaitForExit(timeoutMs)) { p.Kill(true); Assert.Fail($"{exe} no terminó a tiempo"); }
        // Standard error becomes the failure message when the tool exits with a non-zero code.
        Assert.True(p.ExitCode == 0, errors.Result);
        return output.Result;
    }
}
