using System.Net.Http.Json;

namespace VS2022NET45Installer;

/// <summary>
/// 渠道文件中的一项，类型为 "Manifest" 的项指向包清单
/// </summary>
internal record ChannelItem(string Type, List<Payload>? Payloads);

/// <summary>
/// 发布渠道文件
/// </summary>
internal record Channel(List<ChannelItem> ChannelItems);

/// <summary>
/// 包清单中的一个包及其文件
/// </summary>
internal record Package(string Id, List<Payload>? Payloads);

/// <summary>
/// 包清单
/// </summary>
internal record Manifest(List<Package> Packages);

internal static class Program
{
    /// <summary>
    /// 要下载的包
    /// </summary>
    private static readonly string[] PackageIds = { "Microsoft.Net.4.5.TargetingPack" };

    private static readonly HttpClient Http = new();

    public static async Task Main(string[] args)
    {
        // VS 2022's own manifest no longer carries the 4.5 targeting pack, so VS 2019's channel is
        // the default. An argument points the run at another channel, such as the stand-in server.
        var channelUrl = args.Length > 0 ? args[0] : "https://aka.ms/vs/16/release/channel";

        Console.WriteLine($"正在读取发布渠道: {channelUrl}");
        var channel = await Http.GetFromJsonAsync<Channel>(channelUrl);
        var manifestUrl = channel!.ChannelItems.First(i => i.Type == "Manifest").Payloads![0].Url;

        Console.WriteLine($"正在读取包清单: {manifestUrl}");
        var manifest = await Http.GetFromJsonAsync<Manifest>(manifestUrl);

        var outputDir = Directory.GetCurrentDirectory();
        var tasks = manifest!.Packages
            .Where(p => PackageIds.Contains(p.Id) && p.Payloads != null)
            .SelectMany(p => p.Payloads!.Select(f =>
                new DownloadTaskInfo(f.Url, Path.Combine(outputDir, p.Id, f.FileName), p.Id)))
            .ToList();

        Console.WriteLine($"开始下载 {tasks.Count} 个文件:");
        var reporter = new ConsoleProgressReporter(tasks);
        await Task.WhenAll(tasks.Select(t => DownloadAsync(t, reporter)));
        reporter.MarkAsComplete();

        Console.WriteLine($"下载结束，文件保存在: {outputDir}");
    }

    /// <summary>
    /// 下载一个文件，并把进度报告给 progress
    /// </summary>
    private static async Task DownloadAsync(DownloadTaskInfo info, IProgress<DownloadProgressReport> progress)
    {
        long received = 0;
        long total = -1;
        try
        {
            // Reading only the headers first lets the body be copied in chunks as it arrives.
            using var response = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            total = response.Content.Headers.ContentLength ?? -1;

            Directory.CreateDirectory(Path.GetDirectoryName(info.FilePath)!);
            await using var source = await response.Content.ReadAsStreamAsync();
            await using var target = File.Create(info.FilePath);
            var buffer = new byte[81920];
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                received += read;
                progress.Report(new DownloadProgressReport(info.PackageId, info.FileName, received, total, DownloadStatus.InProgress));
            }

            // The completed line shows TotalBytes as the file's size, so it is set to what was received.
            progress.Report(new DownloadProgressReport(info.PackageId, info.FileName, received, received, DownloadStatus.Completed));
        }
        catch (Exception)
        {
            // A failure is shown on this file's line alone; the other downloads go on.
            progress.Report(new DownloadProgressReport(info.PackageId, info.FileName, received, total, DownloadStatus.Failed));
        }
    }
}
