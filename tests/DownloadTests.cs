/*
 * Runs the built downloader end to end against a Python server script that serves a package tree
 * laid out in a temporary directory. The program runs inside a detached tmux session, and the test
 * polls the captured pane until the program prints an exit marker. It then checks the saved bytes,
 * the result line for each file, and that the package it did not ask for was skipped, before
 * tearing everything down.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace VS2022NET45Installer.Tests;

public class DownloadTests
{
    /// <summary>
    /// Runs the built program in a tmux terminal against the stand-in server and checks what it saved
    /// and what its progress display shows.
    /// </summary>
    [Fact]
    public async Task DownloadsTheTargetingPackAndShowsEachFilesResult()
    {
        var root = Directory.CreateTempSubdirectory().FullName;
        var packages = Path.Combine(root, "packages");
        var wanted = Directory.CreateDirectory(Path.Combine(packages, "Microsoft.Net.4.5.TargetingPack")).FullName;
        var unwanted = Directory.CreateDirectory(Path.Combine(packages, "Microsoft.Net.4.8.TargetingPack")).FullName;
        File.WriteAllText(Path.Combine(unwanted, "other.msi"), "x");
        var payload = new byte[300 * 1024];
        Random.Shared.NextBytes(payload);
        File.WriteAllBytes(Path.Combine(wanted, "netfx.cab"), payload);
        // Listed by the server but not servable, so this one download fails.
        File.CreateSymbolicLink(Path.Combine(wanted, "broken.msi"), Path.Combine(root, "missing"));
        var output = Directory.CreateDirectory(Path.Combine(root, "out")).FullName;

        // Port 0 asks the OS for a free port; the listener is stopped so the server script can
        // bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var stubScript = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../stubs/vs_channel_server.py"));
        using var stub = Process.Start("python3", new[] { stubScript, packages, port.ToString() });
        // The socket name includes the port, so this tmux server is separate from any other.
        var socket = $"vs2022net45-test-{port}";
        try
        {
            var channelUrl = $"http://localhost:{port}/channel";
            using var http = new HttpClient();
            for (var i = 0; ; i++)
            {
                try { await http.GetStringAsync(channelUrl); break; }
                catch (HttpRequestException) when (i < 50) { await Task.Delay(100); }
            }

            var program = typeof(Payload).Assembly.Location;
            Tmux(socket, "new-session", "-d", "-x", "160", "-y", "20", "-c", output,
                $"dotnet '{program}' {channelUrl}; echo PROGRAM-EXITED; sleep 600");
            var screen = "";
            // Gives the program at most 600 polls of 100 ms, about 60 seconds.
            for (var i = 0; i < 600 && !screen.Contains("PROGRAM-EXITED"); i++)
            {
                await Task.Delay(100);
                screen = Tmux(socket, "capture-pane", "-p");
            }

            Assert.Equal(payload, File.ReadAllBytes(Path.Combine(output, "Microsoft.Net.4.5.TargetingPack", "netfx.cab")));
            // The -50 left-aligns the label in a 50-column field; 300 * 1024 bytes shows as 300
            // KB.
            Assert.Contains($"{"Microsoft.Net.4.5.TargetingPack (netfx)",-50} [完成 (300 KB)]", screen);
            Assert.Contains($"{"Microsoft.Net.4.5.TargetingPack (broken)",-50} [下载失败!]", screen);
            Assert.False(Directory.Exists(Path.Combine(output, "Microsoft.Net.4.8.TargetingPack")));
        }
        finally
        {
            Tmux(socket, "kill-server");
            stub.Kill();
            Directory.Delete(root, true);
        }
    }

    private static string Tmux(string socket, params string[] args)
    {
        using var tmux = Process.Start(new ProcessStartInfo("tmux", new[] { "-L", socket }.Concat(args))
        {
            RedirectStandardOutput = true,
        })!;
        // Reading all output before WaitForExit keeps a full pipe from blocking tmux.
        var text = tmux.StandardOutput.ReadToEnd();
        tmux.WaitForExit();
        return text;
    }
}
