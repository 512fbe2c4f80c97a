/*
 * Immutable row shown in the listeners table, with the badge colours for its stream type.
 */
using System.Windows.Media;

namespace StreamBoss.Views.Listeners;

public record ListenerRow(
    string Num, string Ip, string Flag, string Country,
    string Player, string StreamType, string Bitrate, string Duration,
    Brush TypeBadgeBg, Brush TypeBadgeFg, string Id = "");
