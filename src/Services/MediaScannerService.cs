/*
 * Scans a folder tree for audio and video files by extension and reports each one through events
 * as TagLib reads its metadata. ScanFolderAsync first collects the complete file list. It then
 * walks that list on a thread-pool task, raising Progress before each file and SongFound or
 * VideoFound after reading its tags, and finally raises ScanComplete. The scanner keeps no results
 * itself; subscribers build the library from the events, and since most events are raised off the
 * caller's thread, UI subscribers have to marshal back themselves.
 */
using System.IO;
using System.Linq;
using StreamBoss.Models;
using TagLib;

namespace StreamBoss.Services;

public class MediaScannerService
{
    /// <summary>
    /// Compared against lowercased extensions; a file counts as audio only by this list, and
    /// anything else that passed enumeration is treated as video.
    /// </summary>
    private static readonly string[] AudioExtensions = { ".mp3", ".flac", ".ogg", ".wav", ".m4a", ".aac", ".wma", ".opus" };
    private static readonly string[] VideoExtensions = { ".mp4", ".mkv", ".avi", ".mov", ".webm", ".ts", ".m4v" };

    /// <summary>
    /// current runs from 1 to total, e.g. (3, 120, "song.mp3") for the third of 120 files.
    /// </summary>
    public event Action<int, int, string>? Progress;       // current, total, file
    public event Action<Song>?             SongFound;
    public event Action<VideoFile>?        VideoFound;
    public event Action?                   ScanComplete;

    public async Task ScanFolderAsync(string folderPath, CancellationToken ct = default)
    {
        var allFiles = new List<string>();
        try
        {
            // ToList runs the lazy walk here, on the calling thread, so total is known before the
            // first Progress event; if enumeration fails, the list stays empty and the scan simply
            // completes.
            allFiles = EnumerateMediaFiles(folderPath).ToList();
        }
        catch (Exception ex) { Serilog.Log.Warning(ex, "MediaScannerService: no se pudo enumerar {Folder}", folderPath); }
        var total = allFiles.Count;
        var current = 0;

        await Task.Run(() =>
        {
            foreach (var file in allFiles)
            {
                // Cancellation is checked between files, and breaking out completes the task
                // normally, so ScanComplete still fires; if ct is already cancelled before the
                // task starts, awaiting it throws and ScanComplete is skipped.
                if (ct.IsCancellationRequested) break;
                current++;
                Progress?.Invoke(current, total, Path.GetFileName(file));
                // A failure for one file, including one thrown by a subscriber or by the
                // fallback's FileInfo lookup, is swallowed and that file is skipped.
                try
                {
                    var ext = Path.GetExtension(file).ToLower();
                    if (AudioExtensions.Contains(ext))
                        SongFound?.Invoke(ExtractAudioMetadata(file));
                    else
                        VideoFound?.Invoke(ExtractVideoMetadata(file));
                }
                catch { }
            }
        }, ct);

        ScanComplete?.Invoke();
    }

    /// <summary>
    /// Enumerates audio/video files under <paramref name="root"/> without aborting the whole
    /// scan when a subdirectory is inaccessible (UnauthorizedAccess, IO) — those subtrees are
    /// skipped and the rest of the folder still gets scanned. The library is a flat collection
    /// (no per-folder structure is kept), so recursing manually is lossless.
    /// </summary>
    private static IEnumerable<string> EnumerateMediaFiles(string root)
    {
        // Breadth-first: every file in a folder is yielded before the files of its subfolders; as
        // an iterator, nothing runs until the caller enumerates.
        var pending = new Queue<string>();
        pending.Enqueue(root);

        while (pending.Count > 0)
        {
            var dir = pending.Dequeue();
            string[] files;
            string[] subdirs;
            try
            {
                files   = Directory.GetFiles(dir);
                subdirs = Directory.GetDirectories(dir);
            }
            catch (Exception ex)
            {
                Serilog.Log.Warning(ex, "MediaScannerService: no se pudo leer la carpeta {Dir}", dir);
                continue;
            }

            foreach (var sub in subdirs) pending.Enqueue(sub);

            foreach (var file in files)
            {
                var ext = Path.GetExtension(file).ToLower();
                if (AudioExtensions.Contains(ext) || VideoExtensions.Contains(ext))
                    yield return file;
            }
        }
    }

    /// <summary>
    /// Falls back to file name, extension and size when TagLib cannot read the file; if the file
    /// itself is gone, the fallback's FileInfo.Length throws to the caller.
    /// </summary>
    public static Song ExtractAudioMetadata(string filePath)
    {
        try
        {
            using var tag = TagLib.File.Create(filePath);
            // Title falls back to the file name when the tag is empty; Format is the upper-case
            // extension, so 'track.flac' gives FLAC; a BPM of 0 and a blank key become null;
            // DateAdded is the time of this scan, not the file's date.
            var song = new Song
            {
                Title      = string.IsNullOrEmpty(tag.Tag.Title)   ? Path.GetFileNameWithoutExtension(filePath) : tag.Tag.Title,
                Artist     = tag.Tag.FirstPerformer ?? "Desconocido",
                Album      = tag.Tag.Album ?? "",
                Genre      = tag.Tag.FirstGenre ?? "",
                FilePath   = filePath,
                Format     = Path.GetExtension(filePath).TrimStart('.').ToUpper(),
                Bitrate    = tag.Properties.AudioBitrate,
                SampleRate = tag.Properties.AudioSampleRate,
                Channels   = tag.Properties.AudioChannels,
                Duration   = tag.Properties.Duration,
                FileSize   = new FileInfo(filePath).Length,
                DateAdded  = DateTime.Now,
                Bpm        = tag.Tag.BeatsPerMinute > 0 ? tag.Tag.BeatsPerMinute : null,
                Key        = string.IsNullOrWhiteSpace(tag.Tag.InitialKey) ? null : tag.Tag.InitialKey,
            };
            return song;
        }
        catch
        {
            return new Song
            {
                Title     = Path.GetFileNameWithoutExtension(filePath),
                FilePath  = filePath,
                Format    = Path.GetExtension(filePath).TrimStart('.').ToUpper(),
                FileSize  = new FileInfo(filePath).Length,
                DateAdded = DateTime.Now
            };
        }
    }

    /// <summary>
    /// Same pattern as the audio version, keeping only title, duration and file facts.
    /// </summary>
    private static VideoFile ExtractVideoMetadata(string filePath)
    {
        try
        {
            using var tag = TagLib.File.Create(filePath);
            return new VideoFile
            {
                Title     = string.IsNullOrEmpty(tag.Tag.Title) ? Path.GetFileNameWithoutExtension(filePath) : tag.Tag.Title,
                FilePath  = filePath,
                Format    = Path.GetExtension(filePath).TrimStart('.').ToUpper(),
                Duration  = tag.Properties.Duration,
                FileSize  = new FileInfo(filePath).Length,
                DateAdded = DateTime.Now
            };
        }
        catch
        {
            return new VideoFile
            {
                Title     = Path.GetFileNameWithoutExtension(filePath),
                FilePath  = filePath,
                Format    = Path.GetExtension(filePath).TrimStart('.').ToUpper(),
                FileSize  = new FileInfo(filePath).Length,
                DateAdded = DateTime.Now
            };
        }
    }
}
