using System.Globalization;
using System.Text;

namespace ZaltaNor.Automation.App.Services;

/// <summary>One entry of the service's log file; an exception's lines stay with the entry they follow.</summary>
public sealed record ServiceLogEntry(DateTime At, string Message, string Level);

/// <summary>
/// Follows the service's rolling log (<c>automation-yyyy-MM-dd[.n].log</c>, one line per entry:
/// <c>time [LEVEL] category: message</c>). Each <see cref="ReadNew"/> returns the entries written
/// since the last call; the first call starts at the end of the newest file. The file is opened
/// shared, so the service keeps writing while it is read.
/// </summary>
public sealed class ServiceLogReader
{
    private const string TimeFormat = "yyyy-MM-dd HH:mm:ss.fff zzz";

    /// <summary>The length of a written time, "2025-01-31 08:00:00.000 +01:00".</summary>
    private const int TimeLength = 30;

    private readonly string _directory;
    private string? _path;
    private long _offset;

    public ServiceLogReader(string directory)
    {
        _directory = directory;
    }

    public IReadOnlyList<ServiceLogEntry> ReadNew()
    {
        List<ServiceLogEntry> entries = new();
        string? newest = Newest();
        if (newest is null)
        {
            return entries;
        }

        if (_path is null)
        {
            _path = newest;
            _offset = Length(newest);
            return entries;
        }

        // What the old file got before the service moved on is read first.
        Read(_path, entries);
        if (!string.Equals(newest, _path, StringComparison.OrdinalIgnoreCase))
        {
            _path = newest;
            _offset = 0;
            Read(_path, entries);
        }

        return entries;
    }

    private string? Newest()
    {
        if (!Directory.Exists(_directory))
        {
            return null;
        }

        return new DirectoryInfo(_directory).EnumerateFiles("automation-*.log")
            .OrderByDescending(file => file.LastWriteTimeUtc)
            .ThenByDescending(file => file.Name.Length)
            .FirstOrDefault()?.FullName;
    }

    private static long Length(string path)
    {
        try
        {
            return new FileInfo(path).Length;
        }
        catch (IOException)
        {
            return 0;
        }
    }

    /// <summary>Reads the complete lines after the offset; a line still being written waits for the next call.</summary>
    private void Read(string path, List<ServiceLogEntry> entries)
    {
        byte[] bytes;
        try
        {
            using FileStream stream = new(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            if (stream.Length <= _offset)
            {
                return;
            }
            stream.Position = _offset;
            bytes = new byte[stream.Length - _offset];
            stream.ReadExactly(bytes);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return;
        }

        int end = Array.LastIndexOf(bytes, (byte)'\n') + 1;
        _offset += end;
        foreach (string line in Encoding.UTF8.GetString(bytes, 0, end).Split('\n'))
        {
            string text = line.TrimEnd('\r');
            if (text.Length > TimeLength + 2
                && DateTimeOffset.TryParseExact(text[..TimeLength], TimeFormat, CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTimeOffset at)
                && text.IndexOf("] ", TimeLength, StringComparison.Ordinal) is int close and > TimeLength)
            {
                string level = text[(TimeLength + 2)..close].Trim();
                entries.Add(new ServiceLogEntry(at.LocalDateTime, text[(close + 2)..], level));
            }
            else if (text.Length > 0 && entries.Count > 0)
            {
                entries[^1] = entries[^1] with { Message = entries[^1].Message + Environment.NewLine + text };
            }
        }
    }
}
