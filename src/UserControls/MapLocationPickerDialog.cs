/*
 * Shows an OpenStreetMap map through Leaflet inside WebView2, and lets the user pick a point by
 * clicking it. The result comes back through the Selected properties. The constructor only builds
 * the layout; the map page is created when the form loads, after the WebView2 core is ready. A
 * click in the page looks up an address from Nominatim and posts a JSON message to the host, whose
 * handler stores the values and enables Select. Searching queries Nominatim from C# and only moves
 * the map by running script; it never sets a selection.
 */
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using SkywarnIlnLogger.Utilities;
using System.Drawing;
using System.Globalization;
using System.Net.Http;
using System.Text.Json;
using System.Windows.Forms;

namespace SkywarnIlnLogger.UserControls;

/// <summary>
/// Modal dialog for selecting a location by clicking on an interactive OpenStreetMap.
/// Returns the selected latitude and longitude coordinates.
/// </summary>
public sealed class MapLocationPickerDialog : Form
{
    private WebView2 _webView = null!;
    private Button _selectButton = null!;
    private Button _cancelButton = null!;
    private Label _statusLabel = null!;
    private TextBox _searchBox = null!;
    private Button _searchButton = null!;

    /// <summary>
    /// Gets the selected latitude (null if no selection was made)
    /// </summary>
    public double? SelectedLatitude { get; private set; }

    /// <summary>
    /// Gets the selected longitude (null if no selection was made)
    /// </summary>
    public double? SelectedLongitude { get; private set; }

    /// <summary>
    /// Gets the reverse-geocoded address if available
    /// </summary>
    public string SelectedAddress { get; private set; } = string.Empty;

    /// <summary>
    /// Starting view, fixed at construction and read only when GetMapHtml builds the page.
    /// </summary>
    private double _initialLatitude;
    private double _initialLongitude;
    private int _initialZoom;

    /// <summary>
    /// Each argument that is null falls back to the matching map default in the current app
    /// settings, so a caller can override only the zoom, for example.
    /// </summary>
    public MapLocationPickerDialog(double? initialLat = null, double? initialLng = null, int? zoom = null)
    {
        var settings = AppSettingsService.Current;
        _initialLatitude = initialLat ?? settings.DefaultMapLatitude;
        _initialLongitude = initialLng ?? settings.DefaultMapLongitude;
        _initialZoom = zoom ?? settings.DefaultMapZoom;

        FormLayoutHelper.ApplyDpiDefaults(this);

        Text = "Select Location on Map";
        Size = new Size(1000, 700);
        MinimumSize = new Size(840, 560);
        StartPosition = FormStartPosition.CenterParent;
        MinimizeBox = false;
        MaximizeBox = true;
        FormBorderStyle = FormBorderStyle.Sizable;

        BuildLayout();
    }

    private void BuildLayout()
    {
        // The auto-sized rows take what their contents need, and the 100 percent row gives the map
        // all remaining height, so resizing the dialog resizes only the map.
        var root = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            RowCount = 4,
            ColumnCount = 1,
            Padding = new Padding(10)
        };

        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));      // Search bar
        root.RowStyles.Add(new RowStyle(SizeType.Percent, 100));   // Map
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));      // Status
        root.RowStyles.Add(new RowStyle(SizeType.AutoSize));      // Buttons

        // Search panel
        var searchPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.LeftToRight,
            AutoSize = true,
            WrapContents = false,
            Padding = new Padding(0, 0, 0, 8)
        };

        var searchLabel = new Label
        {
            Text = "Search:",
            AutoSize = true,
            Margin = new Padding(0, 6, 8, 0),
            Font = new Font("Segoe UI", 9)
        };

        _searchBox = new TextBox
        {
            Width = 300,
            Font = new Font("Segoe UI", 9),
            PlaceholderText = "Enter city, county, or address..."
        };
        _searchBox.KeyDown += SearchBox_KeyDown;

        _searchButton = FormLayoutHelper.CreateActionButton("Search", 90, DialogResult.None);
        _searchButton.Margin = new Padding(4, 0, 0, 0);
        _searchButton.Click += SearchButton_Click;

        searchPanel.Controls.Add(searchLabel);
        searchPanel.Controls.Add(_searchBox);
        searchPanel.Controls.Add(_searchButton);

        _webView = new WebView2
        {
            Dock = DockStyle.Fill
        };

        _statusLabel = new Label
        {
            Text = "Click on the map to select a location, or search for a city/county above.",
            Dock = DockStyle.Fill,
            AutoSize = true,
            Padding = new Padding(0, 5, 0, 5),
            Font = new Font("Segoe UI", 9, FontStyle.Italic)
        };

        // Right-to-left flow puts the first control added at the right edge, so Cancel sits
        // rightmost with Select Location to its left.
        var buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            AutoSize = true,
            Padding = new Padding(0, 10, 0, 0)
        };

        _cancelButton = FormLayoutHelper.CreateActionButton("Cancel", 80, DialogResult.Cancel);
        _selectButton = FormLayoutHelper.CreateActionButton("Select Location", 120, DialogResult.OK);
        // Stays disabled until the page reports a click, so the button cannot be used before a
        // point is picked.
        _selectButton.Enabled = false;

        buttonPanel.Controls.Add(_cancelButton);
        buttonPanel.Controls.Add(_selectButton);

        root.Controls.Add(searchPanel, 0, 0);
        root.Controls.Add(_webView, 0, 1);
        root.Controls.Add(_statusLabel, 0, 2);
        root.Controls.Add(buttonPanel, 0, 3);

        Controls.Add(root);

        // Map setup runs on Load rather than in the constructor; the async lambda hands control
        // back to the message loop while WebView2 starts.
        Load += async (_, _) => await InitializeMapAsync();
    }

    private void SearchBox_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.KeyCode == Keys.Enter)
        {
            // Marks Enter as handled so the text box does not process it, then runs the same
            // search as the button.
            e.SuppressKeyPress = true;
            SearchButton_Click(sender, e);
        }
    }

    /// <summary>
    /// Async void because it is an event handler. Every failure is caught here, since an exception
    /// escaping an async void method cannot be caught by a caller.
    /// </summary>
    private async void SearchButton_Click(object? sender, EventArgs e)
    {
        var query = _searchBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(query))
        {
            _statusLabel.Text = "Please enter a search term.";
            return;
        }

        try
        {
            // Disabled while the request runs; the finally block re-enables it on every path,
            // including the early return when there are no results.
            _searchButton.Enabled = false;
            _statusLabel.Text = $"Searching for '{query}'...";
            _statusLabel.ForeColor = Color.Blue;

            using var httpClient = HttpClientFactory.Create();
            // Nominatim requires a user agent
            httpClient.DefaultRequestHeaders.Add("User-Agent", "SkywarnIlnLogger/1.0");

            // The query is escaped so spaces and commas travel as URL data, and limit=1 asks for
            // only the best match.
            var url = $"https://nominatim.openstreetmap.org/search?format=json&q={Uri.EscapeDataString(query)}&limit=1";
            var response = await httpClient.GetStringAsync(url);
            
            var results = System.Text.Json.JsonSerializer.Deserialize<List<NominatimResult>>(response);
            
            if (results == null || results.Count == 0)
            {
                _statusLabel.Text = $"No results found for '{query}'. Try being more specific (e.g., 'Clinton County, OH').";
                _statusLabel.ForeColor = Color.Red;
                return;
            }

            var result = results[0];
            // Nominatim sends lat and lon as JSON strings, so they are parsed with the invariant
            // culture. If the view is not ready or either value fails to parse, the map does not
            // move and the status text is left unchanged.
            if (_webView?.CoreWebView2 != null
                && double.TryParse(result.lat, NumberStyles.Float, CultureInfo.InvariantCulture, out var lat)
                && double.TryParse(result.lon, NumberStyles.Float, CultureInfo.InvariantCulture, out var lon))
            {
                // A result of type county gives zoom 10. string.Create with the invariant culture
                // writes decimals with a dot; a comma-decimal culture would turn 39.5 into 39,5
                // and split the JavaScript array into extra elements.
                var zoom = DetermineZoomLevel(result.type);
                
                // Navigate to the location
                await _webView.CoreWebView2.ExecuteScriptAsync(
                    string.Create(CultureInfo.InvariantCulture, $"map.setView([{lat}, {lon}], {zoom});"));
                
                _statusLabel.Text = $"Found: {result.display_name}";
                _statusLabel.ForeColor = Color.Green;
            }
        }
        catch (Exception ex)
        {
            _statusLabel.Text = $"Search error: {ex.Message}";
            _statusLabel.ForeColor = Color.Red;
        }
        finally
        {
            _searchButton.Enabled = true;
        }
    }

    /// <summary>
    /// Matching ignores case. A null type, or any type not listed such as 'house', falls through to
    /// zoom 11.
    /// </summary>
    private static int DetermineZoomLevel(string? resultType)
    {
        return resultType?.ToLowerInvariant() switch
        {
            "country" => 6,
            "state" => 7,
            "county" => 10,
            "city" or "town" or "village" => 12,
            "suburb" or "neighbourhood" => 14,
            "street" or "road" => 16,
            _ => 11 // default
        };
    }

    private async Task InitializeMapAsync()
    {
        try
        {
            if (_webView == null)
                return;
                
            // Must complete before CoreWebView2 is used, because that property is null until the
            // core has been created.
            await _webView.EnsureCoreWebView2Async();

            // Build a User-Agent with NWS calling entity for geocode API requests
            var settings = AppSettingsService.Current;
            // Contact details are added only when both settings are non-empty; if either is
            // missing, the plain product token is used.
            var userAgent = !string.IsNullOrEmpty(settings.NwsCallingEntity) && !string.IsNullOrEmpty(settings.NwsApiCallEmail)
                ? $"SkywarnIlnLogger/1.0 ({settings.NwsCallingEntity}, contact: {settings.NwsApiCallEmail})"
                : "SkywarnIlnLogger/1.0";
            // Set on the core's settings, so it applies to requests the page itself makes,
            // including its reverse-geocoding fetch.
            _webView.CoreWebView2.Settings.UserAgent = userAgent;

            // Subscribed before the page is loaded, so the handler is in place for the first
            // click.
            _webView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;

            // Create HTML page with Leaflet map
            var htmlContent = GetMapHtml();
            _webView.NavigateToString(htmlContent);
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                $"Failed to initialize map:\n\n{ex.Message}\n\nPlease ensure WebView2 Runtime is installed.",
                "Map Error",
                MessageBoxButtons.OK,
                MessageBoxIcon.Error);
            // Any failure here, including a missing runtime, closes the dialog as Cancel with the
            // Selected properties still unset.
            DialogResult = DialogResult.Cancel;
            Close();
        }
    }

    private void CoreWebView2_WebMessageReceived(object? sender, CoreWebView2WebMessageReceivedEventArgs e)
    {
        try
        {
            // The page posts the output of JSON.stringify, so the message is read as a string.
            // Anything that fails to read or parse ends in the catch below, and the earlier
            // selection is kept.
            var message = e.TryGetWebMessageAsString();
            // Property names match the page's keys exactly, which matters because System.Text.Json
            // matches names case-sensitively by default.
            var data = JsonSerializer.Deserialize<MapClickData>(message);
            
            if (data != null)
            {
                SelectedLatitude = data.lat;
                SelectedLongitude = data.lng;
                SelectedAddress = data.address ?? string.Empty;

                // F6 rounds to six decimal places; for example, 39.1234567 shows as 39.123457.
                _statusLabel.Text = $"Selected: {SelectedLatitude:F6}, {SelectedLongitude:F6}";
                _statusLabel.ForeColor = SystemColors.ControlText;
                
                if (!string.IsNullOrWhiteSpace(SelectedAddress))
                {
                    _statusLabel.Text += $" ({SelectedAddress})";
                }

                // Each later click overwrites the previous selection, and the button stays enabled
                // from the first click onward.
                _selectButton.Enabled = true;
            }
        }
        catch (Exception ex)
        {
            _statusLabel.Text = $"Error processing selection: {ex.Message}";
            _statusLabel.ForeColor = Color.Red;
        }
    }

    private string GetMapHtml()
    {
        // In this interpolated verbatim string, doubled braces become literal braces for CSS and
        // JavaScript, and doubled quotes become one quote, so ${{lat}} reaches the page as the
        // JavaScript placeholder ${lat}. Only the three initial-view values come from C#, with the
        // coordinates in the invariant culture. A click moves one reused marker, asks Nominatim
        // for the address, and posts lat, lng and address, using an empty address if the lookup
        // fails.
        return $@"
<!DOCTYPE html>
<html>
<head>
    <meta charset=""utf-8"" />
    <meta name=""viewport"" content=""width=device-width, initial-scale=1.0"">
    <title>Location Picker</title>
    <link rel=""stylesheet"" href=""https://unpkg.com/leaflet@1.9.4/dist/leaflet.css"" />
    <script src=""https://unpkg.com/leaflet@1.9.4/dist/leaflet.js""></script>
    <style>
        body {{
            margin: 0;
            padding: 0;
            font-family: 'Segoe UI', Tahoma, Geneva, Verdana, sans-serif;
        }}
        #map {{
            position: absolute;
            top: 0;
            bottom: 0;
            width: 100%;
        }}
    </style>
</head>
<body>
    <div id=""map""></div>
    <script>
        // Initialize map with provided coordinates
        var map = L.map('map').setView([{_initialLatitude.ToString(CultureInfo.InvariantCulture)}, {_initialLongitude.ToString(CultureInfo.InvariantCulture)}], {_initialZoom});

        // Add OpenStreetMap tile layer
        L.tileLayer('https://{{s}}.tile.openstreetmap.org/{{z}}/{{x}}/{{y}}.png', {{
            maxZoom: 19,
            attribution: '© OpenStreetMap contributors'
        }}).addTo(map);

        // Marker for selected location
        var marker = null;

        // Handle map clicks
        map.on('click', function(e) {{
            var lat = e.latlng.lat;
            var lng = e.latlng.lng;

            // Update or create marker
            if (marker) {{
                marker.setLatLng(e.latlng);
            }} else {{
                marker = L.marker(e.latlng).addTo(map);
            }}

            // Attempt reverse geocoding (optional - requires Nominatim)
            fetch(`https://nominatim.openstreetmap.org/reverse?format=json&lat=${{lat}}&lon=${{lng}}&zoom=18`)
                .then(response => response.json())
                .then(data => {{
                    var address = data.display_name || '';
                    sendToHost(lat, lng, address);
                }})
                .catch(err => {{
                    // If reverse geocoding fails, just send coordinates
                    sendToHost(lat, lng, '');
                }});
        }});

        function sendToHost(lat, lng, address) {{
            var message = {{
                lat: lat,
                lng: lng,
                address: address
            }};
            window.chrome.webview.postMessage(JSON.stringify(message));
        }}
    </script>
</body>
</html>";
    }

    /// <summary>
    /// Shape of the page's message. A null or missing address key ends up as an empty
    /// SelectedAddress.
    /// </summary>
    private class MapClickData
    {
        public double lat { get; set; }
        public double lng { get; set; }
        public string? address { get; set; }
    }

    /// <summary>
    /// Holds only the fields read from a search result; other fields in the reply are ignored
    /// during deserialization.
    /// </summary>
    private class NominatimResult
    {
        public string lat { get; set; } = string.Empty;
        public string lon { get; set; } = string.Empty;
        public string? display_name { get; set; }
        public string? type { get; set; }
    }
}
