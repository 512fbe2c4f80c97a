namespace StreamBoss.Models;

/// <summary>
/// Define la categoría de programación de una hora: TV o Radio.
/// </summary>
public enum ScheduleType { TV, Radio }

/// <summary>
/// Plataformas de chat soportadas.
/// </summary>
public enum ChatPlatform { Facebook, YouTube, Twitch, TikTok, Instagram, All }
