/*
 * The tests drive the program's real window through Launch, one at a time, each with its own
 * temporary LOCALAPPDATA. Jobs covers a normal start: unpacking, the server on port 18765, the
 * page and its links, and closing. Rules covers failures: a taken port, a broken or missing
 * release, a failed extraction, a dying server, foreign origins and closing mid-start.
 * Process-wide settings such as PATH and PYTHONHOME are changed inside try blocks and reset in
 * finally.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Xunit;

public class Jobs
{
    [Fact]
    public void StartLoadsWebView2FromTheExeAndShowsTheApp()
    {
        // Maps the test's base folder onto the program's, so
        // /r/tests/PririTroPortable.Tests/bin/Debug/ becomes /r/src/bin/Debug/.
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "PririTroPortable.Tests"), "src"), "PririTroPortable.exe");
        // No WebView2 assembly sits beside the exe, so a start that reaches the page request
        // cannot have loaded one from that folder.
        Assert.Empty(Directory.GetFiles(Path.GetDirectoryName(exe), "Microsoft.Web.WebView2.*"));
        string log = "";
        // Only the temporary folder is used here; Open is never called, so the window comes from
        // the separate launcher process.
        using (Launch launch = new Launch())
        {
            // In a process group of its own, so that the test ends the launcher and its server together.
            ProcessStartInfo info = new ProcessStartInfo("setsid", "mono \"" + exe + "\"") { UseShellExecute = false, RedirectStandardError = true };
            info.EnvironmentVariables["LOCALAPPDATA"] = launch.Local;
            Process launcher = Process.Start(info);
            try
            {
                launcher.ErrorDataReceived += (sender, args) => log += args.Data + "\n";
                launcher.BeginErrorReadLine();
                Stopwatch timer = Stopwatch.StartNew();
                // The app's server logs the web view's request for its page.
                while (!log.Contains("\"GET / HTTP/1.1\" 200"))
                {
                    // Fails after 60 seconds or as soon as the launcher exits, with the captured
                    // stderr as the message.
                    Assert.True(timer.Elapsed < TimeSpan.FromSeconds(60) && !launcher.HasExited, log);
                    Thread.Sleep(100);
                }
            }
            finally
            {
                // setsid runs mono in place as leader of a new process group whose id is the
                // launcher's pid, so the negative pid sends SIGKILL to the whole group.
                Process.Start("kill", "-KILL -- -" + launcher.Id).WaitForExit();
            }
        }
        // The runtime may ask again for an assembly that is already loaded: it gets that same copy.
        MethodInfo resolve = Type.GetType("PortableLauncher, PririTroPortable", true).GetMethod("ResolveEmbeddedAssembly", BindingFlags.NonPublic | BindingFlags.Static);
        object[] core = { null, new ResolveEventArgs("Microsoft.Web.WebView2.Core") };
        // Two calls with the same arguments must return the very same object, checked by
        // reference.
        Assert.Same(resolve.Invoke(null, core), resolve.Invoke(null, core));
    }

    [Fact]
    public void UnpackTakesPlaceOnceBesideTheWebView2Loader()
    {
        using (Launch launch = new Launch())
        {
            launch.Open().WaitLoaded().Close();
            Assert.True(File.Exists(Path.Combine(launch.Release, "PririTro", "core", "app", "desktop.py")));
            // Ordinal order compares char codes: '-' (0x2D) sorts before 'L' (0x4C), so both
            // WebView2- text files come before WebView2Loader.dll.
            Assert.Equal(new[] { "PririTro", "WebView2-LICENSE.txt", "WebView2-NOTICE.txt", "WebView2Loader.dll" },
                Directory.EnumerateFileSystemEntries(launch.Release).Select(Path.GetFileName).OrderBy(name => name, StringComparer.Ordinal));
            // Payload starts with "d-", so the release matches "*-*"; any other hyphenated folder
            // left under Home would fail this.
            Assert.Equal(new[] { launch.Release }, Directory.GetDirectories(launch.Home, "*-*"));
            string mark = Path.Combine(launch.Release, "mark");
            File.WriteAllText(mark, "");
            // The marker survives the second Open, so the existing release is reused rather than
            // unpacked again.
            launch.Open().WaitLoaded();
            Assert.True(File.Exists(mark));
        }
    }

    [Fact]
    public void ServeStartsTheBundledServerOnTheFixedPortWithItsOwnSettings()
    {
        // A connection that a closed server left in TIME_WAIT holds the fixed port for up to a minute.
        for (Stopwatch timer = Stopwatch.StartNew(); !Free(18765); Thread.Sleep(500))
            Assert.True(timer.Elapsed < TimeSpan.FromSeconds(70));
        // Child processes inherit a PYTHONHOME that points nowhere; the test passes only if the
        // server still starts, and finally clears it again.
        Environment.SetEnvironmentVariable("PYTHONHOME", "/nonexistent");
        try
        {
            using (Launch launch = new Launch())
            {
                launch.Open().WaitLoaded();
                Assert.Equal(18765, launch.Address.Port);
                Assert.Contains("Projects are kept in " + Path.Combine(launch.Home, "data"), launch.Page);
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("PYTHONHOME", null);
        }
    }

    private static bool Free(int port)
    {
        TcpListener probe = new TcpListener(IPAddress.Loopback, port);
        probe.Server.ExclusiveAddressUse = true;
        try
        {
            probe.Start();
            return true;
        }
        catch (SocketException)
        {
            return false;
        }
        finally
        {
            probe.Stop();
        }
    }

    [Fact]
    public void WorkspaceShowsTheAppsPageInsteadOfTheLoadingPanel()
    {
        using (Launch launch = new Launch())
        {
            launch.Open().WaitLoaded();
            Assert.Contains("PririTro workspace", launch.Page);
            // Child index 0 is the front of the window's z-order, so no other direct child of the
            // window covers the view.
            Assert.True(launch.Read(() => launch.View.Visible && launch.Window.Controls.GetChildIndex(launch.View) == 0));
        }
    }

    [Fact]
    public void LinksLeaveTheAppAndNeverOpenAWindowInIt()
    {
        using (Launch launch = new Launch())
        {
            launch.Open().WaitLoaded();
            List<string> cancelled = new List<string>();
            int forms = launch.Read(() =>
            {
                int open = Application.OpenForms.Count;
                // Handlers run in the order they were added, so this one sees any Cancel set by
                // handlers added before it.
                launch.View.CoreWebView2.NavigationStarting += (sender, args) => { if (args.Cancel) cancelled.Add(args.Uri); };
                foreach (LinkLabel link in Launch.All(launch.View).OfType<LinkLabel>().ToList())
                    typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
                return open;
            });
            // The stub raises NavigationStarting before its first await, so the list is complete
            // once Read returns.
            Assert.Equal(new[] { "https://example.org/help" }, cancelled);
            Assert.Equal(forms, launch.Read(() => Application.OpenForms.Count));
            Assert.Contains("PririTro workspace", launch.Page);
        }
    }

    [Fact]
    public void CloseStopsTheServer()
    {
        using (Launch launch = new Launch())
        {
            int port = launch.Open().WaitLoaded().Address.Port;
            launch.Close();
            Thread.Sleep(500);
            Assert.False(Launch.Answers(port));
        }
    }
}

public class Rules
{
    [Fact]
    public void ATakenPortLeavesTheServerAnother()
    {
        // Holds port 18765 on loopback for the whole test, so the server must be given some other
        // port.
        TcpListener taken = new TcpListener(IPAddress.Loopback, 18765);
        taken.Start();
        try
        {
            using (Launch launch = new Launch())
            {
                launch.Open().WaitLoaded();
                Assert.NotEqual(18765, launch.Address.Port);
            }
        }
        finally
        {
            taken.Stop();
        }
    }

    [Fact]
    public void AReleaseWithoutItsServerFailsUntilTryAgainFindsItMended()
    {
        using (Launch launch = new Launch())
        {
            // An empty release folder that is in place but holds no server.
            Directory.CreateDirectory(launch.Release);
            launch.Open().WaitError();
            Assert.Null(launch.View);
            Directory.Delete(launch.Release, true);
            // PerformClick raises Click on the UI thread; the lambda returns 0 only because Read
            // needs a value.
            launch.Read(() => { ((Button)launch.Part("retry")).PerformClick(); return 0; });
            launch.WaitLoaded();
            Assert.Contains("PririTro workspace", launch.Page);
        }
    }

    [Fact]
    public void AFailedExtractionLeavesNoReleaseAndNoStaging()
    {
        string path = Environment.GetEnvironmentVariable("PATH");
        // Without Debian's 7zr on the path, the extractor fails.
        Environment.SetEnvironmentVariable("PATH", "/nonexistent");
        try
        {
            using (Launch launch = new Launch())
            {
                launch.Open().WaitError();
                Assert.Equal("Unable to extract the application data.", launch.Status);
                // No folder at all is left under Home: neither a partial release nor a staging
                // folder.
                Assert.Empty(Directory.GetDirectories(launch.Home));
            }
        }
        finally
        {
            Environment.SetEnvironmentVariable("PATH", path);
        }
    }

    [Fact]
    public void AServerThatExitsFailsAtOnce()
    {
        using (Launch launch = new Launch())
        {
            // The fake python exits with status 1 at once, whatever arguments it gets.
            launch.Server("exit 1");
            launch.Open().WaitError();
            Assert.Equal("Unable to start PririTro. Please try again.", launch.Status);
        }
    }

    [Fact]
    public void APageThatFailsToLoadKeepsTheLoadingPanel()
    {
        using (Launch launch = new Launch())
        {
            // A server that answers its health check once, then exits before the page is asked for.
            launch.Server("mkdir -p _stcore && echo ok > _stcore/health\n"
                + "exec python3 -c \"import http.server as h; h.SimpleHTTPRequestHandler.protocol_version = 'HTTP/1.1'; h.HTTPServer(('127.0.0.1', ${6#*=}), h.SimpleHTTPRequestHandler).handle_request()\"");
            launch.Open().WaitError();
            Assert.Equal("Unable to load the interface. Please try again.", launch.Status);
            Assert.True(launch.Read(() => launch.Part("loading").Visible) && launch.View == null);
        }
    }

    [Fact]
    public void OnlyTheAppsOwnOriginLoads()
    {
        using (Launch launch = new Launch())
        {
            Uri app = launch.Open().WaitLoaded().Address;
            List<string> loaded = new List<string>();
            List<string> cancelled = new List<string>();
            bool shown = false;
            launch.Read(() =>
            {
                CoreWebView2 core = launch.View.CoreWebView2;
                core.NavigationStarting += (sender, args) => (args.Cancel ? cancelled : loaded).Add(args.Uri);
                core.NavigationCompleted += (sender, args) => shown |= args.IsSuccess;
                // Navigate is async void, so these four overlap, yet each raises
                // NavigationStarting before returning; the first three differ from the app by
                // port, by scheme, or by being a file.
                foreach (string uri in new[] { "http://127.0.0.1:" + (app.Port + 1) + "/", "https://127.0.0.1:" + app.Port + "/", "file:///etc/hostname", app.AbsoluteUri })
                    core.Navigate(uri);
                return 0;
            });
            // shown turns true once any navigation completes with IsSuccess set.
            launch.WaitFor(() => shown);
            Assert.Equal(new[] { app.AbsoluteUri }, loaded);
            Assert.Equal(3, cancelled.Count);
        }
    }

    [Fact]
    public void ClosingDuringStartUpLeavesNoServer()
    {
        using (Launch launch = new Launch())
        {
            // Closes while the status still shows the preparing text, before the server is known
            // to be up.
            launch.Open().WaitFor(() => launch.Status == "Preparing the application...");
            launch.Close();
            // The wait gives a server launched just before Close time to bind, so a leftover one
            // would answer the probe.
            Thread.Sleep(3000);
            Assert.False(Launch.Answers(18765));
        }
    }
}
