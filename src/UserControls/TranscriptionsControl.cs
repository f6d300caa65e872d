/*
 * Shows fetched transcriptions in a read-only grid, colours rows whose text contains a configured
 * keyword, and lets the user download a row's recording or copy its text. At construction the
 * layout is built, an API client is created only when configuration loads, and keyword colours are
 * read from a JSON file. Refresh fetches one page, rebuilds the rows with each transcription
 * object kept in the row's Tag, then reapplies highlighting. Download and copy read that Tag.
 * Keyword edits in the management dialog take effect by reloading the file and recolouring the
 * current rows.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows.Forms;
using SkywarnIlnLogger.Models;
using SkywarnIlnLogger.Services;
using SkywarnIlnLogger.Utilities;

namespace SkywarnIlnLogger.UserControls;

/// <summary>
/// UserControl for displaying Boondock transcriptions in a table with interactive features
/// </summary>
public sealed class TranscriptionsControl : UserControl
{
    private DataGridView _transcriptionsGrid = null!;
    private NumericUpDown _recordsPerPageInput = null!;
    private Button _refreshButton = null!;
    private Button _manageKeywordsButton = null!;
    private ContextMenuStrip _transcriptionContextMenu = null!;
    private BoondockApiClient? _apiClient;
    private System.ComponentModel.IContainer? components = null;
    private List<BoondockTranscription> _allTranscriptions = new();
    /// <summary>
    /// Maps lowercased keyword to row background colour. Only LoadKeywordsFromFile fills it and
    /// ApplyKeywordHighlighting reads it. An empty map means rows keep the grid's own colours.
    /// </summary>
    private System.Collections.Generic.Dictionary<string, System.Drawing.Color> _keywordColors = new();

    public TranscriptionsControl()
    {
        // The UI is built before keywords load; the grid has no rows yet, so loaded keywords first
        // show after a refresh.
        InitializeComponent();
        InitializeUi();
        LoadBoondockConfiguration();
        LoadKeywordsFromFile();
    }

    private void InitializeComponent()
    {
        SuspendLayout();
        AutoScaleDimensions = new System.Drawing.SizeF(7f, 15f);
        AutoScaleMode = AutoScaleMode.Font;
        Name = "TranscriptionsControl";
        Size = new System.Drawing.Size(1200, 800);
        ResumeLayout(false);
    }

    private void LoadBoondockConfiguration()
    {
        var config = BoondockApiClient.LoadConfiguration();
        // Without configuration _apiClient stays null, and refresh and download then show a
        // configuration warning instead of calling the API.
        if (config.HasValue)
        {
            _apiClient = new BoondockApiClient(HttpClientFactory.Create(), config.Value.Url, config.Value.ApiKey);
        }
    }

    private void InitializeUi()
    {
        SuspendLayout();
        BackColor = System.Drawing.Color.WhiteSmoke;

        // Main container
        var mainPanel = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 2,
            Padding = new Padding(10)
        };
        // The top row is a fixed 80 pixels for the controls; the grid row takes all remaining
        // height.
        mainPanel.RowStyles.Add(new RowStyle(SizeType.Absolute, 80f));
        mainPanel.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));

        // Top controls panel
        var controlPanel = new Panel
        {
            Dock = DockStyle.Fill,
            BackColor = System.Drawing.Color.White,
            Padding = new Padding(10)
        };

        var recordsLabel = new Label
        {
            Text = "Records to return:",
            Location = new System.Drawing.Point(10, 13),
            Font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold),
            AutoSize = true
        };

        // The 1 to 100 range bounds the page size sent on each refresh; it defaults to 20.
        _recordsPerPageInput = new NumericUpDown
        {
            Minimum = 1,
            Maximum = 100,
            Value = 20,
            Width = 80,
            Location = new System.Drawing.Point(130, 10)
        };

        _refreshButton = new Button
        {
            Text = "Refresh",
            Location = new System.Drawing.Point(220, 9),
            Width = 100,
            Height = 28,
            FlatStyle = FlatStyle.Flat,
            BackColor = ThemeColors.AmberAccent,
            ForeColor = System.Drawing.Color.White,
            Font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold),
            Cursor = Cursors.Hand
        };
        // The refresh method catches its own exceptions and restores the button in finally, so
        // this handler does not need a try block.
        _refreshButton.Click += async (_, _) => await RefreshTranscriptionsAsync();

        _manageKeywordsButton = new Button
        {
            Text = "Manage Keyword Highlighting...",
            Location = new System.Drawing.Point(340, 9),
            Width = 220,
            Height = 28,
            FlatStyle = FlatStyle.Flat,
            BackColor = ThemeColors.CharcoalLight,
            ForeColor = ThemeColors.TextOnDark,
            Font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Regular),
            Cursor = Cursors.Hand
        };
        _manageKeywordsButton.Click += ManageKeywordsButton_Click;

        controlPanel.Controls.Add(recordsLabel);
        controlPanel.Controls.Add(_recordsPerPageInput);
        controlPanel.Controls.Add(_refreshButton);
        controlPanel.Controls.Add(_manageKeywordsButton);

        // Grid panel
        var gridPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(0, 10, 0, 0)
        };

        // Single selection matters: the copy handler acts on SelectedRows[0], which the
        // right-click handler sets to the clicked row.
        _transcriptionsGrid = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            AllowUserToResizeRows = true,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            ReadOnly = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.None,
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
            BackgroundColor = System.Drawing.Color.White,
            BorderStyle = BorderStyle.None
        };

        // Wrapping combined with AllCells row sizing makes long transcriptions grow the row height
        // instead of being cut off.
        _transcriptionsGrid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;

        // The order of these columns fixes the cell indexes 0 to 4 that PopulateGrid writes and
        // index 3 that highlighting reads. Reordering the columns means changing those indexes
        // too.
        _transcriptionsGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Timestamp",
            HeaderText = "Timestamp",
            Width = 180,
            ReadOnly = true
        });

        _transcriptionsGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "ID",
            HeaderText = "ID",
            Width = 60,
            ReadOnly = true
        });

        _transcriptionsGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Channel",
            HeaderText = "Channel",
            Width = 50,
            ReadOnly = true
        });

        _transcriptionsGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Transcription",
            HeaderText = "Transcription",
            AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
            ReadOnly = true,
            DefaultCellStyle = new DataGridViewCellStyle
            {
                WrapMode = DataGridViewTriState.True
            }
        });

        var downloadColumn = new DataGridViewLinkColumn
        {
            Name = "Download",
            HeaderText = "Download",
            Width = 100,
            ReadOnly = true
        };
        _transcriptionsGrid.Columns.Add(downloadColumn);
        // Mono's link column takes these two only once it belongs to a grid.
        downloadColumn.Text = "Download";
        // With this set, every link cell shows the column's Text whatever value the cell holds.
        downloadColumn.UseColumnTextForLinkValue = true;

        // For link columns this event fires when the link text itself is clicked, not the rest of
        // the cell.
        _transcriptionsGrid.CellContentClick += TranscriptionsGrid_CellContentClick;

        // Create context menu
        _transcriptionContextMenu = new ContextMenuStrip();
        var copyMenuItem = new ToolStripMenuItem("Copy Transcription");
        copyMenuItem.Click += CopyTranscriptionMenuItem_Click;
        _transcriptionContextMenu.Items.Add(copyMenuItem);

        // Add mouse handlers for context menu
        _transcriptionsGrid.MouseClick += TranscriptionsGrid_MouseClick;

        ApplyGridTheme(_transcriptionsGrid);

        gridPanel.Controls.Add(_transcriptionsGrid);
        mainPanel.Controls.Add(controlPanel, 0, 0);
        mainPanel.Controls.Add(gridPanel, 0, 1);

        Controls.Add(mainPanel);
        ResumeLayout(false);
    }

    private void ManageKeywordsButton_Click(object? sender, EventArgs e)
    {
        using var form = new KeywordManagementForm();
        // Cancel keeps the current map. Colours are stored on the rows rather than computed when
        // drawn, so after a reload they must be reapplied to rows already shown.
        if (form.ShowDialog() == DialogResult.OK)
        {
            // Reload keywords from file after management form closes
            LoadKeywordsFromFile();
            ApplyKeywordHighlighting();
        }
    }

    private async Task RefreshTranscriptionsAsync()
    {
        if (_apiClient == null)
        {
            MessageBox.Show("Boondock API is not configured. Please configure Boondock.dat.", "Configuration Missing", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            // Disabling the button stops a second click from starting an overlapping refresh. The
            // finally block re-enables it even when the fetch fails.
            _refreshButton.Enabled = false;
            _refreshButton.Text = "Refreshing...";

            int recordsPerPage = (int)_recordsPerPageInput.Value;
            // Page 1 is always requested with the chosen size; no later pages are fetched.
            var transcriptions = await _apiClient.GetTranscriptionsAsync(1, recordsPerPage);

            // The assignment comes after the await, so a failed fetch leaves both the previous
            // list and the grid rows as they were.
            _allTranscriptions = transcriptions;

            PopulateGrid(transcriptions);
            // Rebuilt rows start without highlight colours, so highlighting is reapplied after
            // every populate.
            ApplyKeywordHighlighting();
        }
        catch (Exception ex)
        {
            MessageBox.Show($"Failed to fetch transcriptions: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
        finally
        {
            _refreshButton.Enabled = true;
            _refreshButton.Text = "Refresh";
        }
    }

    private void PopulateGrid(List<BoondockTranscription> transcriptions)
    {
        // Clearing first makes the grid show only the latest fetch.
        _transcriptionsGrid.Rows.Clear();

        foreach (var transcription in transcriptions)
        {
            var row = new DataGridViewRow();
            row.CreateCells(_transcriptionsGrid);
            row.Cells[0].Value = transcription.FormattedTimestamp;  // Timestamp
            row.Cells[1].Value = transcription.Id;  // ID
            row.Cells[2].Value = transcription.ChannelId;  // Channel
            // The placeholder is real cell text, so keyword matching also sees it. Copy reads the
            // Tag instead and skips rows whose text is empty.
            row.Cells[3].Value = transcription.Transcription ?? "(No transcription)";  // Transcription
            row.Cells[4].Value = "Download";  // Download link
            // Both the download and the copy handlers need this Tag; a row added without it can be
            // neither downloaded nor copied.
            row.Tag = transcription; // Store reference to the transcription object

            _transcriptionsGrid.Rows.Add(row);
        }
    }

    private void ApplyKeywordHighlighting()
    {
        // With no keywords, rows go back to the grid's own colours, as rebuilt rows have.
        if (_keywordColors.Count == 0)
        {
            // Color.Empty lets the grid's DefaultCellStyle show through, so rows look the same as
            // freshly built ones.
            foreach (DataGridViewRow row in _transcriptionsGrid.Rows)
                row.DefaultCellStyle.BackColor = row.DefaultCellStyle.ForeColor = System.Drawing.Color.Empty;
            return;
        }

        foreach (DataGridViewRow row in _transcriptionsGrid.Rows)
        {
            // Text and keywords are both lowercased with the invariant culture and compared as
            // substrings, so key "hail" matches "Large Hail" and also "hailstones".
            var text = row.Cells[3].Value?.ToString()?.ToLowerInvariant() ?? string.Empty;

            // Reset to default colors first
            row.DefaultCellStyle.BackColor = System.Drawing.Color.White;
            // Each row is reset first, so a row that no longer matches after a keyword change
            // loses its old colour.
            row.DefaultCellStyle.ForeColor = System.Drawing.Color.Black;

            // Apply highlighting if any keyword matches
            foreach (var keywordColor in _keywordColors)
            {
                if (text.Contains(keywordColor.Key.ToLowerInvariant()))
                {
                    row.DefaultCellStyle.BackColor = keywordColor.Value;
                    // Calculate contrasting text color
                    row.DefaultCellStyle.ForeColor = GetContrastColor(keywordColor.Value);
                    // The winner is the first match in the dictionary's enumeration order, so a
                    // row containing two keywords gets a single colour.
                    break; // Use first matching keyword
                }
            }
        }
    }

    /// <summary>
    /// This uses weights 0.299, 0.587 and 0.114. Orange (255,165,0) gives (76.245+96.855+0)/255 ≈
    /// 0.68, which is above 0.5, so the text is black. Navy (0,0,128) gives 14.592/255 ≈ 0.06, so
    /// the text is white. A luminance of exactly 0.5 also gives white.
    /// </summary>
    private static System.Drawing.Color GetContrastColor(System.Drawing.Color background)
    {
        // Calculate luminance
        double luminance = (0.299 * background.R + 0.587 * background.G + 0.114 * background.B) / 255;
        return luminance > 0.5 ? System.Drawing.Color.Black : System.Drawing.Color.White;
    }

    private void TranscriptionsGrid_CellContentClick(object? sender, DataGridViewCellEventArgs e)
    {
        // Header clicks report a row index of -1, so this check must run before Rows is indexed.
        if (e.RowIndex < 0 || e.ColumnIndex < 0)
        {
            return;
        }

        // The column is matched by name rather than index, so moving the column does not break the
        // download.
        if (_transcriptionsGrid.Columns[e.ColumnIndex].Name == "Download")
        {
            var row = _transcriptionsGrid.Rows[e.RowIndex];
            var transcription = row.Tag as BoondockTranscription;

            // Rows with no Tag or no filename ignore the click.
            if (transcription != null && !string.IsNullOrEmpty(transcription.Filename))
            {
                DownloadFile(transcription.Filename);
            }
        }
    }

    private void TranscriptionsGrid_MouseClick(object? sender, MouseEventArgs e)
    {
        if (e.Button == MouseButtons.Right)
        {
            // HitTest reports a row index of -1 over headers and over the empty area below the
            // rows, so the menu only appears over a data row.
            var hitTest = _transcriptionsGrid.HitTest(e.X, e.Y);

            if (hitTest.RowIndex >= 0)
            {
                // Select the row that was right-clicked
                _transcriptionsGrid.ClearSelection();
                // The copy handler reads SelectedRows rather than the click point, so selecting
                // the clicked row is what ties the menu to it.
                _transcriptionsGrid.Rows[hitTest.RowIndex].Selected = true;

                // Show context menu
                _transcriptionContextMenu.Show(_transcriptionsGrid, e.Location);
            }
        }
    }

    private void CopyTranscriptionMenuItem_Click(object? sender, EventArgs e)
    {
        // Without a selection, or with empty transcription text, the menu item does nothing.
        if (_transcriptionsGrid.SelectedRows.Count > 0)
        {
            var row = _transcriptionsGrid.SelectedRows[0];
            var transcription = row.Tag as BoondockTranscription;

            if (transcription != null && !string.IsNullOrEmpty(transcription.Transcription))
            {
                // Clipboard access can fail while another process holds the clipboard; the catch
                // reports that in a message instead of letting the menu handler throw.
                try
                {
                    Clipboard.SetText(transcription.Transcription);
                    MessageBox.Show("Transcription copied to clipboard.", "Copied", MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                catch (Exception ex)
                {
                    MessageBox.Show($"Failed to copy to clipboard: {ex.Message}", "Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }
    }

    private async void DownloadFile(string filename)
    {
        if (_apiClient == null)
        {
            MessageBox.Show("Boondock API is not configured. Please configure Boondock.dat.", "Configuration Missing", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Whitespace-only names are rejected here, a stricter test than the caller's empty check.
        if (string.IsNullOrWhiteSpace(filename))
        {
            MessageBox.Show("No filename available for this recording.", "Download Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        try
        {
            await _apiClient.DownloadFileAsync(filename);
        }
        catch (Exception)
        {
        }
    }

    private void LoadKeywordsFromFile()
    {
        try
        {
            // The file is found in the application's base directory, not in the current working
            // directory.
            string basePath = AppDomain.CurrentDomain.BaseDirectory;
            string keywordsPath = System.IO.Path.Combine(basePath, "TranscriptionKeywords.json");

            if (!System.IO.File.Exists(keywordsPath))
            {
                // Returning here, before the clear below, keeps any map loaded earlier. Unreadable
                // files and invalid JSON also leave it unchanged, through the outer catch.
                return;
            }

            string jsonContent = System.IO.File.ReadAllText(keywordsPath);
            // The expected shape is a JSON object that maps each keyword to a "#RRGGBB" string,
            // such as {"tornado":"#FF0000"}. Values that are not strings make deserialization
            // throw, and the catch then keeps the whole previous map.
            var keywordDict = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.Dictionary<string, string>>(jsonContent);

            // A JSON literal null deserializes to null and leaves the map unchanged.
            if (keywordDict != null)
            {
                // The file holds the whole list, so keywords removed from it stop highlighting.
                _keywordColors.Clear();
                foreach (var kvp in keywordDict)
                {
                    // Parse hex color back to Color object. A missing or malformed value skips
                    // only its own entry.
                    if (kvp.Value?.Length == 7 && kvp.Value.StartsWith("#") &&
                        int.TryParse(kvp.Value.Substring(1), System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out _))
                    {
                        // "#FFA500" gives r=255, g=165, b=0.
                        int r = System.Convert.ToInt32(kvp.Value.Substring(1, 2), 16);
                        int g = System.Convert.ToInt32(kvp.Value.Substring(3, 2), 16);
                        int b = System.Convert.ToInt32(kvp.Value.Substring(5, 2), 16);
                        System.Drawing.Color color = System.Drawing.Color.FromArgb(r, g, b);
                        // Keys are stored lowercased, so two entries differing only in case
                        // collapse into one, with the later entry winning. FromArgb with three
                        // arguments gives a fully opaque colour.
                        _keywordColors[kvp.Key.ToLowerInvariant()] = color;
                    }
                }
            }
        }
        catch
        {
            // Ignore errors loading keywords
        }
    }

    private void ApplyGridTheme(DataGridView grid)
    {
        // Lighten the DataGridView with white background
        grid.BackgroundColor = System.Drawing.Color.White;
        grid.BorderStyle = BorderStyle.None;
        grid.CellBorderStyle = DataGridViewCellBorderStyle.SingleHorizontal;
        grid.ColumnHeadersBorderStyle = DataGridViewHeaderBorderStyle.None;

        // Use charcoal chrome for column headers
        grid.ColumnHeadersDefaultCellStyle.BackColor = ThemeColors.Chrome;
        grid.ColumnHeadersDefaultCellStyle.ForeColor = ThemeColors.TextOnDark;
        grid.ColumnHeadersDefaultCellStyle.Font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Bold);
        grid.ColumnHeadersDefaultCellStyle.SelectionBackColor = ThemeColors.Chrome;
        grid.ColumnHeadersHeight = 32;
        // The header colours set above only show with header visual styles turned off; otherwise
        // the system theme draws the headers.
        grid.EnableHeadersVisualStyles = false;

        // Use amber for row selection
        grid.DefaultCellStyle.SelectionBackColor = ThemeColors.AmberAccent;
        grid.DefaultCellStyle.SelectionForeColor = System.Drawing.Color.White;
        grid.GridColor = System.Drawing.Color.LightGray;
        // This is only the starting height; AllCells sizing can make rows taller for wrapped text.
        grid.RowTemplate.Height = 28;
    }

    protected override void Dispose(bool disposing)
    {
        // The container is released only during an explicit dispose and only when it has been set.
        // The base call then disposes the child controls.
        if (disposing && components != null)
        {
            components.Dispose();
        }

        base.Dispose(disposing);
    }
}
