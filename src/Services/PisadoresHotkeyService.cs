/*
 * Holds ten hotkey slots, each pointing at one audio file, and plays a slot on demand either as a
 * ducked announcement through AdvancedSchedulerService or as a direct clip through
 * RadioEngineService. Slots, the duck level and the one-at-a-time mode are saved as JSON in
 * application data after every change. The constructor loads them, and slots whose files no longer
 * exist come back empty. Changed is raised only when slot contents change.
 */
using System.IO;
using System.Text.Json;

namespace StreamBoss.Services;

public sealed class PisadorSlot
{
    /// <summary>
    /// Init-only, so slot changes replace the whole PisadorSlot rather than editing it.
    /// </summary>
    public string Label       { get; init; } = "";
    /// <summary>Ruta absoluta del audio (null = slot vacío).</summary>
    public string? FilePath   { get; set; }
    /// <summary>Nombre para mostrar del audio (filename sin extensión, enmendable).</summary>
    public string  DisplayName { get; set; } = "";
}

/// <summary>
/// Pisadores Hotkeys — 10 slots (1..0) con un audio cada uno. En modo "uno a la vez" el
/// audio se encola como anuncio con ducking; si no, se reproduce directamente como clip.
/// </summary>
public sealed class PisadoresHotkeyService
{
    public const int SlotCount = 10;
    /// <summary>
    /// Index 9 carries label "0"; indexes 0 to 8 carry "1" to "9".
    /// </summary>
    public static readonly string[] SlotLabels = ["1","2","3","4","5","6","7","8","9","0"];

    /// <summary>
    /// Backed by a List&lt;PisadorSlot&gt; that Assign, ClearSlot and Load cast in order to replace
    /// entries; its length stays SlotCount.
    /// </summary>
    public IReadOnlyList<PisadorSlot> Slots { get; }

    public int  DuckToPercent   { get; private set; } = 25;
    public bool OnlyOneAtATime  { get; private set; } = true;

    public event Action? Changed;

    private static readonly string SavePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "StreamBoss", "pisadores_hotkey.json");

    // Después de los estáticos que usa el constructor (Load): se inicializan en orden.
    public static readonly PisadoresHotkeyService Instance = new();

    private PisadoresHotkeyService()
    {
        var list = new List<PisadorSlot>(SlotCount);
        for (int i = 0; i < SlotCount; i++)
            list.Add(new PisadorSlot { Label = SlotLabels[i] });
        Slots = list;
        Load();
    }

    public void Assign(int index, string filePath)
    {
        // Out-of-range indexes are ignored silently, here and in ClearSlot and Trigger.
        if (index < 0 || index >= SlotCount) return;
        ((List<PisadorSlot>)Slots)[index] = new PisadorSlot
        {
            Label       = SlotLabels[index],
            FilePath    = filePath,
            DisplayName = Path.GetFileNameWithoutExtension(filePath)
        };
        Save(); Changed?.Invoke();
    }

    public void ClearSlot(int index)
    {
        if (index < 0 || index >= SlotCount) return;
        ((List<PisadorSlot>)Slots)[index] = new PisadorSlot { Label = SlotLabels[index] };
        Save(); Changed?.Invoke();
    }

    /// <summary>
    /// Both settings are stored as given and only persisted; Changed is not raised for them.
    /// </summary>
    public void SetDuckToPercent(int percent) { DuckToPercent = percent; Save(); }
    public void SetOnlyOneAtATime(bool value) { OnlyOneAtATime = value; Save(); }

    public void Trigger(int index)
    {
        if (index < 0 || index >= SlotCount) return;
        var slot = Slots[index];
        // An empty slot, or one whose file was deleted since it was assigned, does nothing.
        if (string.IsNullOrEmpty(slot.FilePath) || !File.Exists(slot.FilePath)) return;

        if (OnlyOneAtATime)
        {
            // The percentage becomes a fraction, so 25 gives 0.25.
            AdvancedSchedulerService.Instance.EnqueueAnnouncement(
                slot.FilePath, slot.DisplayName, "Pisadores (hotkeys)", DuckToPercent / 100f);
        }
        else
        {
            RadioEngineService.Instance.PlayClipFile(slot.FilePath, null);
            // On this path the history entry is added here, with the slot's DisplayName as the
            // title and the hotkey source label.
            PlaybackHistoryService.Instance.Add(slot.DisplayName, "Pisadores (hotkeys)", "", slot.FilePath);
        }
    }

    private void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath)!);
            var data = new SaveData
            {
                Slots           = Slots.ToList(),
                DuckToPercent   = DuckToPercent,
                OnlyOneAtATime  = OnlyOneAtATime
            };
            File.WriteAllText(SavePath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex) { Serilog.Log.Warning(ex, "PisadoresHotkeyService: fallo guardando {Path}", SavePath); }
    }

    private void Load()
    {
        try
        {
            if (!File.Exists(SavePath)) return;
            var data = JsonSerializer.Deserialize<SaveData>(File.ReadAllText(SavePath));
            if (data?.Slots == null) return;
            DuckToPercent   = data.DuckToPercent;
            OnlyOneAtATime  = data.OnlyOneAtATime;
            var slots = (List<PisadorSlot>)Slots;
            // A saved file with fewer than ten slots leaves the remaining ones empty; entries
            // beyond ten are ignored.
            for (int i = 0; i < SlotCount && i < data.Slots.Count; i++)
            {
                var loaded = data.Slots[i];
                // A slot that is kept is the deserialized object itself, including its stored
                // Label.
                slots[i] = string.IsNullOrEmpty(loaded.FilePath) || !File.Exists(loaded.FilePath)
                    ? new PisadorSlot { Label = SlotLabels[i] }
                    : loaded;
            }
        }
        catch (Exception ex) { Serilog.Log.Warning(ex, "PisadoresHotkeyService: fallo cargando {Path}", SavePath); }
    }

    private sealed class SaveData
    {
        public List<PisadorSlot> Slots          { get; set; } = null!;
        /// <summary>
        /// These defaults apply when the JSON lacks the keys.
        /// </summary>
        public int  DuckToPercent  { get; set; } = 25;
        public bool OnlyOneAtATime { get; set; } = true;
    }
}
