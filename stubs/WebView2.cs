// Stand-in for Microsoft.Web.WebView2 (WinForms control and Core), which needs the Edge browser
// runtime and does not run under Mono. It is no browser: the control shows the address or page it
// was given. A click posts the message the map picker's page would post, for the centre that page
// (or a script run on it) last set with setView([lat, lng], zoom).
using System.Globalization;
using System.Text.RegularExpressions;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception
    {
    }

    public class CoreWebView2Settings
    {
        public string UserAgent { get; set; } = string.Empty;
        public bool IsStatusBarEnabled { get; set; } = true;
        public bool AreDefaultContextMenusEnabled { get; set; } = true;
        public bool IsZoomControlEnabled { get; set; } = true;
    }

    public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
    {
        private readonly string _message;

        public CoreWebView2WebMessageReceivedEventArgs(string message) => _message = message;

        public string TryGetWebMessageAsString() => _message;
    }

    public class CoreWebView2
    {
        private readonly Microsoft.Web.WebView2.WinForms.WebView2 _owner;

        internal CoreWebView2(Microsoft.Web.WebView2.WinForms.WebView2 owner) => _owner = owner;

        public CoreWebView2Settings Settings { get; } = new();

        public event EventHandler<CoreWebView2WebMessageReceivedEventArgs>? WebMessageReceived;

        public void Navigate(string uri) => _owner.Show(uri);

        public Task<string> ExecuteScriptAsync(string javaScript)
        {
            _owner.ReadView(javaScript);
            return Task.FromResult("null");
        }

        internal void PostWebMessage(string message) =>
            WebMessageReceived?.Invoke(this, new CoreWebView2WebMessageReceivedEventArgs(message));
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        private static readonly Regex SetView = new(
            @"setView\(\[\s*(-?[\d.]+)\s*,\s*(-?[\d.]+)\s*\]\s*,\s*(\d+)\s*\)", RegexOptions.Compiled);

        private readonly Label _label = new() { Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleCenter };
        private string _shown = string.Empty;
        private double? _lat;
        private double? _lng;

        public WebView2()
        {
            Controls.Add(_label);
            _label.Click += (_, _) => PostCentre();
        }

        public CoreWebView2? CoreWebView2 { get; private set; }

        public Task EnsureCoreWebView2Async(object? environment = null)
        {
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        public void NavigateToString(string htmlContent)
        {
            ReadView(htmlContent);
            Show($"(page of {htmlContent.Length} characters)");
        }

        internal void Show(string address)
        {
            _shown = address;
            _label.Text = _lat.HasValue
                ? $"{_shown}\n\nCentre {_lat.Value.ToString(CultureInfo.InvariantCulture)}, {_lng!.Value.ToString(CultureInfo.InvariantCulture)}: click to pick it"
                : _shown;
        }

        internal void ReadView(string script)
        {
            var match = SetView.Match(script);
            if (!match.Success)
                return;
            _lat = double.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            _lng = double.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
            Show(_shown);
        }

        private void PostCentre()
        {
            if (CoreWebView2 == null || !_lat.HasValue)
                return;
            CoreWebView2.PostWebMessage(string.Format(CultureInfo.InvariantCulture,
                "{{\"lat\":{0},\"lng\":{1},\"address\":\"\"}}", _lat.Value, _lng!.Value));
        }
    }
}
