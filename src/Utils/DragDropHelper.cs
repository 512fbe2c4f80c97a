using System.Windows;

namespace StreamBoss.Utils;

/// <summary>
/// Formato de arrastre de las filas del Browser de media. Es el mismo que leen las zonas
/// de los decks (Deck_DragEnter / HandleDeckDrop): una lista de rutas de archivo.
/// </summary>
public static class DragDropHelper
{
    public static readonly string ObjectFormat = DataFormats.FileDrop;
}
