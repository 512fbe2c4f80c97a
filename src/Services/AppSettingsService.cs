/*
 * Holds the application settings in Current and reads and writes them as indented JSON in
 * settings.json under ApplicationData. Load must be called explicitly; until then Current is a
 * default AppSettings. On save, the settings are deep-cloned through a JSON round trip, and the
 * clone's secret fields are protected with SecretProtector before writing. Load unprotects the
 * same fields before publishing the object as Current. SettingsSaved fires only after a successful
 * write.
 */
using System.IO;
using System.Text.Json;
using StreamBoss.Models;

namespace StreamBoss.Services;

public sealed class AppSettingsService
{
    private static readonly string ConfigPath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
        "StreamBoss", "settings.json");

    /// <summary>
    /// The constructor does nothing, so nothing is read until Load is called.
    /// </summary>
    public static readonly AppSettingsService Instance = new();

    public AppSettings Current { get; private set; } = new();

    /// <summary>
    /// Case-insensitive reading lets property names match regardless of their casing in the file.
    /// </summary>
    static readonly JsonSerializerOptions JsonOpts = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };

    private AppSettingsService() { }

    public void Load()
    {
        try
        {
            // A missing file, a null result or any exception in this block leaves Current as fresh
            // defaults, with nothing logged.
            if (!File.Exists(ConfigPath)) { Current = new AppSettings(); return; }
            var loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(ConfigPath), JsonOpts) ?? new AppSettings();
            // Secrets are unprotected before the object is assigned, so readers of Current only
            // ever see plain values.
            DecryptSensitiveFields(loaded);
            Current = loaded;
        }
        catch { Current = new AppSettings(); }
    }

    /// <summary>
    /// Static, so listeners can subscribe without holding the instance.
    /// </summary>
    public static event Action? SettingsSaved;

    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigPath)!);

            // Deep-clone before encrypting so _settings.ActiveServerPassword stays plain text
            // in memory for the ConnectionTab to read.
            var json = JsonSerializer.Serialize(Current, JsonOpts);
            // Only properties that round-trip through JsonOpts survive into the clone that is
            // written.
            var toSave = JsonSerializer.Deserialize<AppSettings>(json, JsonOpts) ?? new AppSettings();
            EncryptSensitiveFields(toSave);

            File.WriteAllText(ConfigPath, JsonSerializer.Serialize(toSave, JsonOpts));
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "No se pudo guardar {Path}", ConfigPath);
            // Returning here means SettingsSaved is not raised after a failed write.
            return;
        }

        SettingsSaved?.Invoke();
    }

    public void Save(AppSettings settings)
    {
        // Current becomes the caller's object itself, so later changes to it are visible through
        // Current.
        Current = settings;
        Save();
    }

    // Protects secret fields with DPAPI before writing to disk.
    // Uses the deep-cloned object so Current is never modified.
    static void EncryptSensitiveFields(AppSettings s)
    {
        // This method and DecryptSensitiveFields must list the same fields. A field protected here
        // but not unprotected on load would come back in its protected form.
        s.ActiveServerPassword = SecretProtector.Protect(s.ActiveServerPassword);
        s.FacebookStreamKey    = SecretProtector.Protect(s.FacebookStreamKey);
        s.YouTubeStreamKey     = SecretProtector.Protect(s.YouTubeStreamKey);
        s.TwitchStreamKey      = SecretProtector.Protect(s.TwitchStreamKey);
        s.TikTokStreamKey      = SecretProtector.Protect(s.TikTokStreamKey);
        s.InstagramStreamKey   = SecretProtector.Protect(s.InstagramStreamKey);
        s.CustomRtmpKey        = SecretProtector.Protect(s.CustomRtmpKey);
        s.YouTubeApiKey        = SecretProtector.Protect(s.YouTubeApiKey);
        s.LicenseKey           = SecretProtector.Protect(s.LicenseKey);
        s.PlatformApiToken     = SecretProtector.Protect(s.PlatformApiToken);
    }

    // Decrypts sensitive fields read from disk. If a value fails decryption
    // (wrong machine / legacy plain text), it is passed through as-is.
    static void DecryptSensitiveFields(AppSettings s)
    {
        s.ActiveServerPassword = SecretProtector.Unprotect(s.ActiveServerPassword);
        s.FacebookStreamKey    = SecretProtector.Unprotect(s.FacebookStreamKey);
        s.YouTubeStreamKey     = SecretProtector.Unprotect(s.YouTubeStreamKey);
        s.TwitchStreamKey      = SecretProtector.Unprotect(s.TwitchStreamKey);
        s.TikTokStreamKey      = SecretProtector.Unprotect(s.TikTokStreamKey);
        s.InstagramStreamKey   = SecretProtector.Unprotect(s.InstagramStreamKey);
        s.CustomRtmpKey        = SecretProtector.Unprotect(s.CustomRtmpKey);
        s.YouTubeApiKey        = SecretProtector.Unprotect(s.YouTubeApiKey);
        s.LicenseKey           = SecretProtector.Unprotect(s.LicenseKey);
        s.PlatformApiToken     = SecretProtector.Unprotect(s.PlatformApiToken);
    }
}
