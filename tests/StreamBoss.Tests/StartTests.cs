using StreamBoss.Services;

namespace StreamBoss.Tests;

public class StartTests
{
    /// <summary>
    /// El auto-escaneo del arranque (App.ScanLibraryAsync) y los escaneos manuales comparten
    /// AppState.TryBeginLibraryScan/EndLibraryScan: de varios que arrancan a la vez solo uno
    /// corre, y al terminar queda libre para el siguiente.
    /// </summary>
    [Fact]
    public void LibraryScanRunsOneAtATimeAndFreesOnEnd()
    {
        // Every task blocks on go, so that all 16 call TryBeginLibraryScan as close to
        // simultaneously as possible.
        using var go = new ManualResetEventSlim();
        var tasks = Enumerable.Range(0, 16)
            .Select(_ => Task.Run(() => { go.Wait(); return AppState.TryBeginLibraryScan(); }))
            .ToArray();
        go.Set();
        Task.WaitAll(tasks);

        // Exactly one of the simultaneous callers may win.
        Assert.Equal(1, tasks.Count(t => t.Result));
        Assert.False(AppState.TryBeginLibraryScan());   // sigue en curso

        AppState.EndLibraryScan();
        Assert.True(AppState.TryBeginLibraryScan());    // liberado: el siguiente entra
        // Released again because the flag is shared across the process and would otherwise block
        // later tests.
        AppState.EndLibraryScan();
    }
}
