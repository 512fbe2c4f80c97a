/*
 * Describes a streaming server target, Icecast or SHOUTcast, and builds its display name and
 * stream URL from host, port and mountpoint.
 */
namespace StreamBoss.Models;

public enum ServerType { Icecast, SHOUTcast }
public enum StreamProtocol { HTTP, HTTPS }

public class ServerConfig
{
    public int Id { get; set; }
    public string Name { get; set; } = "Mi Servidor";
    public ServerType Type { get; set; }
    public StreamProtocol Protocol { get; set; } = StreamProtocol.HTTP;
    public string Host { get; set; } = "localhost";
    public int Port { get; set; } = 8000;
    public string Mountpoint { get; set; } = "/stream";
    public string Username { get; set; } = "source";
    public string Password { get; set; } = "";
    public bool IsDefault { get; set; }
    public bool IsConnected { get; set; }

    public string DisplayName => $"{Name} ({Host}:{Port})";
    public string ServerUrl => $"{(Protocol == StreamProtocol.HTTPS ? "https" : "http")}://{Host}:{Port}{Mountpoint}";
}
