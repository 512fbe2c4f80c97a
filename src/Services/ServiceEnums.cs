namespace StreamBoss.Services;

/// <summary>Modo de repetición del reproductor auxiliar.</summary>
public enum AuxRepeatMode
{
    /// <summary>
    /// Off is 0, the default value.
    /// </summary>
    Off       = 0,
    RepeatOne = 1,
    RepeatAll = 2,
}

/// <summary>Cómo suena un jingle respecto de la música.</summary>
public enum JingleMode
{
    Duck = 0,
    Solo = 1,
}

/// <summary>Programación automática de jingles.</summary>
public enum JingleScheduleType
{
    None          = 0,
    EveryNSongs   = 1,
    EveryNMinutes = 2,
}

/// <summary>Orden de reproducción dentro de una carpeta.</summary>
public enum RotationOrder
{
    /// <summary>
    /// RandomNoRepeat is 0, so any RotationOrder field left uninitialized gets it.
    /// </summary>
    RandomNoRepeat = 0,
    Alphabetical   = 1,
    RecentlyAdded  = 2,
}
