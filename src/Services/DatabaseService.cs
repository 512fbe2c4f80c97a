/*
 * Stores a local SQLite library of songs, videos and server settings through Dapper, and creates
 * or extends the schema when the service is constructed. Every public method opens its own
 * short-lived connection from the shared connection string, so calls are independent and need no
 * setup order. Rows are read as dynamic objects and turned into model objects by MapSong or
 * MapVideo. Server passwords go through SecretProtector on the way in and out.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Dapper;
using Microsoft.Data.Sqlite;
using StreamBoss.Models;

namespace StreamBoss.Services;

public class DatabaseService
{
    /// <summary>
    /// Built once in the constructor and reused by every method, which each open a new connection
    /// from it.
    /// </summary>
    private readonly string _connectionString;

    /// <summary>
    /// An empty path falls back to library.db in a StreamBoss folder under the user's
    /// ApplicationData directory. For example, it could resolve to
    /// C:\Users\x\AppData\Roaming\StreamBoss\library.db.
    /// </summary>
    public DatabaseService(string dbPath = "")
    {
        if (string.IsNullOrEmpty(dbPath))
        {
            var appData = System.IO.Path.Combine(System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.ApplicationData), "StreamBoss");
            // CreateDirectory does nothing if the folder already exists, but without it SQLite
            // could not create the file.
            System.IO.Directory.CreateDirectory(appData);
            dbPath = System.IO.Path.Combine(appData, "library.db");
        }
        _connectionString = $"Data Source={dbPath}";
        // Runs last so that the schema exists before any query method can be called.
        InitializeDatabase();
    }

    /// <summary>
    /// Safe to run on every start: the tables use IF NOT EXISTS, and columns are added only when
    /// the column list shows they are missing.
    /// </summary>
    private void InitializeDatabase()
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Execute(@"
            CREATE TABLE IF NOT EXISTS Songs (
                Id          INTEGER PRIMARY KEY AUTOINCREMENT,
                Title       TEXT NOT NULL,
                Artist      TEXT,
                Album       TEXT,
                Genre       TEXT,
                FilePath    TEXT NOT NULL UNIQUE,
                Format      TEXT,
                Bitrate     INTEGER,
                SampleRate  INTEGER,
                Channels    INTEGER,
                DurationMs  INTEGER,
                FileSize    INTEGER,
                DateAdded   TEXT,
                PlayCount   INTEGER DEFAULT 0
            );");

        // Migrate: add any new columns (Bpm, Key, IsFavorite)
        var cols = conn.Query<string>("SELECT name FROM pragma_table_info('Songs')").ToHashSet();
        // A fresh database reaches these checks too, because the CREATE above leaves out Bpm, Key
        // and IsFavorite. Existing rows get NULL Bpm and Key, and IsFavorite 0 from its default.
        if (!cols.Contains("Bpm")) conn.Execute("ALTER TABLE Songs ADD COLUMN Bpm REAL");
        if (!cols.Contains("Key")) conn.Execute("ALTER TABLE Songs ADD COLUMN \"Key\" TEXT");
        if (!cols.Contains("IsFavorite")) conn.Execute("ALTER TABLE Songs ADD COLUMN IsFavorite INTEGER DEFAULT 0");

        conn.Execute(@"
            CREATE TABLE IF NOT EXISTS VideoFiles (
                Id          INTEGER PRIMARY KEY AUTOINCREMENT,
                Title       TEXT NOT NULL,
                FilePath    TEXT NOT NULL UNIQUE,
                Format      TEXT,
                Resolution  TEXT,
                Bitrate     INTEGER,
                DurationMs  INTEGER,
                FileSize    INTEGER,
                DateAdded   TEXT
            );
            CREATE TABLE IF NOT EXISTS ServerConfigs (
                Id          INTEGER PRIMARY KEY AUTOINCREMENT,
                Name        TEXT,
                Type        TEXT,
                Host        TEXT,
                Port        INTEGER,
                Mountpoint  TEXT,
                Username    TEXT,
                Password    TEXT,
                IsDefault   INTEGER DEFAULT 0
            );");
    }

    // ---- Songs ----

    public IEnumerable<Song> GetAllSongs()
    {
        using var conn = new SqliteConnection(_connectionString);
        // Dapper buffers the rows by default before the connection is disposed. MapSong then runs
        // as the caller enumerates.
        return conn.Query<dynamic>(
            "SELECT * FROM Songs ORDER BY Artist, Title")
            .Select(MapSong);
    }

    public IEnumerable<Song> SearchSongs(string query)
    {
        using var conn = new SqliteConnection(_connectionString);
        // Wraps the term for a substring match, so "beat" becomes "%beat%". An empty query gives
        // "%%", which matches every row because Title is NOT NULL.
        var q = $"%{query}%";
        return conn.Query<dynamic>(
            "SELECT * FROM Songs WHERE Title LIKE @q OR Artist LIKE @q OR Album LIKE @q",
            new { q })
            .Select(MapSong);
    }

    /// <summary>
    /// Duration is stored truncated to whole milliseconds, so 3.5 minutes becomes 210000. DateAdded
    /// is stored as a round-trip "O" string, which MapSong parses back.
    /// </summary>
    private static object SongParams(Song song) => new
    {
        song.Title,
        song.Artist,
        song.Album,
        song.Genre,
        song.FilePath,
        song.Format,
        song.Bitrate,
        song.SampleRate,
        song.Channels,
        DurationMs = (long)song.Duration.TotalMilliseconds,
        song.FileSize,
        DateAdded = song.DateAdded.ToString("O"),
        song.Bpm,
        song.Key
    };

    /// <summary>
    /// Songs match on the unique FilePath. On a conflict, DateAdded, PlayCount and IsFavorite keep
    /// their stored values. A null Bpm or Key in the new data also leaves the stored value in place
    /// through COALESCE.
    /// </summary>
    private const string UpsertSongSql = @"
        INSERT INTO Songs
        (Title,Artist,Album,Genre,FilePath,Format,Bitrate,SampleRate,Channels,DurationMs,FileSize,DateAdded,Bpm,""Key"")
        VALUES (@Title,@Artist,@Album,@Genre,@FilePath,@Format,@Bitrate,@SampleRate,@Channels,
                @DurationMs,@FileSize,@DateAdded,@Bpm,@Key)
        ON CONFLICT(FilePath) DO UPDATE SET
            Title=excluded.Title, Artist=excluded.Artist, Album=excluded.Album, Genre=excluded.Genre,
            Format=excluded.Format, Bitrate=excluded.Bitrate, SampleRate=excluded.SampleRate,
            Channels=excluded.Channels, DurationMs=excluded.DurationMs, FileSize=excluded.FileSize,
            Bpm=COALESCE(excluded.Bpm, Songs.Bpm), ""Key""=COALESCE(excluded.""Key"", Songs.""Key"")";

    public void UpsertSong(Song song)
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Execute(UpsertSongSql, SongParams(song));
    }

    public void UpsertSongBatch(IEnumerable<Song> songs)
    {
        using var conn = new SqliteConnection(_connectionString);
        // The connection is opened explicitly here because BeginTransaction needs an open
        // connection.
        conn.Open();
        using var tx = conn.BeginTransaction();
        foreach (var s in songs)
        {
            conn.Execute(UpsertSongSql, SongParams(s), transaction: tx);
        }
        // All songs are committed together. If a statement throws, the transaction is disposed
        // without Commit, and none of the batch is saved.
        tx.Commit();
    }

    public IEnumerable<Song> GetFavoriteSongs()
    {
        using var conn = new SqliteConnection(_connectionString);
        return conn.Query<dynamic>("SELECT * FROM Songs WHERE IsFavorite=1 ORDER BY Artist, Title")
            .Select(MapSong);
    }

    public void ToggleFavorite(string filePath)
    {
        using var conn = new SqliteConnection(_connectionString);
        // Subtracting from 1 flips 0 to 1 and 1 to 0. An unknown path updates no rows.
        conn.Execute(@"UPDATE Songs SET IsFavorite = 1 - IsFavorite WHERE FilePath = @filePath", new { filePath });
    }

    public void UpsertVideoBatch(IEnumerable<VideoFile> videos)
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Open();
        using var tx = conn.BeginTransaction();
        foreach (var v in videos)
        {
            // INSERT OR REPLACE deletes a row with the same FilePath and inserts a new one, so a
            // re-imported video gets a new Id.
            conn.Execute(@"
                INSERT OR REPLACE INTO VideoFiles
                (Title,FilePath,Format,Resolution,Bitrate,DurationMs,FileSize,DateAdded)
                VALUES (@Title,@FilePath,@Format,@Resolution,@Bitrate,@DurationMs,@FileSize,@DateAdded)",
                new
                {
                    v.Title,
                    v.FilePath,
                    v.Format,
                    v.Resolution,
                    v.Bitrate,
                    DurationMs = (long)v.Duration.TotalMilliseconds,
                    v.FileSize,
                    DateAdded = v.DateAdded.ToString("O")
                }, transaction: tx);
        }
        // Commits the whole batch at once, like UpsertSongBatch does.
        tx.Commit();
    }

    public void DeleteSong(string filePath)
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Execute("DELETE FROM Songs WHERE FilePath = @fp", new { fp = filePath });
    }

    public int CountSongs()
    {
        using var conn = new SqliteConnection(_connectionString);
        // COUNT(*) returns an integer that Dapper converts to int.
        return conn.ExecuteScalar<int>("SELECT COUNT(*) FROM Songs");
    }

    // ---- Videos ----

    public IEnumerable<VideoFile> GetAllVideos()
    {
        using var conn = new SqliteConnection(_connectionString);
        return conn.Query<dynamic>("SELECT * FROM VideoFiles ORDER BY Title")
            .Select(MapVideo);
    }

    public void UpsertVideo(VideoFile v)
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Execute(@"
            INSERT OR REPLACE INTO VideoFiles
            (Title,FilePath,Format,Resolution,Bitrate,DurationMs,FileSize,DateAdded)
            VALUES (@Title,@FilePath,@Format,@Resolution,@Bitrate,@DurationMs,@FileSize,@DateAdded)",
            new
            {
                v.Title, v.FilePath, v.Format, v.Resolution, v.Bitrate,
                DurationMs = (long)v.Duration.TotalMilliseconds,
                v.FileSize,
                DateAdded = v.DateAdded.ToString("O")
            });
    }

    /// <summary>
    /// NULL columns become empty strings or zero. A missing DateAdded becomes the current time.
    /// </summary>
    private static VideoFile MapVideo(dynamic d) => new()
    {
        Id         = (int)d.Id,
        Title      = (string)(d.Title ?? ""),
        FilePath   = (string)d.FilePath,
        Format     = (string)(d.Format ?? ""),
        Resolution = (string)(d.Resolution ?? ""),
        Bitrate    = (int)(d.Bitrate ?? 0),
        Duration   = System.TimeSpan.FromMilliseconds((long)(d.DurationMs ?? 0)),
        FileSize   = (long)(d.FileSize ?? 0),
        DateAdded  = System.DateTime.Parse(d.DateAdded ?? System.DateTime.Now.ToString("O"))
    };

    // ---- Servers ----

    public IEnumerable<ServerConfig> GetServers()
    {
        using var conn = new SqliteConnection(_connectionString);
        // Dapper maps the columns onto ServerConfig properties by name.
        var list = conn.Query<ServerConfig>("SELECT * FROM ServerConfigs").ToList();
        foreach (var s in list)
            s.Password = SecretProtector.Unprotect(s.Password);
        return list;
    }

    public void SaveServer(ServerConfig s)
    {
        using var conn = new SqliteConnection(_connectionString);
        // Both branches store this protected value, never s.Password as given.
        var encryptedPassword = SecretProtector.Protect(s.Password);
        // An Id of 0 means the server is not yet saved, so it is inserted. Any other Id updates
        // that row, and an Id with no row changes nothing.
        if (s.Id == 0)
        {
            conn.Execute(@"INSERT INTO ServerConfigs
                (Name,Type,Host,Port,Mountpoint,Username,Password,IsDefault)
                VALUES (@Name,@Type,@Host,@Port,@Mountpoint,@Username,@Password,@IsDefault)",
                new { s.Name, s.Type, s.Host, s.Port, s.Mountpoint, s.Username, Password = encryptedPassword, s.IsDefault });
        }
        else
        {
            conn.Execute(@"UPDATE ServerConfigs SET Name=@Name,Type=@Type,Host=@Host,Port=@Port,
                Mountpoint=@Mountpoint,Username=@Username,Password=@Password,IsDefault=@IsDefault
                WHERE Id=@Id",
                new { s.Name, s.Type, s.Host, s.Port, s.Mountpoint, s.Username, Password = encryptedPassword, s.IsDefault, s.Id });
        }
    }

    public void DeleteServer(int id)
    {
        using var conn = new SqliteConnection(_connectionString);
        conn.Execute("DELETE FROM ServerConfigs WHERE Id=@id", new { id });
    }

    /// <summary>
    /// SQLite integers come back as long, so the dynamic casts narrow them at runtime. Missing
    /// SampleRate and Channels default to 44100 and 2. IsFavorite is true for any nonzero value.
    /// </summary>
    private static Song MapSong(dynamic d) => new()
    {
        Id         = (int)d.Id,
        Title      = (string)(d.Title ?? ""),
        Artist     = (string)(d.Artist ?? ""),
        Album      = (string)(d.Album ?? ""),
        Genre      = (string)(d.Genre ?? ""),
        FilePath   = (string)d.FilePath,
        Format     = (string)(d.Format ?? ""),
        Bitrate    = (int)(d.Bitrate ?? 0),
        SampleRate = (int)(d.SampleRate ?? 44100),
        Channels   = (int)(d.Channels ?? 2),
        Duration   = System.TimeSpan.FromMilliseconds((long)(d.DurationMs ?? 0)),
        FileSize   = (long)(d.FileSize ?? 0),
        DateAdded  = System.DateTime.Parse(d.DateAdded ?? System.DateTime.Now.ToString("O")),
        Bpm        = d.Bpm != null ? (double?)d.Bpm : null,
        Key        = (string?)d.Key,
        IsFavorite = ((long)(d.IsFavorite ?? 0)) != 0
    };
}
