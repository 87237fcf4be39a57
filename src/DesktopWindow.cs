/*
 * Hosts a bundled local web application inside a desktop window. When the window is first shown,
 * StartAsync unpacks an embedded archive on a worker thread into a folder under local app data and
 * points the WebView2 loader at that folder. It then launches the bundled Python server on a
 * loopback port and polls it until it answers. Only after the first navigation succeeds does the
 * WebView2 control replace the loading panel. Navigation handlers keep the view on the server's
 * origin and pass other http or https links to the default browser, while the shutdown token and
 * StopServer tie the server's lifetime to the window.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

sealed class DesktopWindow : Form
{
    /// <summary>
    /// Cancelled once, when the form closes. Each wait in the start sequence checks it, so a late
    /// step stops instead of touching a closed window.
    /// </summary>
    private readonly CancellationTokenSource shutdown = new CancellationTokenSource();
    private readonly Panel loading = new Panel();
    private readonly Label status = new Label();
    private readonly ProgressBar progress = new ProgressBar();
    private readonly Button retry = new Button();
    /// <summary>
    /// Created anew on each start attempt and disposed on failure, so a retry begins with a fresh
    /// control.
    /// </summary>
    private WebView2 webView;
    /// <summary>
    /// Null whenever no server is running; StopServer relies on this.
    /// </summary>
    private Process server;
    private Uri address;
    /// <summary>
    /// Keeps retries in this window from setting the loader folder a second time.
    /// </summary>
    private bool loaderConfigured;

    public DesktopWindow()
    {
        Text = "PririTro";
        StartPosition = FormStartPosition.CenterScreen;
        AutoScaleMode = AutoScaleMode.Dpi;
        MinimumSize = new Size(360, 460);
        Rectangle screen = Screen.PrimaryScreen.WorkingArea;
        // Clamps the size to 32 pixels less than the working area. A 1024x700 area gives 992x668,
        // and a 1920x1040 area gives the full 1240x900.
        Size = new Size(Math.Min(1240, screen.Width - 32), Math.Min(900, screen.Height - 32));
        Font = new Font("Segoe UI", 10F);
        BackColor = Color.FromArgb(243, 244, 249);
        Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);

        TableLayoutPanel content = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 7
        };
        content.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
        // Rows 0 and 6 hold no controls. Their equal 50 percent shares split the spare height,
        // which centres the fixed rows 1 to 5 vertically.
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 62F));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 72F));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 18F));
        content.RowStyles.Add(new RowStyle(SizeType.Absolute, 58F));
        content.RowStyles.Add(new RowStyle(SizeType.Percent, 50F));

        Label product = new Label
        {
            Text = "VIDEO STUDIO",
            ForeColor = Color.FromArgb(109, 40, 217),
            Font = new Font(Font, FontStyle.Bold),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter
        };
        Label title = new Label
        {
            Text = "PririTro",
            ForeColor = Color.FromArgb(20, 24, 31),
            Font = new Font("Segoe UI", 29F, FontStyle.Bold),
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleCenter
        };
        status.Dock = DockStyle.Fill;
        status.Padding = new Padding(20, 0, 20, 0);
        status.ForeColor = Color.FromArgb(78, 88, 105);
        status.TextAlign = ContentAlignment.MiddleCenter;
        progress.Anchor = AnchorStyles.None;
        progress.Size = new Size(190, 5);
        progress.Style = ProgressBarStyle.Marquee;
        retry.Anchor = AnchorStyles.None;
        retry.AutoSize = true;
        retry.Text = "Try again";
        retry.Visible = false;
        // Reruns the whole start sequence. A release folder that already exists is reused, so a
        // retry skips extraction.
        retry.Click += async (sender, args) => await StartAsync();
        content.Controls.Add(product, 0, 1);
        content.Controls.Add(title, 0, 2);
        content.Controls.Add(status, 0, 3);
        content.Controls.Add(progress, 0, 4);
        content.Controls.Add(retry, 0, 5);

        loading.Dock = DockStyle.Fill;
        loading.Controls.Add(content);
        Controls.Add(loading);
        // Starts work on Shown so the loading panel is already on screen while it runs.
        Shown += async (sender, args) => await StartAsync();
    }

    private async Task StartAsync()
    {
        retry.Visible = false;
        progress.Visible = true;
        status.Text = "Preparing the application...";
        try
        {
            string local = Environment.GetEnvironmentVariable("LOCALAPPDATA");
            // Falls back to the special folder when the variable is unset or empty.
            if (String.IsNullOrEmpty(local)) local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string home = Path.Combine(local, "PririTroPortable");
            // Runs extraction on the thread pool so the UI stays responsive. The check after the
            // await stops here if the window closed in the meantime.
            string release = await Task.Run(() => PrepareRelease(home, shutdown.Token), shutdown.Token);
            shutdown.Token.ThrowIfCancellationRequested();
            status.Text = "Opening your workspace...";
            if (!loaderConfigured)
            {
                // Points the loader at the WebView2Loader.dll copied into the release folder, and
                // does so before the environment is created below.
                CoreWebView2Environment.SetLoaderDllFolderPath(release);
                loaderConfigured = true;
            }
            address = StartServer(release, home);
            await WaitForServer(shutdown.Token);

            webView = new WebView2();
            webView.Dock = DockStyle.Fill;
            webView.DefaultBackgroundColor = BackColor;
            // Added beneath the loading panel, which is brought to the front so the control stays
            // hidden until the page loads.
            Controls.Add(webView);
            loading.BringToFront();
            // Keeps the browser profile under the same home folder as the extracted data.
            CoreWebView2Environment environment = await CoreWebView2Environment.CreateAsync(null, Path.Combine(home, "webview"));
            await webView.EnsureCoreWebView2Async(environment);
            shutdown.Token.ThrowIfCancellationRequested();

            CoreWebView2 core = webView.CoreWebView2;
            core.Settings.AreDevToolsEnabled = false;
            core.Settings.AreBrowserAcceleratorKeysEnabled = false;
            core.NavigationStarting += OnNavigationStarting;
            core.NewWindowRequested += OnNewWindowRequested;
            // Bridges the NavigationCompleted event to an awaitable task. TrySetResult tolerates a
            // second completion firing before the handler is removed.
            TaskCompletionSource<bool> loaded = new TaskCompletionSource<bool>();
            EventHandler<CoreWebView2NavigationCompletedEventArgs> onLoaded = (sender, args) => loaded.TrySetResult(args.IsSuccess);
            core.NavigationCompleted += onLoaded;
            core.Navigate(address.AbsoluteUri);
            Task timeout = Task.Delay(TimeSpan.FromSeconds(20), shutdown.Token);
            // Fails if 20 seconds pass first or if navigation reports failure. If shutdown cancels
            // the delay, WhenAny returns the timeout task, so this throws, and the catch returns
            // quietly.
            if (await Task.WhenAny(loaded.Task, timeout) != loaded.Task || !await loaded.Task)
            {
                throw new InvalidOperationException("Unable to load the interface. Please try again.");
            }

            core.NavigationCompleted -= onLoaded;
            loading.Visible = false;
            webView.BringToFront();
        }
        catch (Exception error)
        {
            // After closing there is nothing to report, and OnFormClosed already stopped the
            // server.
            if (shutdown.IsCancellationRequested) return;
            if (webView != null)
            {
                webView.Dispose();
                webView = null;
            }
            // Kills the server so a retry picks a port and launches it again.
            StopServer();
            progress.Visible = false;
            status.Text = error is WebView2RuntimeNotFoundException
                ? "Microsoft Edge WebView2 Runtime is required to open the interface."
                : error.Message;
            retry.Visible = true;
        }
    }

    /// <summary>
    /// Returns a folder named after the single resource starting with "d-", extracting it only when
    /// that folder is missing; Single throws if there are zero or several such resources. A
    /// session-local named mutex keyed by that name serialises extraction across instances. Work
    /// happens in a staging folder that is renamed into place, so the release folder only ever
    /// appears complete.
    /// </summary>
    private static string PrepareRelease(string home, CancellationToken token)
    {
        Assembly assembly = Assembly.GetExecutingAssembly();
        string payload = assembly.GetManifestResourceNames().Single(name => name.StartsWith("d-", StringComparison.Ordinal));
        string release = Path.Combine(home, payload);
        Directory.CreateDirectory(home);
        using (Mutex setup = new Mutex(false, @"Local\PririTro-" + payload))
        {
            try
            {
                // Index 1 means the cancellation handle fired before the mutex was acquired. In
                // that case this throws before entering the try whose finally releases the mutex.
                if (WaitHandle.WaitAny(new WaitHandle[] { setup, token.WaitHandle }) == 1) token.ThrowIfCancellationRequested();
            }
            catch (AbandonedMutexException) { }

            try
            {
                token.ThrowIfCancellationRequested();
                // Another instance may have finished extracting while this one waited.
                if (Directory.Exists(release)) return release;
                string staging = Path.Combine(home, "tmp-" + Guid.NewGuid().ToString("N").Substring(0, 12));
                Directory.CreateDirectory(staging);
                try
                {
                    ExtractPayload(assembly, payload, staging, token);
                    // Copies the loader DLL that StartAsync later points at, along with its
                    // accompanying text files.
                    foreach (string runtime in new[] { "WebView2Loader.dll", "WebView2-LICENSE.txt", "WebView2-NOTICE.txt" })
                    {
                        using (Stream input = assembly.GetManifestResourceStream(runtime))
                        using (FileStream output = File.Create(Path.Combine(staging, runtime)))
                        {
                            input.CopyTo(output);
                        }
                    }
                    // After the move, the staging path no longer exists, so the finally below
                    // skips it. On any exception the half-built folder is deleted.
                    Directory.Move(staging, release);
                    return release;
                }
                finally
                {
                    if (Directory.Exists(staging)) Directory.Delete(staging, true);
                }
            }
            finally
            {
                setup.ReleaseMutex();
            }
        }
    }

    /// <summary>
    /// Writes the archive and the 7zr.exe extractor into staging and runs the extractor there. The
    /// relative payload.7z argument works only because WorkingDirectory is staging, and the
    /// switches suppress prompts and console output.
    /// </summary>
    private static void ExtractPayload(Assembly assembly, string payload, string staging, CancellationToken token)
    {
        string archive = Path.Combine(staging, "payload.7z");
        string extractor = Path.Combine(staging, "7zr.exe");
        using (Stream input = assembly.GetManifestResourceStream(payload))
        using (FileStream output = File.Create(archive)) input.CopyTo(output);
        using (Stream input = assembly.GetManifestResourceStream("7zr.exe"))
        using (FileStream output = File.Create(extractor)) input.CopyTo(output);

        token.ThrowIfCancellationRequested();
        ProcessStartInfo info = new ProcessStartInfo
        {
            FileName = extractor,
            Arguments = "x payload.7z -y -bd -bso0 -bsp0",
            WorkingDirectory = staging,
            CreateNoWindow = true,
            UseShellExecute = false
        };
        using (Process process = Process.Start(info))
        {
            // Polls every 250 ms, so cancellation kills the extractor within about a quarter
            // second. It waits for the process to exit before throwing, so the caller can delete
            // staging.
            while (!process.WaitForExit(250))
            {
                if (token.IsCancellationRequested)
                {
                    process.Kill();
                    process.WaitForExit();
                    token.ThrowIfCancellationRequested();
                }
            }
            if (process.ExitCode != 0) throw new InvalidDataException("Unable to extract the application data.");
        }
        // Removes the archive and extractor so only extracted content moves into the release
        // folder.
        File.Delete(archive);
        File.Delete(extractor);
    }

    /// <summary>
    /// Tries fixed port 18765 with exclusive use. If it is busy, the SocketException falls back to
    /// port 0, letting the system pick a free one. The listener is stopped before launch so the
    /// server can bind that port.
    /// </summary>
    private Uri StartServer(string release, string home)
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, 18765);
        probe.Server.ExclusiveAddressUse = true;
        try
        {
            probe.Start();
        }
        catch (SocketException)
        {
            probe.Stop();
            probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
        }
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        string core = Path.Combine(release, "PririTro", "core");
        string portText = port.ToString(System.Globalization.CultureInfo.InvariantCulture);
        ProcessStartInfo info = new ProcessStartInfo
        {
            FileName = Path.Combine(core, "runtime", "python", "python.exe"),
            Arguments = "-m app.desktop run webui\\Main.py --server.address=127.0.0.1 --server.port=" + portText + " --server.headless=true --browser.gatherUsageStats=false --server.showEmailPrompt=false",
            WorkingDirectory = core,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        // Makes the bundled interpreter ignore outside Python settings and user site packages,
        // skip writing .pyc files into the release folder, and use UTF-8 for its standard streams.
        info.EnvironmentVariables.Remove("PYTHONHOME");
        info.EnvironmentVariables["PYTHONPATH"] = core;
        info.EnvironmentVariables["PYTHONNOUSERSITE"] = "1";
        info.EnvironmentVariables["PYTHONDONTWRITEBYTECODE"] = "1";
        info.EnvironmentVariables["PYTHONIOENCODING"] = "utf-8";
        // Keeps a value the user already set; otherwise data goes under the home folder.
        if (String.IsNullOrWhiteSpace(info.EnvironmentVariables["MPT_HOME"]))
            info.EnvironmentVariables["MPT_HOME"] = Path.Combine(home, "data");
        server = Process.Start(info);
        // Uses the same host text as --server.address, since IsAppAddress compares hosts as
        // strings.
        return new Uri("http://127.0.0.1:" + portText + "/");
    }

    /// <summary>
    /// Polls the health endpoint with a 2 second per-request timeout and 250 ms pauses, for up to
    /// 60 seconds in total. The proxy is disabled so loopback requests go direct.
    /// </summary>
    private async Task WaitForServer(CancellationToken token)
    {
        Stopwatch timer = Stopwatch.StartNew();
        using (HttpClientHandler handler = new HttpClientHandler { UseProxy = false })
        using (HttpClient client = new HttpClient(handler))
        {
            client.Timeout = TimeSpan.FromSeconds(2);
            Uri health = new Uri(address, "_stcore/health");
            while (timer.Elapsed < TimeSpan.FromSeconds(60))
            {
                token.ThrowIfCancellationRequested();
                // Turns an early server crash into an immediate error instead of a full 60 second
                // wait.
                if (server.HasExited) throw new InvalidOperationException("Unable to start PririTro. Please try again.");
                try
                {
                    using (HttpResponseMessage response = await client.GetAsync(health, token))
                    {
                        if (response.IsSuccessStatusCode) return;
                    }
                }
                catch (HttpRequestException) { }
                catch (TaskCanceledException) { token.ThrowIfCancellationRequested(); }
                await Task.Delay(250, token);
            }
        }
        throw new TimeoutException("The application took too long to start. Please try again.");
    }

    private bool IsAppAddress(String url)
    {
        Uri requested;
        return Uri.TryCreate(url, UriKind.Absolute, out requested)
            && requested.Scheme == address.Scheme
            && requested.Host == address.Host
            && requested.Port == address.Port;
    }

    /// <summary>
    /// Hands only http and https links to the shell and drops every other scheme. A Win32Exception,
    /// raised when no handler exists, is ignored.
    /// </summary>
    private static void OpenExternalLink(String url)
    {
        Uri requested;
        if (!Uri.TryCreate(url, UriKind.Absolute, out requested)
            || (requested.Scheme != Uri.UriSchemeHttps
                && requested.Scheme != Uri.UriSchemeHttp))
            return;
        try { Process.Start(new ProcessStartInfo(requested.AbsoluteUri) { UseShellExecute = true }); }
        catch (Win32Exception) { }
    }

    private void OnNavigationStarting(object sender, CoreWebView2NavigationStartingEventArgs args)
    {
        // Lets in-app navigation proceed. Anything else is cancelled and opened in the default
        // browser.
        if (IsAppAddress(args.Uri)) return;
        args.Cancel = true;
        OpenExternalLink(args.Uri);
    }

    private void OnNewWindowRequested(object sender, CoreWebView2NewWindowRequestedEventArgs args)
    {
        // Marks the request handled without supplying a window, so no popup opens. In-app targets
        // are dropped, and external ones go to the browser.
        args.Handled = true;
        if (!IsAppAddress(args.Uri)) OpenExternalLink(args.Uri);
    }

    protected override void OnFormClosed(FormClosedEventArgs args)
    {
        // Cancels first so pending start steps stop, then kills the server.
        shutdown.Cancel();
        StopServer();
        base.OnFormClosed(args);
    }

    private void StopServer()
    {
        // Returns early when no server is running, and clearing the field below keeps repeated
        // calls harmless.
        if (server == null) return;
        try
        {
            if (!server.HasExited) server.Kill();
        }
        catch (InvalidOperationException) { }
        finally
        {
            server.Dispose();
            server = null;
        }
    }
}
