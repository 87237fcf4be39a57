/*
 * Each Launch owns a temporary folder from which Home and Release are derived. Open builds the
 * window by reflection, and every later look at it, through Field, Part, View, Page or Status,
 * goes through Read, so Open must come first. WaitFor polls such reads until a condition holds.
 * Close records in the static loaderLoaded whether an earlier window reached the loader, which
 * Open then hands to each new window. Server writes a fake release whose Python is a shell script.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The program's DesktopWindow, opened on a UI thread that all tests share, with LOCALAPPDATA
/// pointed at a fresh temporary folder; it reads the window's controls as a user sees them.
/// </summary>
sealed class Launch : IDisposable
{
    private static readonly Type window = Type.GetType("DesktopWindow, PririTroPortable", true);
    /// <summary>
    /// Single throws unless exactly one embedded resource name starts with "d-"; that name is also
    /// the folder name of Release.
    /// </summary>
    public static readonly string Payload = window.Assembly.GetManifestResourceNames().Single(name => name.StartsWith("d-"));
    /// <summary>
    /// Created during type initialization, before any Launch exists; its handle belongs to the UI
    /// thread, so Read can invoke through it.
    /// </summary>
    private static readonly Control ui = StartUiThread();
    // WebView2 loads its loader once per process, so a window opened after that must not set the
    // loader folder again, as on a Try again.
    private static bool loaderLoaded;

    public readonly string Local = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "PririTroTests-" + Guid.NewGuid().ToString("N"))).FullName;
    public Form Window;

    public string Home => Path.Combine(Local, "PririTroPortable");
    public string Release => Path.Combine(Home, Payload);
    public Uri Address => (Uri)Field("address");
    public string Status => Read(() => Part("status").Text);
    public WebView2 View => (WebView2)Field("webView");
    public string Page => Read(() => String.Join("\n", All(View).Select(control => control.Text)));

    public Launch Open()
    {
        Environment.SetEnvironmentVariable("LOCALAPPDATA", Local);
        Window = Read(() =>
        {
            Form opened = (Form)Activator.CreateInstance(window);
            if (loaderLoaded) window.GetField("loaderConfigured", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(opened, true);
            opened.Show();
            return opened;
        });
        return this;
    }

    /// <summary>
    /// Reads a private instance field of the current Window; it needs Open first, since a null
    /// Window makes GetValue throw.
    /// </summary>
    public object Field(string name) => Read(() => window.GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Window));

    public Control Part(string name) => (Control)Field(name);

    /// <summary>
    /// Control.Invoke runs the delegate on the UI thread and waits for it, returning its result as
    /// object, hence the cast.
    /// </summary>
    public T Read<T>(Func<T> read) => (T)ui.Invoke(read);

    public void WaitFor(Func<bool> done)
    {
        Stopwatch timer = Stopwatch.StartNew();
        while (!Read(done))
        {
            // Checked on every poll, 50 ms apart: after 30 seconds the test fails with the
            // window's status text in the message.
            Assert.True(timer.Elapsed < TimeSpan.FromSeconds(30), "Still waiting; the window says: " + Status);
            Thread.Sleep(50);
        }
    }

    public Launch WaitLoaded()
    {
        WaitFor(() => !Part("loading").Visible);
        return this;
    }

    public void WaitError() => WaitFor(() => Part("retry").Visible);

    public void Close()
    {
        Read(() =>
        {
            // The web view's data folder appears once the loader is loaded.
            loaderLoaded |= Directory.Exists(Path.Combine(Home, "webview"));
            Window.Close();
            // Read needs a value, so the lambda returns the cleared Window; clearing it keeps
            // Dispose from closing the window twice.
            return Window = null;
        });
    }

    public void Dispose()
    {
        if (Window != null) Close();
        Directory.Delete(Local, true);
    }

    public static IEnumerable<Control> All(Control parent) => parent.Controls.Cast<Control>().SelectMany(child => All(child).Prepend(child));

    public static bool Answers(int port)
    {
        try
        {
            using (new TcpClient("127.0.0.1", port)) return true;
        }
        catch (SocketException)
        {
            return false;
        }
    }

    /// <summary>Puts a release in place whose server is the given shell script.</summary>
    public void Server(string script)
    {
        string python = Path.Combine(Release, "PririTro", "core", "runtime", "python", "python.exe");
        Directory.CreateDirectory(Path.GetDirectoryName(python));
        // An empty file passes the existence check in CoreWebView2Environment.CreateAsync.
        File.WriteAllText(Path.Combine(Release, "WebView2Loader.dll"), "");
        File.WriteAllText(python, "#!/bin/sh\n" + script + "\n");
        Process.Start("chmod", "+x \"" + python + "\"").WaitForExit();
    }

    private static Control StartUiThread()
    {
        Control marshal = null;
        using (ManualResetEventSlim ready = new ManualResetEventSlim())
        {
            Thread thread = new Thread(() =>
            {
                marshal = new Control();
                marshal.CreateControl();
                // Reading Handle makes sure the handle exists on this thread before ready is set,
                // so an Invoke from the test thread finds it in place.
                IntPtr handle = marshal.Handle;
                ready.Set();
                // A message loop with no form keeps the thread pumping Invoke calls; IsBackground
                // lets the process end while it runs.
                Application.Run();
            }) { IsBackground = true };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            ready.Wait();
        }
        return marshal;
    }
}
