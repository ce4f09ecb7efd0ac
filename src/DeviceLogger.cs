using System;
using System.IO;
using System.Text;
using UnityEngine;

/// <summary>
/// Пишет лог на устройство в persistentDataPath/game_log.txt.
/// Файл лежит в реальных Android Files и доступен через /sdcard/Android/data/.../files/.
/// Ротация при 4 МБ: старый лог → game_log_old.txt, потом пишем в свежий.
/// </summary>
public static class DeviceLogger
{
    private static readonly string FileName = "game_log.txt";
    private static readonly string FileNameOld = "game_log_old.txt";
    /// <summary>
    /// 4 × 1024 × 1024 bytes. The current file can pass this by at most one line before the next
    /// write rotates it.
    /// </summary>
    private static readonly long MaxSizeBytes = 4_194_304; // 4 МБ

    private static string _filePath;
    private static bool _initialized;
    private static bool _interceptUnityLogs;

    /// <summary>Вызвать один раз при старте. Если interceptUnityLogs=true — все Unity логи пишутся в файл тоже.</summary>
    public static void Init(bool interceptUnityLogs = true)
    {
        // The flag is set before any work, so a second call is always a no-op even if the first
        // one threw partway.
        if (_initialized) return;
        _initialized = true;

        _filePath = Path.Combine(Application.persistentDataPath, FileName);
        // Rotating before the header makes a large leftover file move aside, so this session
        // starts in a fresh file.
        RotateIfNeeded();

        WriteRaw("\n========================================");
        WriteRaw($"[{Timestamp()}] === GAME STARTED ===");
        WriteRaw($"App version   : {Application.version}");
        WriteRaw($"Unity version : {Application.unityVersion}");
        WriteRaw($"Device model  : {SystemInfo.deviceModel}");
        WriteRaw($"OS            : {SystemInfo.operatingSystem}");
        WriteRaw($"Log file      : {_filePath}");
        WriteRaw("========================================\n");

        if (interceptUnityLogs)
        {
            _interceptUnityLogs = true;
            // The threaded event alone carries every message, from the main thread and from
            // others, so each one is written once.
            Application.logMessageReceivedThreaded += OnUnityLog;
        }

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) LogException(ex);
            else LogError($"Unhandled: {e.ExceptionObject}");
        };
    }

    /// <summary>Прямая запись ошибки в файл (минуя Debug.Log, например для фатальных catch).</summary>
    public static void LogError(string message)
    {
        WriteRaw($"[{Timestamp()}] [ERROR] {message}");
    }

    /// <summary>Прямая запись исключения в файл с полной цепочкой.</summary>
    public static void LogException(Exception ex)
    {
        if (ex == null) return;
        var sb = new StringBuilder();
        sb.AppendLine($"[{Timestamp()}] [EXCEPTION] {ex.GetType().Name}: {ex.Message}");
        if (ex.StackTrace != null) sb.AppendLine(ex.StackTrace);
        if (ex.InnerException != null)
            sb.AppendLine($"  Inner: {ex.InnerException.GetType().Name}: {ex.InnerException.Message}");
        WriteRaw(sb.ToString());
    }

    private static void OnUnityLog(string logString, string stackTrace, LogType type)
    {
        // Не дублируем собственные DeviceLogger-сообщения (на случай если где-то префикс вручную)
        if (logString != null && logString.StartsWith("[DeviceLogger]", StringComparison.Ordinal)) return;

        // Debug-логи убираем только в релизной сборке — в dev-режиме Debug.Log пишется в файл как [LOG].
        if (type == LogType.Log && !Debug.isDebugBuild) return;

        // Игровой шум в файл не пишем.
        if (logString != null && IsNoisyGameplayLog(logString)) return;

        string prefix = type switch
        {
            LogType.Error or LogType.Assert or LogType.Exception => "[ERROR]",
            LogType.Warning => "[WARN] ",
            _ => "[LOG]  ",
        };

        var sb = new StringBuilder();
        sb.Append($"[{Timestamp()}] {prefix} {logString}");

        // Прикрепляем stack только к ошибкам, чтобы не раздувать лог
        if ((type == LogType.Error || type == LogType.Exception || type == LogType.Assert) && !string.IsNullOrEmpty(stackTrace))
        {
            sb.AppendLine();
            sb.Append("  Stack: ");
            string[] lines = stackTrace.Split('\n');
            // At most the first three stack lines are kept, and blank ones among them are dropped.
            // A five-line trace can end up as one to three parts joined by " | ".
            for (int i = 0; i < Mathf.Min(lines.Length, 3); i++)
            {
                if (!string.IsNullOrWhiteSpace(lines[i]))
                    sb.Append(lines[i].Trim()).Append(" | ");
            }
        }
        WriteRaw(sb.ToString());
    }

    /// <summary>Игровые per-frame логи, которые не пишутся в файл.</summary>
    private static bool IsNoisyGameplayLog(string logString)
    {
        return logString.StartsWith("[ARMOR]", StringComparison.Ordinal)
            || logString.StartsWith("[DEATH]", StringComparison.Ordinal)
            || logString.StartsWith("[STATS]", StringComparison.Ordinal)
            || logString.StartsWith("[HitMarker]", StringComparison.Ordinal)
            || logString.StartsWith("[TDM]", StringComparison.Ordinal)
            || logString.StartsWith("[PLAYERCARDMINI]", StringComparison.Ordinal)
            || logString.StartsWith("[Corpse]", StringComparison.Ordinal);
    }

    private static void WriteRaw(string line)
    {
        // Before Init the path is null, so lines go to the console. OnUnityLog is not subscribed
        // yet, so they do not loop back here.
        if (_filePath == null)
        {
            // Ещё не инициализированы — просто в консоль
            Debug.Log(line);
            return;
        }
        try
        {
            // The size check runs on every write, so rotation happens at the first line after the
            // limit, not only at startup.
            RotateIfNeeded();
            File.AppendAllText(_filePath, line + "\n", Encoding.UTF8);
        }
        catch
        {
            // Ни при каких условиях не валим игру из-за проблем с логом
        }
    }

    private static void RotateIfNeeded()
    {
        try
        {
            if (!File.Exists(_filePath)) return;
            var info = new FileInfo(_filePath);
            if (info.Length < MaxSizeBytes) return;
            var oldPath = Path.Combine(Application.persistentDataPath, FileNameOld);
            // Only one old file is kept, which caps disk use at about two limits' worth of log.
            if (File.Exists(oldPath)) File.Delete(oldPath);
            File.Move(_filePath, oldPath);
            // The marker is the first line of the new file, showing that earlier entries are in
            // the old file.
            File.AppendAllText(_filePath, $"[{Timestamp()}] [INFO] Лог ротирован (старый: {FileNameOld})\n", Encoding.UTF8);
        }
        catch { }
    }

    /// <summary>
    /// Local time with month, day and milliseconds but no year.
    /// </summary>
    private static string Timestamp() => DateTime.Now.ToString("MM-dd HH:mm:ss.fff");
}
