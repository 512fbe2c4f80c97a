/*
 * Lists selectable voice presets with explicit numeric values; Telephone and VintageRadio are
 * marked legacy.
 */
namespace StreamBoss.Services.Audio;

// ── Presets de voz ───────────────────────────────────────────────────────────
public enum VoicePreset
{
    Normal = 0,
    RadioVoice = 1,
    DeepVoice = 2,
    Studio = 3,
    Broadcast = 4,
    Podcast = 5,
    Telephone = 6,     // legacy
    VintageRadio = 7,     // legacy
}
