/*
 * Holds a title and a path as one immutable record whose equality compares both strings.
 */
namespace StreamBoss.Views.VideoPlayer;

public record PlaylistItem(string Title, string Path);
