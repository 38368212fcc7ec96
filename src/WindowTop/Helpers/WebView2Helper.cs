using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading.Tasks;
using Microsoft.Web.WebView2.Core;
using WindowTop.Helpers;

namespace WindowTop.Helpers; 

/// <summary>
/// Checks for the WebView2 runtime and installs it when missing. The code downloads the
/// bootstrapper into a given folder, runs it, and waits for it to exit. A non-zero exit code, or
/// any download failure, reaches the caller as an exception.
/// </summary>
public static class WebView2Helper
{
    private static readonly AppLogger log = new ();

    public static string? GetRuntimeVersion()
    {
        try
        {
            // The library throws WebView2RuntimeNotFoundException when no runtime is present; that
            // case becomes null, which IsRuntimeInstalled relies on.
            var runtimeVersion = CoreWebView2Environment.GetAvailableBrowserVersionString();
            return runtimeVersion;
        }
        catch (WebView2RuntimeNotFoundException)
        {
            return null;
        }
    }

    public static void InjectDefaultUserCookies()
    {
    }
        
    public static bool IsRuntimeInstalled()
    {
        var runtimeVersion = GetRuntimeVersion();
        return runtimeVersion != null;
    }

    public static async Task InstallRuntimeAsyncExp(string tempFolder)
    {
        if (!Directory.Exists(tempFolder))
            Directory.CreateDirectory(tempFolder);

        // A leftover installer from an earlier attempt is deleted so the download starts from an
        // empty target path.
        var targetFilePath = Path.Combine(tempFolder, $"EvergreenBootstrapperInstaller.exe");
        if (File.Exists(targetFilePath))
            File.Delete(targetFilePath);
            
        using var client = new WebClient();
        await client.DownloadFileTaskAsync(new Uri("https://go.microsoft.com/fwlink/p/?LinkId=2124703"), targetFilePath);

        var installProcess = new Process
        {
            EnableRaisingEvents = true,
            StartInfo = { FileName = targetFilePath }
        };

        var tcs = new TaskCompletionSource<int>();
        installProcess.Exited += (o, eventArgs) =>
        {
            // Completes the awaited task with the exit code, then disposes the process and deletes
            // the downloaded installer, on whatever thread raises Exited.
            tcs.SetResult(installProcess.ExitCode);
            installProcess.Dispose();
            File.Delete(targetFilePath);
        };

        installProcess.Start();

        var exitCode = await tcs.Task;
        if (exitCode != 0)
            throw new Exception($"Failed to install WebView2 runtime. Installer exited with exit code {exitCode}");
    }

    public static async Task InstallWebView2RuntimeIfNeededAsyncExp(string tempFolder)
    {
        if (!IsRuntimeInstalled())
            await InstallRuntimeAsyncExp(tempFolder);
    }
}
