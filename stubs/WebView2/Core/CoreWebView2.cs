// Stand-in for the WebView2 package's Microsoft.Web.WebView2.Core: the Edge WebView2 runtime exists
// only on Windows. It has just the members that PririTroPortable calls; instead of rendering, a
// navigation fetches the page over HTTP and hands its HTML to the WinForms control.
using System;
using System.IO;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;

[assembly: InternalsVisibleTo("Microsoft.Web.WebView2.WinForms")]

namespace Microsoft.Web.WebView2.Core
{
    public class CoreWebView2Environment
    {
        private static string loaderFolder;
        // The loader is loaded once per process, as a native DLL is.
        private static bool loaderLoaded;

        public static void SetLoaderDllFolderPath(string folderPath)
        {
            if (loaderLoaded) throw new InvalidOperationException("WebView2Loader.dll has already been loaded.");
            loaderFolder = folderPath;
        }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null)
        {
            if (!loaderLoaded && !File.Exists(Path.Combine(loaderFolder ?? AppDomain.CurrentDomain.BaseDirectory, "WebView2Loader.dll")))
                throw new DllNotFoundException("Unable to load DLL 'WebView2Loader.dll'.");
            loaderLoaded = true;
            // WebView2 falls back to a default user data folder when userDataFolder is null; here
            // null goes to Directory.CreateDirectory, which throws ArgumentNullException.
            Directory.CreateDirectory(userDataFolder);
            // This never throws WebView2RuntimeNotFoundException, which WebView2 raises when no
            // runtime is installed.
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2
    {
        internal readonly CoreWebView2Environment Environment;
        internal Action<Uri, string> Show;

        internal CoreWebView2(CoreWebView2Environment environment)
        {
            Environment = environment;
        }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();

        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs> NavigationCompleted;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

        public async void Navigate(string uri)
        {
            CoreWebView2NavigationStartingEventArgs starting = new CoreWebView2NavigationStartingEventArgs(uri);
            NavigationStarting?.Invoke(this, starting);
            bool success = false;
            if (!starting.Cancel)
            {
                try
                {
                    using (HttpClient client = new HttpClient(new HttpClientHandler { UseProxy = false }))
                    using (HttpResponseMessage response = await client.GetAsync(uri))
                    {
                        success = response.IsSuccessStatusCode;
                        Show(response.RequestMessage.RequestUri, await response.Content.ReadAsStringAsync());
                    }
                }
                catch (HttpRequestException) { }
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(success));
        }

        /// <summary>Raises NewWindowRequested and tells whether a handler took the request.</summary>
        internal bool RequestNewWindow(string uri)
        {
            CoreWebView2NewWindowRequestedEventArgs args = new CoreWebView2NewWindowRequestedEventArgs(uri);
            NewWindowRequested?.Invoke(this, args);
            return args.Handled;
        }
    }

    public class CoreWebView2Settings
    {
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool AreBrowserAcceleratorKeysEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        internal CoreWebView2NavigationStartingEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess)
        {
            IsSuccess = isSuccess;
        }

        public bool IsSuccess { get; }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri)
        {
            Uri = uri;
        }

        public string Uri { get; }
        public bool Handled { get; set; }
    }

    public class WebView2RuntimeNotFoundException : Exception
    {
    }
}
