/*
 * Tracks several file downloads and shows their progress in the console. The constructor prints
 * one placeholder line per file and starts a 200 ms timer. Each tick redraws the whole block in
 * place from the latest report stored for each file name. Report may be called from any thread and
 * only replaces the stored snapshot. MarkAsComplete should be called once at the end: it stops the
 * timer, draws a last time and leaves the cursor just below the block.
 */
using System.Net.Http.Json;
using System.Collections.Concurrent;
using System.Text.Json;

namespace VS2022NET45Installer;

public record Payload(string FileName, string Url);

/// <summary>
/// 直接下载任务信息
/// </summary>
internal record DownloadTaskInfo(string Url, string FilePath, string PackageId)
{
    public string FileName => Path.GetFileName(FilePath);
}

internal enum DownloadStatus { InProgress, Completed, Failed }

/// <summary>
/// 报告下载进度的快照
/// </summary>
internal record DownloadProgressReport(
    string PackageId,
    string FileName,
    long BytesReceived,
    long TotalBytes,
    DownloadStatus Status
);

/// <summary>
/// 在控制台中显示下载进度的报告器
/// </summary>
internal class ConsoleProgressReporter : IProgress<DownloadProgressReport>
{
    /// <summary>
    /// Latest snapshot per file name. Report writes it from any thread and the timer reads it;
    /// files with the same name share one entry.
    /// </summary>
    private readonly ConcurrentDictionary<string, DownloadProgressReport> _reports = new();
    private readonly List<string> _orderedKeys;
    private readonly object _consoleLock = new object();
    private readonly int _startLine;
    private readonly Timer _timer;
    private volatile bool _isComplete = false;

    public ConsoleProgressReporter(IEnumerable<DownloadTaskInfo> infos)
    {
        // Fixes the display order: line i of the block always shows the i-th file.
        _orderedKeys = infos.Select(i => i.FileName).ToList();

        foreach (var key in _orderedKeys)
        {
            // Takes the first task with this file name to label the line.
            var info = infos.First(i => i.FileName == key);
            // A TotalBytes of -1 means the size is not known yet, so the line renders as
            // connecting.
            _reports[key] = new DownloadProgressReport(info.PackageId, key, 0, -1, DownloadStatus.InProgress);
            Console.WriteLine($"  - {GetDisplayName(info)} [等待中...]");
        }

        // The cursor now sits just below the printed lines, so stepping back by the count gives
        // the row of the first one.
        _startLine = Console.CursorTop - _orderedKeys.Count;
        _timer = new Timer(_ => { DrawProgress(); }, null, 200, 200);
    }

    public void Report(DownloadProgressReport value)
    {
        _reports[value.FileName] = value;
    }

    public void MarkAsComplete()
    {
        _timer.Dispose();
        // A timer callback may still be queued or running, so the final draw and the flag are set
        // under the console lock; a later callback sees the flag and draws nothing.
        lock (_consoleLock)
        {
            DrawProgress();
            Console.SetCursorPosition(0, _startLine + _orderedKeys.Count);
            _isComplete = true;
        }
    }

    private void DrawProgress()
    {
        lock (_consoleLock)
        {
            if (_isComplete) return;

            int originalTop = Console.CursorTop;
            int originalLeft = Console.CursorLeft;
            Console.CursorVisible = false;

            for (int i = 0; i < _orderedKeys.Count; i++)
            {
                Console.SetCursorPosition(0, _startLine + i);
                var report = _reports[_orderedKeys[i]];

                var (isSuccess, lineText) = RenderLine(report);

                if (isSuccess == null)
                {
                    // Padding to one less than the window width clears any leftover text from a
                    // longer earlier line without wrapping onto the next row.
                    Console.Write(lineText.PadRight(Console.WindowWidth - 1));
                }
                else if (isSuccess == true)
                {
                    Console.ForegroundColor = ConsoleColor.Green;
                    Console.Write(lineText.PadRight(Console.WindowWidth - 1));
                    Console.ResetColor();
                }
                else if (isSuccess == false)
                {
                    Console.ForegroundColor = ConsoleColor.Red;
                    Console.Write(lineText.PadRight(Console.WindowWidth - 1));
                    Console.ResetColor();
                }
            }
            // Restores the cursor so other console output is not moved by the redraw.
            Console.SetCursorPosition(originalLeft, originalTop);
            Console.CursorVisible = true;
        }
    }
    private (bool? isSuccess, string text) RenderLine(DownloadProgressReport report)
    {
        // A temporary task with an empty Url is built only so the same label format is reused.
        var name = GetDisplayName(new DownloadTaskInfo("", report.FileName, report.PackageId));

        switch (report.Status)
        {
            case DownloadStatus.Completed:
                return (true, $"  - {name} [完成 ({FormatBytes(report.TotalBytes)})]");

            case DownloadStatus.Failed:
                return (false, $"  - {name} [下载失败!]");

            case DownloadStatus.InProgress:
            default:
                // Zero or negative means the server has not reported a size, so no percentage can
                // be computed.
                if (report.TotalBytes <= 0)
                {
                    return (null, $"  - {name} [正在连接...]");
                }

                // Example: 512 of 2048 bytes gives 0.25, a bar with 5 of 20 filled and about 25
                // percent.
                var percentage = (double)report.BytesReceived / report.TotalBytes;
                var progressBar = GetProgressBar(percentage, 20);

                var text = $"  - {name} {progressBar} {percentage:P1} ({FormatBytes(report.BytesReceived)} / {FormatBytes(report.TotalBytes)})";
                return (null, text);
        }
    }

    private static string GetDisplayName(DownloadTaskInfo info)
    {
        var textToShow = $"{info.PackageId} ({Path.GetFileNameWithoutExtension(info.FileName)})";
        // Labels are cut to 47 characters plus "..." or padded, so every label is exactly 50 wide
        // and the bars line up.
        return textToShow.Length > 50 ? textToShow.Substring(0, 47) + "..." : textToShow.PadRight(50);
    }

    private static string GetProgressBar(double percentage, int length)
    {
        int progressChars = (int)(percentage * length);
        return "[" + new string('=', progressChars) + new string(' ', length - progressChars) + "]";
    }

    private static string FormatBytes(long bytes)
    {
        if (bytes < 0) return "N/A";

        string[] suffix = { "B", "KB", "MB", "GB" };
        // 1024 cubed, 1073741824 bytes; anything larger prints as "> 1 GB".
        long max = (long)(Math.Pow(1024, suffix.Length - 1));
        if (bytes > max) return $"> {max / Math.Pow(1024, suffix.Length - 1):0} {suffix.Last()}";

        long i = 0;
        double size = bytes;
        // Divides until under 1024 or at GB, e.g. 1536 becomes 1.5 KB.
        while (size >= 1024 && i < suffix.Length - 1)
        {
            size /= 1024;
            i++;
        }
        return $"{size:0.##} {suffix[i]}";
    }
}
