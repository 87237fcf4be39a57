// Stand-in for the WebView2 package's Microsoft.Web.WebView2.WinForms: the Edge WebView2 runtime
// exists only on Windows. Instead of rendering a page, the control shows its text, and its links
// as clickable links.
using System;
using System.Drawing;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private static readonly Regex link = new Regex("<a\\s([^>]*)>(.*?)</a>", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly Regex href = new Regex("href\\s*=\\s*[\"']([^\"']*)", RegexOptions.IgnoreCase);
        private static readonly Regex blank = new Regex("target\\s*=\\s*[\"']?_blank", RegexOptions.IgnoreCase);

        public Color DefaultBackgroundColor
        {
            get { return BackColor; }
            set { BackColor = value; }
        }

        public CoreWebView2 CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
        {
            // Unlike WebView2, which builds the core asynchronously, uses a default environment
            // when none is passed and throws if called again with another one, this sets
            // CoreWebView2 before returning, keeps a null environment and replaces the core on
            // every call.
            CoreWebView2 = new CoreWebView2(environment) { Show = Show };
            return Task.CompletedTask;
        }

        private void Show(Uri page, string html)
        {
            FlowLayoutPanel body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, AutoScroll = true };
            body.Controls.Add(new Label { AutoSize = true, Text = PlainText(html) });
            foreach (Match match in link.Matches(html))
            {
                Uri target = new Uri(page, href.Match(match.Groups[1].Value).Groups[1].Value);
                bool newWindow = blank.IsMatch(match.Groups[1].Value);
                LinkLabel label = new LinkLabel { AutoSize = true, Text = PlainText(match.Groups[2].Value) };
                label.LinkClicked += (sender, args) => Follow(target.AbsoluteUri, newWindow);
                body.Controls.Add(label);
            }
            Controls.Clear();
            Controls.Add(body);
        }

        private static string PlainText(string html)
        {
            return WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, "<[^>]*>", " "), "\\s+", " ").Trim());
        }

        private void Follow(string uri, bool newWindow)
        {
            if (!newWindow)
            {
                CoreWebView2.Navigate(uri);
                return;
            }
            if (CoreWebView2.RequestNewWindow(uri)) return;
            // A request that no handler takes opens in a window of its own, as WebView2 does.
            WebView2 view = new WebView2 { Dock = DockStyle.Fill };
            Form window = new Form { Text = uri };
            window.Controls.Add(view);
            window.Show();
            view.EnsureCoreWebView2Async(CoreWebView2.Environment);
            view.CoreWebView2.Navigate(uri);
        }
    }
}
