namespace StreamBoss.Models;

/// <summary>
/// Mensaje recibido desde una red social, listo para mostrarse en
/// el panel de chat y en overlays de TV. Todos los proveedores
/// (Facebook, YouTube, Twitch...) convergen aquí antes de llegar a la UI.
/// </summary>
public class ChatMessage
{
    /// <summary>
    /// Each instance gets a fresh GUID string, so messages stay distinct even when a provider
    /// supplies no id of its own.
    /// </summary>
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Username { get; set; } = "";
    public string Message { get; set; } = "";
    /// <summary>
    /// This is local time taken when the object is built, not when the viewer sent it, unless a
    /// provider overwrites it. TimeDisplay shows it in 24-hour form, e.g. 21:05.
    /// </summary>
    public DateTime Timestamp { get; set; } = DateTime.Now;

    /// <summary>De qué red / plataforma proviene el mensaje.</summary>
    public ChatPlatform Platform { get; set; }

    /// <summary>El viewer es moderador / verificado / broadcaster.</summary>
    public bool IsModerator { get; set; }

    /// <summary>Destacado: donación, comando pago, etc.</summary>
    public bool IsHighlighted { get; set; }

    /// <summary>URL del avatar/foto del viewer cuando el proveedor la aporta.</summary>
    public string? AvatarUrl { get; set; }

    // ── Props derivadas para bindings directos en XAML ──────────────────
    /// <summary>Color hex del logo de la red social (usado por el template del chat).</summary>
    public string PlatformColor => Platform switch
    {
        ChatPlatform.Facebook  => "#1877F2",
        ChatPlatform.YouTube   => "#FF0000",
        ChatPlatform.Twitch    => "#9146FF",
        ChatPlatform.TikTok    => "#010101",
        ChatPlatform.Instagram => "#E1306C",
        _                      => "#7C3AED",   // StreamBoss purple
    };

    /// <summary>Hora HH:mm ya formateada para mostrar en la fila.</summary>
    public string TimeDisplay => Timestamp.ToString("HH:mm");
}
