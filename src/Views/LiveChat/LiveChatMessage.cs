namespace StreamBoss.Views.LiveChat;

/// <summary>
/// Tags a chat message with the platform and user it belongs to.
/// </summary>
/// <param name="Platform">Platform the message came from.</param>
/// <param name="User">Associated username for this tagged message.</param>
internal sealed record ChatUserTag(
    string Platform,
    string User);
