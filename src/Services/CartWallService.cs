using NAudio.Wave.SampleProviders;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;

namespace StreamBoss.Services;

/// <summary>
/// 25 sound-effect slots (keys 1-9, 0, A-O) mapped to local audio files.
/// Triggering a slot stops the clip that is currently playing before starting the new one.
/// Slot assignments are persisted to disk and restored on startup; every play is added to the playback history.
/// </summary>
public sealed class CartWallService
{
    public const int SlotCount = 25;

    public static readonly string[] SlotLabels =
        new[]
        {
            "1","2","3","4","5","6","7","8","9","0",
            "A","B","C","D","E","F","G","H","I","J","K","L","M","N","O"
        };

    public IReadOnlyList<CartWallSlot> Slots => _slots;

    /// <summary>Fired on the calling thread whenever a slot's assignment changes (file/name/color).</summary>
    public event Action<int>? SlotAssignmentChanged;

    /// <summary>
    /// Fired every time a slot effectively starts or stops playing.
    /// Overlapping triggers of the same slot only emit on the overall 0→1 and 1→0 transitions.
    /// </summary>
    public event Action<int, bool>? SlotPlayingChanged;

    private static readonly string SavePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "StreamBoss", "cartwall.json");

    public static readonly CartWallService Instance = new();

    /// <summary>
    /// Both arrays are indexed by slot and must hold SlotCount entries, matching SlotLabels.
    /// </summary>
    private readonly CartWallSlot[] _slots = new CartWallSlot[25];
    private readonly int[] _activeCount = new int[25];

    // Only one clip plays at a time.
    private readonly object _exclusiveLock = new();
    private VolumeSampleProvider? _currentClip;

    private CartWallService()
    {
        for (int i = 0; i < SlotCount; i++)
            _slots[i] = new CartWallSlot { Label = SlotLabels[i] };

        // This must run after every slot is created, because Load writes into existing slot
        // objects. It raises no events and does not save.
        Load(); // prefill from previous session
    }

    // ------------------------------------------------------------------
    // Slot management
    // ------------------------------------------------------------------

    public void AssignSlot(int idx, string filePath, string? displayName = null)
    {
        // An out-of-range index is ignored without raising an event or saving.
        if (idx < 0 || idx >= SlotCount) return;
        _slots[idx].FilePath    = filePath;
        _slots[idx].DisplayName = displayName ?? Path.GetFileNameWithoutExtension(filePath);
        // The event fires before Save, so listeners update even if the write fails.
        SlotAssignmentChanged?.Invoke(idx);
        Save();
    }

    public void RenameSlot(int idx, string name)
    {
        if (idx < 0 || idx >= SlotCount) return;
        _slots[idx].DisplayName = name;
        SlotAssignmentChanged?.Invoke(idx);
        Save();
    }

    public void SetColor(int idx, string colorHex)
    {
        if (idx < 0 || idx >= SlotCount) return;
        _slots[idx].ColorHex = colorHex;
        SlotAssignmentChanged?.Invoke(idx);
        Save();
    }

    public void ClearSlot(int idx)
    {
        if (idx < 0 || idx >= SlotCount) return;
        _slots[idx].FilePath    = null;
        // The slot's color is kept when it is cleared.
        _slots[idx].DisplayName = "";
        SlotAssignmentChanged?.Invoke(idx);
        Save();
    }

    // ------------------------------------------------------------------
    // Trigger
    // ------------------------------------------------------------------

    /// <summary>
    /// Stops the currently playing clip, if any, and starts playback of the slot's file.
    /// Returns the clip duration, or <see cref="TimeSpan.Zero"/> if the slot is empty.
    /// </summary>
    public TimeSpan Trigger(int idx)
    {
        if (idx < 0 || idx >= SlotCount) return TimeSpan.Zero;

        var slot = _slots[idx];
        // An empty slot returns without touching the clip that is already playing.
        if (string.IsNullOrEmpty(slot.FilePath)) return TimeSpan.Zero;

        // Exclusive play: stop any currently playing clip before starting a new one.
        VolumeSampleProvider? previous;
        lock (_exclusiveLock)
        {
            // Swap the clip out under the lock and stop it after releasing the lock, so two
            // concurrent triggers never both stop the same clip.
            previous      = _currentClip;
            _currentClip  = null;
        }
        if (previous != null) RadioEngineService.Instance.StopClip(previous);

        var (duration, vol) = RadioEngineService.Instance.PlayClipFile(
            slot.FilePath!,
            onEnded: () => OnClipEnded(idx));

        // A zero duration means playback did not start, so the slot is not counted as playing and
        // no history entry is written.
        if (duration == TimeSpan.Zero) return duration;

        lock (_exclusiveLock) _currentClip = vol;

        // This counts overlapping plays of the slot and must be balanced by the decrement in
        // OnClipEnded.
        if (Interlocked.Increment(ref _activeCount[idx]) == 1)
            SlotPlayingChanged?.Invoke(idx, true);

        // Minutes come from TotalMinutes, so long clips don't wrap: 1h15m05s shows as "75:05".
        int m = (int)duration.TotalMinutes, s = duration.Seconds;
        PlaybackHistoryService.Instance.Add(
            string.IsNullOrEmpty(slot.DisplayName) ? slot.Label : slot.DisplayName,
            "Cart Wall", $"{m}:{s:00}", slot.FilePath!);

        return duration;
    }

    // ------------------------------------------------------------------
    // Internal
    // ------------------------------------------------------------------

    private void OnClipEnded(int idx)
    {
        // This runs from the engine's onEnded callback. Only the last overlapping play ending
        // raises the stopped event.
        if (Interlocked.Decrement(ref _activeCount[idx]) == 0)
            SlotPlayingChanged?.Invoke(idx, false);
    }

    public bool IsSlotPlaying(int idx) =>
        idx >= 0 && idx < SlotCount && _activeCount[idx] > 0;

    public void StopAll()
    {
        lock (_exclusiveLock) _currentClip = null;
        RadioEngineService.Instance.StopAllClips();
    }

    // ------------------------------------------------------------------
    // Persistence
    // ------------------------------------------------------------------

    private record CartWallSlotData(string? FilePath, string? DisplayName, string? ColorHex);

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath)!);
            var data = _slots
                .Select(s => new CartWallSlotData(s.FilePath, s.DisplayName, s.ColorHex))
                .ToArray();
            File.WriteAllText(SavePath, JsonSerializer.Serialize(data));
        }
        catch (Exception ex) { Serilog.Log.Warning(ex, "CartWallService: no se pudo guardar {Path}", SavePath); }
    }

    private void Load()
    {
        if (!File.Exists(SavePath)) return;
        try
        {
            var data = JsonSerializer.Deserialize<CartWallSlotData[]>(File.ReadAllText(SavePath));
            if (data == null) return;
            // Extra saved entries are ignored, and slots missing from the file keep their
            // defaults.
            for (int i = 0; i < Math.Min(data.Length, SlotCount); i++)
            {
                var d = data[i];
                // Skip slots whose file has been deleted since last save.
                if (!string.IsNullOrEmpty(d.FilePath) && File.Exists(d.FilePath))
                {
                    _slots[i].FilePath    = d.FilePath;
                    _slots[i].DisplayName = d.DisplayName;
                    _slots[i].ColorHex    = string.IsNullOrEmpty(d.ColorHex) ? "#7C3AED" : d.ColorHex;
                }
            }
        }
        catch (Exception ex) { Serilog.Log.Warning(ex, "CartWallService: no se pudo leer {Path}", SavePath); }
    }
}
