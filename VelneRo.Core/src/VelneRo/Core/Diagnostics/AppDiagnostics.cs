/*
 * Writes diagnostic entries to a daily UTF-8 text file under the user's local application data
 * folder. The entries for more severe levels, or those whose caller asks for it, also go to the
 * Windows event log. Each public logging method passes to Log, which formats one entry with
 * FormatEntry, appends it to the file and then, where needed, writes it to the event log. The
 * event log API is reached only through reflection, and the event source is registered once and
 * its outcome remembered. One lock guards the cached directory path, file appends and the
 * event-source state, and file and event-log failures are swallowed so logging never throws into
 * its caller.
 */
using System.Globalization;
using System.Reflection;
using System.Text;

namespace VelneRo.Core.Diagnostics;

public static class AppDiagnostics
{
    private const string AppDirectoryName = "FendezaApp";
    private const string LogDirectoryName = "logs";
    private const string EventLogName = "Application";
    private const string EventSourceName = "VelneRo";
    /// <summary>
    /// Cap on the characters sent as one event log message; longer text is cut to this length.
    /// </summary>
    private const int MaxEventLogMessageLength = 30000;

    /// <summary>
    /// Shared by directory creation, file appends and the event-source check, so threads in this
    /// process never append to the file at the same time.
    /// </summary>
    private static readonly object SyncRoot = new object();
    private static string? s_logDirectoryPath;
    /// <summary>
    /// Event source state: 0 means not yet tried, 1 means ready and -1 means failed, which turns
    /// off event log writes for the rest of the process.
    /// </summary>
    private static int s_eventSourceState;

    /// <summary>
    /// The first read creates the log directory. Unlike the logging path, an error here reaches the
    /// caller.
    /// </summary>
    public static string LogDirectoryPath => EnsureLogDirectoryPath();

    public static string CurrentLogFilePath => BuildLogFilePath(LogDirectoryPath, DateTimeOffset.Now);

    public static void LogInfo(string source, string message)
    {
        Log(DiagnosticLogLevel.Information, source, message);
    }

    public static void LogWarning(string source, string message, Exception? exception = null)
    {
        Log(DiagnosticLogLevel.Warning, source, message, exception);
    }

    public static void LogError(string source, string message, Exception? exception = null, bool writeToEventLog = false)
    {
        Log(DiagnosticLogLevel.Error, source, message, exception, writeToEventLog);
    }

    public static void LogCritical(string source, string message, Exception? exception = null)
    {
        Log(DiagnosticLogLevel.Critical, source, message, exception, true);
    }

    /// <summary>
    /// Always sends the entry to the event log as well; only the message text depends on whether
    /// the process is terminating.
    /// </summary>
    public static void LogUnhandledException(string source, Exception exception, bool isTerminating)
    {
        var message = isTerminating
            ? "Unhandled exception. Process termination is expected."
            : "Unhandled exception captured.";

        Log(DiagnosticLogLevel.Critical, source, message, exception, true);
    }

    internal static string BuildLogFilePath(string logDirectoryPath, DateTimeOffset timestamp)
    {
        // One file per local day, for example a timestamp on 2 March 2025 gives
        // "velnero-20250302.log".
        return Path.Combine(logDirectoryPath, $"velnero-{timestamp:yyyyMMdd}.log");
    }

    /// <summary>
    /// The first line is the round-trip "O" timestamp, the level name, the trimmed source (or
    /// "Unknown") and the trimmed message (or "(no message)"), and it ends with a newline.
    /// Exception text, if any, follows on its own lines.
    /// </summary>
    internal static string FormatEntry(
        DateTimeOffset timestamp,
        DiagnosticLogLevel level,
        string source,
        string message,
        Exception? exception)
    {
        StringBuilder builder = new StringBuilder();
        builder.Append(timestamp.ToString("O", CultureInfo.InvariantCulture));
        builder.Append(" [");
        builder.Append(level);
        builder.Append("] [");
        builder.Append(string.IsNullOrWhiteSpace(source) ? "Unknown" : source.Trim());
        builder.Append("] ");
        builder.AppendLine(string.IsNullOrWhiteSpace(message) ? "(no message)" : message.Trim());

        if (exception != null)
        {
            builder.AppendLine(exception.ToString());
        }

        return builder.ToString();
    }

    private static void Log(
        DiagnosticLogLevel level,
        string source,
        string message,
        Exception? exception = null,
        bool writeToEventLog = false)
    {
        // One timestamp serves both the entry text and the choice of daily file, so an entry
        // written around midnight lands in the file for the date it shows.
        DateTimeOffset timestamp = DateTimeOffset.Now;
        string entry = FormatEntry(timestamp, level, source, message, exception);
        WriteToFileSafely(entry, timestamp);

        if (writeToEventLog || level >= DiagnosticLogLevel.Error)
        {
            WriteToEventLogSafely(level, source, message, exception);
        }
    }

    /// <summary>
    /// Builds the path lazily and caches it. Directory.CreateDirectory does nothing if the folder
    /// already exists. If it throws, nothing is cached and the next call tries again.
    /// </summary>
    private static string EnsureLogDirectoryPath()
    {
        lock (SyncRoot)
        {
            if (!string.IsNullOrWhiteSpace(s_logDirectoryPath))
            {
                return s_logDirectoryPath!;
            }

            string localAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string logDirectoryPath = Path.Combine(localAppDataPath, AppDirectoryName, LogDirectoryName);
            Directory.CreateDirectory(logDirectoryPath);
            s_logDirectoryPath = logDirectoryPath;
            return s_logDirectoryPath;
        }
    }

    /// <summary>
    /// All exceptions, including a failure to create the directory, are dropped, so a logging call
    /// never fails because of the file.
    /// </summary>
    private static void WriteToFileSafely(string entry, DateTimeOffset timestamp)
    {
        try
        {
            string logFilePath = BuildLogFilePath(EnsureLogDirectoryPath(), timestamp);
            lock (SyncRoot)
            {
                File.AppendAllText(logFilePath, entry, Encoding.UTF8);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Skips quietly off Windows, when the event source cannot be set up, or when any reflected
    /// type, method or enum value is missing.
    /// </summary>
    private static void WriteToEventLogSafely(
        DiagnosticLogLevel level,
        string source,
        string message,
        Exception? exception)
    {
        if (!OperatingSystem.IsWindows())
        {
            return;
        }

        if (!TryEnsureEventSource())
        {
            return;
        }

        try
        {
            Type? eventLogType = GetEventLogType();
            Type? eventLogEntryTypeType = GetEventLogEntryTypeType();
            if (eventLogType == null || eventLogEntryTypeType == null)
            {
                return;
            }

            // Looks up the static WriteEntry(source, message, entry type, event ID) overload,
            // which is why it is invoked with a null target.
            MethodInfo? writeEntryMethod = eventLogType.GetMethod(
                "WriteEntry",
                new[] { typeof(string), typeof(string), eventLogEntryTypeType, typeof(int) });
            object? entryType = CreateEntryTypeValue(eventLogEntryTypeType, level);

            if (writeEntryMethod == null || entryType == null)
            {
                return;
            }

            writeEntryMethod.Invoke(
                null,
                new object[]
                {
                    EventSourceName,
                    BuildEventLogMessage(source, message, exception),
                    entryType,
                    MapEventId(level)
                });
        }
        catch
        {
        }
    }

    /// <summary>
    /// The outcome is cached under the lock, so the lookup and the possible creation run at most
    /// once. Any exception, such as one from creating the source, marks the source as failed for
    /// good.
    /// </summary>
    private static bool TryEnsureEventSource()
    {
        lock (SyncRoot)
        {
            if (s_eventSourceState > 0)
            {
                return true;
            }

            if (s_eventSourceState < 0)
            {
                return false;
            }

            try
            {
                Type? eventLogType = GetEventLogType();
                Type? eventSourceCreationDataType = GetEventSourceCreationDataType();
                if (eventLogType == null || eventSourceCreationDataType == null)
                {
                    s_eventSourceState = -1;
                    return false;
                }

                MethodInfo? sourceExistsMethod = eventLogType.GetMethod(
                    "SourceExists",
                    new[] { typeof(string) });
                MethodInfo? createEventSourceMethod = eventLogType.GetMethod(
                    "CreateEventSource",
                    new[] { eventSourceCreationDataType });

                if (sourceExistsMethod == null || createEventSourceMethod == null)
                {
                    s_eventSourceState = -1;
                    return false;
                }

                object? sourceExistsResult = sourceExistsMethod.Invoke(null, new object[] { EventSourceName });
                if (sourceExistsResult is bool exists && exists)
                {
                    s_eventSourceState = 1;
                    return true;
                }

                // The source is registered under the Application log.
                object? creationData = Activator.CreateInstance(
                    eventSourceCreationDataType,
                    EventSourceName,
                    EventLogName);
                if (creationData == null)
                {
                    s_eventSourceState = -1;
                    return false;
                }

                createEventSourceMethod.Invoke(null, new[] { creationData });
                s_eventSourceState = 1;
                return true;
            }
            catch
            {
                s_eventSourceState = -1;
                return false;
            }
        }
    }

    /// <summary>
    /// The level tag inside the text is always Error; the real severity goes to the event log as
    /// the entry type and event ID. A 45,000-character entry keeps only its first 30,000
    /// characters, which drops the end of a long stack trace.
    /// </summary>
    private static string BuildEventLogMessage(string source, string message, Exception? exception)
    {
        string formattedEntry = FormatEntry(
            DateTimeOffset.Now,
            DiagnosticLogLevel.Error,
            source,
            message,
            exception);

        if (formattedEntry.Length <= MaxEventLogMessageLength)
        {
            return formattedEntry;
        }

        return formattedEntry.Substring(0, MaxEventLogMessageLength);
    }

    /// <summary>
    /// Information gives 1000, Warning 2000, Error 3000 and Critical 4000, and any other value
    /// falls back to 3000.
    /// </summary>
    private static int MapEventId(DiagnosticLogLevel level)
    {
        return level switch
        {
            DiagnosticLogLevel.Information => 1000,
            DiagnosticLogLevel.Warning => 2000,
            DiagnosticLogLevel.Error => 3000,
            DiagnosticLogLevel.Critical => 4000,
            _ => 3000
        };
    }

    /// <summary>
    /// EventLogEntryType has no critical member, so Critical and any other level map to "Error".
    /// </summary>
    private static string MapEntryTypeName(DiagnosticLogLevel level)
    {
        return level switch
        {
            DiagnosticLogLevel.Information => "Information",
            DiagnosticLogLevel.Warning => "Warning",
            _ => "Error"
        };
    }

    /// <summary>
    /// Passing false makes Type.GetType return null instead of throwing when the EventLog assembly
    /// cannot be loaded.
    /// </summary>
    private static Type? GetEventLogType()
    {
        return Type.GetType("System.Diagnostics.EventLog, System.Diagnostics.EventLog", false);
    }

    private static Type? GetEventSourceCreationDataType()
    {
        return Type.GetType("System.Diagnostics.EventSourceCreationData, System.Diagnostics.EventLog", false);
    }

    private static Type? GetEventLogEntryTypeType()
    {
        return Type.GetType("System.Diagnostics.EventLogEntryType, System.Diagnostics.EventLog", false);
    }

    /// <summary>
    /// The name is matched case-sensitively. If parsing fails, null makes the caller skip the
    /// write.
    /// </summary>
    private static object? CreateEntryTypeValue(Type eventLogEntryTypeType, DiagnosticLogLevel level)
    {
        try
        {
            return Enum.Parse(eventLogEntryTypeType, MapEntryTypeName(level), false);
        }
        catch
        {
            return null;
        }
    }
}
