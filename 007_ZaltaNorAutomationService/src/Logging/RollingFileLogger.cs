using System.Text;
using ZaltaNor.Automation.Core.Localization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace ZaltaNor.Automation.Service.Logging;

/// <summary>
/// One file per day, opened for append and flushed on every line.
/// <para>
/// <b>Size cap</b>: a day that outgrows the cap continues in a numbered file beside it, so a single misconfigured intake cannot grow
/// one file without bound.
/// </para>
/// </summary>
public sealed class RollingFileLoggerProvider : ILoggerProvider
{
	/// <summary>
	/// Ten megabytes per file before the day moves on to a numbered file.
	/// </summary>
	public const long DefaultMaxFileSizeBytes = 10 * 1024 * 1024;

	private readonly string _directory;
	private readonly long _maxFileSizeBytes;
	private readonly TimeProvider _time;
	private readonly object _gate = new();

	private StreamWriter? _writer;
	private DateOnly _writerDate;
	private long _writerSize;

	public RollingFileLoggerProvider(string directory, long maxFileSizeBytes = DefaultMaxFileSizeBytes, TimeProvider? timeProvider = null)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(directory);
		if (maxFileSizeBytes < 1)
		{
			throw new ArgumentOutOfRangeException(nameof(maxFileSizeBytes), CoreText.Get("Service_LogFileSizeLimitInvalid"));
		}

		_directory = directory;
		_maxFileSizeBytes = maxFileSizeBytes;
		_time = timeProvider ?? TimeProvider.System;
		Directory.CreateDirectory(_directory);
	}

	public ILogger CreateLogger(string categoryName) => new RollingFileLogger(this, categoryName);

	internal void WriteLine(string line)
	{
		lock (_gate)
		{
			EnsureWriter();
			_writer!.WriteLine(line);
			_writer.Flush();
			// The byte count is an estimate: the newline is assumed to be two bytes, so the size
			// tracks the file closely but not exactly.
			_writerSize += Encoding.UTF8.GetByteCount(line) + 2;
		}
	}

	/// <summary>Keeps the current writer while it is for today and below the cap; otherwise opens the next file that has room.</summary>
	private void EnsureWriter()
	{
		// The day boundary follows local time, so one log file covers a local calendar day.
		DateOnly today = DateOnly.FromDateTime(_time.GetLocalNow().DateTime);
		// The cap is checked before writing, so one line can push a file past the cap; the next
		// write then opens a new file.
		if (_writer is not null && today == _writerDate && _writerSize < _maxFileSizeBytes)
		{
			return;
		}

		_writer?.Dispose();
		// Append continues today's file after a restart; FileShare.Read lets a viewer read the log
		// while it is being written.
		FileStream stream = new(NextFilePath(today), FileMode.Append, FileAccess.Write, FileShare.Read);
		// AutoFlush is off because WriteLine flushes by hand after each line under the lock.
		_writer = new StreamWriter(stream, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false)) { AutoFlush = false };
		_writerDate = today;
		// The size starts from the existing file length, so a reopened file keeps counting from
		// where it was.
		_writerSize = stream.Length;
	}

	private string NextFilePath(DateOnly date)
	{
		string path = Path.Combine(_directory, $"automation-{date:yyyy-MM-dd}.log");
		if (!File.Exists(path) || new FileInfo(path).Length < _maxFileSizeBytes)
		{
			return path;
		}

		// Searches upward from .1 for the first missing or under-cap file, so after a restart
		// writing resumes in the newest file with room.
		for (int index = 1; ; index++)
		{
			string candidate = Path.Combine(_directory, $"automation-{date:yyyy-MM-dd}.{index}.log");
			if (!File.Exists(candidate) || new FileInfo(candidate).Length < _maxFileSizeBytes)
			{
				return candidate;
			}
		}
	}

	public void Dispose()
	{
		lock (_gate)
		{
			_writer?.Dispose();
			_writer = null;
		}
	}
}

internal sealed class RollingFileLogger : ILogger
{
	private readonly RollingFileLoggerProvider _provider;
	private readonly string _categoryName;

	public RollingFileLogger(RollingFileLoggerProvider provider, string categoryName)
	{
		_provider = provider;
		_categoryName = categoryName;
	}

	/// <summary>
	/// Scopes are not recorded in the file; callers get no scope object back.
	/// </summary>
	public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

	public bool IsEnabled(LogLevel logLevel) => logLevel != LogLevel.None;

	public void Log<TState>(LogLevel logLevel, EventId eventId, TState state, Exception? exception, Func<TState, Exception?, string> formatter)
	{
		ArgumentNullException.ThrowIfNull(formatter);
		if (!IsEnabled(logLevel))
		{
			return;
		}

		string message = formatter(state, exception);
		// Empty messages with no exception would only add blank timestamped lines, so they are
		// dropped.
		if (string.IsNullOrEmpty(message) && exception is null)
		{
			return;
		}

		// Timestamps use the system clock, not the provider's TimeProvider, so a test clock
		// changes file choice but not the time printed on each line.
		string line = $"{DateTimeOffset.Now:yyyy-MM-dd HH:mm:ss.fff zzz} [{LevelText(logLevel)}] {_categoryName}: {message}";
		if (exception is not null)
		{
			line += Environment.NewLine + exception;
		}

		_provider.WriteLine(line);
	}

	private static string LevelText(LogLevel level) => level switch
	{
		LogLevel.Trace => "TRACE",
		LogLevel.Debug => "DEBUG",
		LogLevel.Information => "INFO ",
		LogLevel.Warning => "WARN ",
		LogLevel.Error => "ERROR",
		LogLevel.Critical => "FATAL",
		_ => level.ToString().ToUpperInvariant(),
	};
}

public static class RollingFileLoggerExtensions
{
	public static ILoggingBuilder AddRollingFile(this ILoggingBuilder builder, string directory, long maxFileSizeBytes = RollingFileLoggerProvider.DefaultMaxFileSizeBytes)
	{
		ArgumentNullException.ThrowIfNull(builder);

		// The provider creates the log directory in its constructor, when the container first
		// builds it.
		builder.Services.AddSingleton<ILoggerProvider>(_ => new RollingFileLoggerProvider(directory, maxFileSizeBytes));
		return builder;
	}
}
