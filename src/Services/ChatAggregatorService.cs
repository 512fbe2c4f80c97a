using System;

namespace StreamBoss.Services;

/// <summary>
/// A single chat message from any platform.
/// </summary>
public record ChatMessage(
    string Platform,
    string User,
    string Text,
    string Color,   // WPF color string: "#RRGGBB"
    string Icon,    // platform logo path data
    DateTime Time);
