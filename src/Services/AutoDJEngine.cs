using Serilog;
using StreamBoss.Models;

namespace StreamBoss.Services;

/// <summary>
/// DJ automático sobre los dos decks: toma la siguiente pista de la cola, la pide cargar en el deck
/// libre y la arranca cuando a la del deck activo le quedan <see cref="CrossfadeSeconds"/> (o cuando
/// termina / se detiene), llevando el crossfader del motor hacia el deck entrante durante el fundido
/// (los niveles salen de <see cref="RadioEngineService.ApplyDeckVolumes"/>, con su ducking). La última
/// pista de la cola suena hasta su final; entonces se apaga.
/// </summary>
public sealed class AutoDJEngine
{
    private readonly RadioEngineService _engine;
    private readonly AudioService _deckA;
    private readonly AudioService _deckB;
    private readonly List<PlaylistItem> _queue = new();
    private readonly object _lock = new();
    private readonly Timer _monitor;
    private string _activeDeck = "A";
    private bool _transitioning;
    private AudioService? _fadingDeck;
    private float _fadeTarget; // posición del crossfader del deck entrante: 0 = A, 1 = B

    public AutoDJEngine(RadioEngineService engine)
    {
        _engine = engine;
        _deckA = engine.DeckA;
        _deckB = engine.DeckB;
        _deckA.PlaybackStopped += () => OnDeckStopped("A");
        _deckB.PlaybackStopped += () => OnDeckStopped("B");
        // Ticks every 250 ms on a thread-pool thread, and the fade step in Tick is sized for that
        // period.
        _monitor = new Timer(_ => Tick(), null, 250, 250);
    }

    public bool IsEnabled { get; private set; }
    public int CrossfadeSeconds { get; set; } = 8;
    public int QueueCount { get { lock (_lock) return _queue.Count; } }

    /// <summary>Pide a quien maneja los decks que cargue la pista (deck, ruta).</summary>
    public event Action<string, string>? LoadTrackRequested;
    /// <summary>El AutoDJ arrancó un deck.</summary>
    public event Action<string>? PlayDeckRequested;
    /// <summary>La cola se agotó y el AutoDJ se apagó.</summary>
    public event Action? AutoDJEnded;

    public void Enable(IEnumerable<PlaylistItem> items, string startDeck, int crossfadeSeconds)
    {
        lock (_lock) { _queue.Clear(); _queue.AddRange(items); }
        CrossfadeSeconds = crossfadeSeconds;
        _activeDeck = startDeck == "B" ? "B" : "A";
        IsEnabled = true;
        Log.Information("AutoDJ activado: {Count} pistas, deck {Deck}, fundido {Sec}s", QueueCount, _activeDeck, crossfadeSeconds);
        // If the chosen deck is already playing, nothing starts here; Tick crosses from it to the
        // first queued track as it nears its end.
        if (!Deck(_activeDeck).IsPlaying) PlayNext(_activeDeck);
    }

    /// <summary>Reanuda con la cola actual. false si no hay nada que sonar.</summary>
    public bool Resume()
    {
        if (QueueCount == 0) return false;
        IsEnabled = true;
        // Starts only when both decks are silent, so a deck that is still sounding is faded out
        // rather than cut off.
        if (!_deckA.IsPlaying && !_deckB.IsPlaying) PlayNext(_activeDeck);
        return true;
    }

    public void Disable() => IsEnabled = false;

    public void SetActiveDeck(string deck) => _activeDeck = deck == "B" ? "B" : "A";

    public void Append(IEnumerable<PlaylistItem> items) { lock (_lock) _queue.AddRange(items); }

    /// <summary>Pone las pistas por delante de la cola, en su orden.</summary>
    public void PrependNext(IEnumerable<PlaylistItem> items) { lock (_lock) _queue.InsertRange(0, items); }

    public void ClearQueue() { lock (_lock) _queue.Clear(); }

    private AudioService Deck(string deck) => deck == "A" ? _deckA : _deckB;
    private static string Other(string deck) => deck == "A" ? "B" : "A";

    // Fin (o stop) del deck activo sin transición en curso: pasa a la siguiente en el otro deck.
    private void OnDeckStopped(string deck)
    {
        // Ignores the outgoing deck's stop after a fade, since it is no longer _activeDeck. Also
        // ignores any stop raised while PlayNext is loading or starting.
        if (!IsEnabled || deck != _activeDeck || _transitioning) return;
        PlayNext(Other(deck));
    }

    private void Tick()
    {
        if (_fadingDeck is { } fading)
        {
            // Sized so the full 0→1 sweep takes CrossfadeSeconds at 250 ms per tick. For example,
            // 8 s gives 0.03125 per tick, or 32 ticks.
            float step = 0.25f / Math.Max(1, CrossfadeSeconds);
            // Moves toward the target by at most one step.
            float pos = Math.Clamp(_fadeTarget, _engine.CrossfaderPosition - step, _engine.CrossfaderPosition + step);
            // The fade ends when the crossfader arrives or the outgoing deck goes silent early.
            // Either way the outgoing deck is stopped and the crossfader snapped to the target.
            if (pos == _fadeTarget || !fading.IsPlaying) { _fadingDeck = null; fading.Stop(); pos = _fadeTarget; }
            _engine.CrossfaderPosition = pos;
        }
        // A crossfade of zero or less means no fade, so tracks change only when the active deck
        // stops.
        if (!IsEnabled || CrossfadeSeconds <= 0 || _transitioning) return;
        var active = Deck(_activeDeck);
        if (!active.IsPlaying || active.Duration == TimeSpan.Zero) return;
        if ((active.Duration - active.Position).TotalSeconds > CrossfadeSeconds) return;

        if (QueueCount == 0) return; // la última suena hasta su final

        // Fundido: el crossfader parte del lado de la saliente, la siguiente arranca en el otro deck y
        // el crossfader va hacia ella hasta que la saliente calla.
        _fadeTarget = _activeDeck == "A" ? 1f : 0f;
        _engine.CrossfaderPosition = 1f - _fadeTarget;
        // Set before PlayNext makes the other deck active, so stopping this deck later is not
        // taken as a track end.
        _fadingDeck = active;
        PlayNext(Other(_activeDeck));
    }

    private void PlayNext(string deck)
    {
        PlaylistItem? next;
        lock (_lock)
        {
            next = _queue.Count > 0 ? _queue[0] : null;
            if (next != null) _queue.RemoveAt(0);
        }
        if (next == null)
        {
            // The active deck is still playing, so AutoDJ stays enabled and that deck's stop comes
            // back here to end it.
            if (Deck(_activeDeck).IsPlaying) return; // que termine la última
            IsEnabled = false;
            Log.Information("AutoDJ: cola agotada");
            AutoDJEnded?.Invoke();
            return;
        }

        _transitioning = true;
        try
        {
            var svc = Deck(deck);
            // Una pantalla que escucha carga con LoadDeck en su hilo; si no hay ninguna, la carga el AutoDJ.
            if (LoadTrackRequested is { } load) load(deck, next.FilePath);
            else _engine.LoadDeck(deck, next.FilePath);
            // The load failed and the item is already consumed, so if nothing is sounding the next
            // one is tried. Each retry takes one item, so an empty queue ends the chain.
            if (svc.FilePath != next.FilePath) { if (!Deck(_activeDeck).IsPlaying) PlayNext(deck); return; } // LoadDeck ya registró el fallo
            svc.Play();
            _engine.ApplyDeckVolumes();
            _activeDeck = deck;
            PlayDeckRequested?.Invoke(deck);
        }
        catch (Exception ex)
        {
            Log.Warning(ex, "AutoDJ: no se pudo reproducir {Path}", next.FilePath);
        }
        finally { _transitioning = false; }
    }
}
