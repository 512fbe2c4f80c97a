/*
 * Checks that the Programación schedule items survive a save and reload through System.Text.Json
 * with default options. Configured rules such as times, days, folders, modes and volumes must come
 * back unchanged. Runtime counters and last-trigger timestamps must come back at 0 or null. The
 * four item kinds go through as one-element lists, and the hour and liner configs go through as
 * single objects.
 */
using System.Text.Json;
using StreamBoss.Models;
using StreamBoss.Services;

namespace StreamBoss.Tests;

/// <summary>
/// Lo que la pestaña Programación del Estudio guarda. AdvancedSchedulerService, AutoDjFolderService
/// y WeatherVoiceService crean un DispatcherTimer (WPF) al construirse: sus reglas no se pueden
/// correr aquí. Lo que sí corre sin WPF es el guardado de sus elementos, que el programador hace
/// con System.Text.Json por defecto (advanced_scheduler.json).
/// </summary>
public class EstudioTests
{
    /// <summary>
    /// Serializes and deserializes into the same type. WriteIndented only changes the layout of the
    /// JSON text, not what is kept.
    /// </summary>
    private static T RoundTrip<T>(T value) =>
        JsonSerializer.Deserialize<T>(JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }))!;

    /// <summary>
    /// Seven day flags, five true and then two false. The mixed pattern lets the comparisons catch
    /// a reordered or reset array.
    /// </summary>
    private static readonly bool[] Weekdays = { true, true, true, true, true, false, false };

    [Fact]
    public void ProgramacionItemsKeepTheirRulesAcrossARestartAndTheirCountersStartOver()
    {
        // LastTriggeredAt is set to now so that a null after the round trip shows it isn't kept.
        // Active is false to show that a false flag survives.
        var block = new MusicBlockItem
        {
            Name = "Mañanera", FolderPath = "/musica/manana", Order = RotationOrder.Alphabetical,
            StartTime = new TimeSpan(7, 30, 0), Days = Weekdays, Active = false, LastTriggeredAt = DateTime.Now,
        };
        // The 22:00 to 02:00 window crosses midnight and must come back exactly as given. The
        // counter of 3 must come back as 0.
        var batch = new AdBatchItem
        {
            Name = "Tanda 1", FolderPath = "/spots", ActivationMode = AdActivationMode.CadaNCanciones,
            IntervalSongs = 4, SpotsPerBatch = 2, TimeStart = new TimeSpan(22, 0, 0), TimeEnd = new TimeSpan(2, 0, 0),
            Order = RotationOrder.RecentlyAdded, Days = Weekdays, SongsSinceLastTrigger = 3, LastTriggeredAt = DateTime.Now,
        };
        var element = new RotationElementItem
        {
            Name = "Separador", FolderPath = "/separadores", Type = RotationElementType.Jingle,
            Position = RotationPosition.DespuesDelTemaActual, Transition = RotationTransition.CorteDirecto,
            EveryNSongs = 2, Volume = 0.6, Days = Weekdays, SongsSinceLastTrigger = 1,
        };
        var spot = new IndividualSpotItem
        {
            Name = "Aviso", AudioPath = "/spots/aviso.mp3", Time = new TimeSpan(12, 15, 0), Days = Weekdays,
            LastTriggeredAt = DateTime.Now,
        };
        var hour = new HourAnnouncerConfig { Active = true, FolderPath = "/hora", WaitForCleanTransition = false, LastTriggeredAt = DateTime.Now };
        var liner = new LinerConfig
        {
            Active = true, FolderPath = "/pisadores", EveryNSongs = 5, LinerVolume = 0.8, DuckToPercent = 10,
            SongsSinceLastTrigger = 4, LastPlayedName = "pisador1", LastPlayedAt = DateTime.Now,
        };

        var b = RoundTrip(new List<MusicBlockItem> { block })[0];
        Assert.Equal(("Mañanera", "/musica/manana", RotationOrder.Alphabetical, new TimeSpan(7, 30, 0), false),
            (b.Name, b.FolderPath, b.Order, b.StartTime, b.Active));
        Assert.Equal(Weekdays, b.Days);
        Assert.Null(b.LastTriggeredAt);

        var a = RoundTrip(new List<AdBatchItem> { batch })[0];
        Assert.Equal((AdActivationMode.CadaNCanciones, 4, 2, new TimeSpan(22, 0, 0), new TimeSpan(2, 0, 0), RotationOrder.RecentlyAdded),
            (a.ActivationMode, a.IntervalSongs, a.SpotsPerBatch, a.TimeStart, a.TimeEnd, a.Order));
        Assert.Equal(Weekdays, a.Days);
        // The null is cast to DateTime? so that both tuples have the same element types for
        // Assert.Equal. The string? cast below does the same.
        Assert.Equal((0, (DateTime?)null), (a.SongsSinceLastTrigger, a.LastTriggeredAt));

        var r = RoundTrip(new List<RotationElementItem> { element })[0];
        Assert.Equal((RotationElementType.Jingle, RotationPosition.DespuesDelTemaActual, RotationTransition.CorteDirecto, 2, 0.6),
            (r.Type, r.Position, r.Transition, r.EveryNSongs, r.Volume));
        Assert.Equal(Weekdays, r.Days);
        Assert.Equal(0, r.SongsSinceLastTrigger);

        var s = RoundTrip(new List<IndividualSpotItem> { spot })[0];
        Assert.Equal(("/spots/aviso.mp3", new TimeSpan(12, 15, 0)), (s.AudioPath, s.Time));
        Assert.Equal(Weekdays, s.Days);
        Assert.Null(s.LastTriggeredAt);

        var h = RoundTrip(hour);
        Assert.Equal((true, "/hora", false, (DateTime?)null), (h.Active, h.FolderPath, h.WaitForCleanTransition, h.LastTriggeredAt));

        var l = RoundTrip(liner);
        // The doubles 0.8 and 0.6 are compared exactly, so they must survive the JSON text form
        // without any rounding.
        Assert.Equal((true, "/pisadores", 5, 0.8, 10), (l.Active, l.FolderPath, l.EveryNSongs, l.LinerVolume, l.DuckToPercent));
        Assert.Equal((0, (string?)null), (l.SongsSinceLastTrigger, l.LastPlayedName));
    }
}
