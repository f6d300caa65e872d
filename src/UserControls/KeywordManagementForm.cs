/*
 * Keeps a list of keywords, each paired with a highlight colour, and stores it as JSON beside the
 * executable. The constructor builds the controls, reads the file into Keywords, then fills the
 * grid. After that, each add or remove edits Keywords first, rewrites the whole file, and rebuilds
 * the grid from the dictionary, so the grid is never edited directly. Keys are held in lower case,
 * so duplicate checks and removals ignore case.
 */
using System.Text.Json;

namespace SkywarnIlnLogger.UserControls;

public sealed class KeywordManagementForm : Form
{
    /// <summary>
    /// Resolved against the application's base directory rather than the working directory, so
    /// loading and saving use the same file however the program is started.
    /// </summary>
    private static readonly string KeywordsFilePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "TranscriptionKeywords.json");

    private TextBox _keywordTextBox = null!;
    private Button _selectColorButton = null!;
    private Panel _colorPreviewPanel = null!;
    private Button _addKeywordButton = null!;
    private DataGridView _keywordsGrid = null!;
    private Button _removeKeywordButton = null!;
    private Button _closeButton = null!;
    /// <summary>
    /// Colour used for the next keyword added, and reset to this same pale yellow after each
    /// successful add.
    /// </summary>
    private Color _selectedColor = Color.FromArgb(255, 255, 200); // Default pale yellow

    public Dictionary<string, Color> Keywords { get; set; } = new();

    public KeywordManagementForm()
    {
        InitializeComponent();
        LoadKeywords();
        RefreshGrid();
    }

    /// <summary>
    /// Controls sit at fixed pixel positions. The Close button's DialogResult ends a modal
    /// ShowDialog, and AcceptButton makes Enter run Add Keyword. Remove starts disabled; the grid's
    /// SelectionChanged handler enables it only while a row is selected.
    /// </summary>
    private void InitializeComponent()
    {
        Text = "Manage Keyword Highlighting";
        Width = 500;
        Height = 450;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;

        // Keyword input
        var keywordLabel = new Label
        {
            Text = "Keyword:",
            Location = new Point(20, 20),
            Width = 60,
            AutoSize = false
        };

        _keywordTextBox = new TextBox
        {
            Location = new Point(85, 17),
            Width = 380,
            PlaceholderText = "Enter keyword to highlight..."
        };

        // Color selection
        var colorLabel = new Label
        {
            Text = "Color:",
            Location = new Point(20, 55),
            Width = 60,
            AutoSize = false
        };

        _colorPreviewPanel = new Panel
        {
            Location = new Point(85, 52),
            Width = 150,
            Height = 24,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = _selectedColor,
            Cursor = Cursors.Hand
        };
        _colorPreviewPanel.Click += (_, _) => ShowColorPicker();

        _selectColorButton = new Button
        {
            Text = "Choose Color...",
            Location = new Point(240, 52),
            Width = 120,
            Height = 24
        };
        _selectColorButton.Click += (_, _) => ShowColorPicker();

        _addKeywordButton = new Button
        {
            Text = "Add Keyword",
            Location = new Point(365, 52),
            Width = 100,
            Height = 24,
            BackColor = Color.FromArgb(80, 160, 80),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat
        };
        _addKeywordButton.Click += AddKeywordButton_Click;

        // Keywords grid
        _keywordsGrid = new DataGridView
        {
            Location = new Point(20, 90),
            Width = 445,
            Height = 240,
            AllowUserToAddRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            MultiSelect = false,
            ReadOnly = true,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = Color.White
        };

        _keywordsGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Keyword",
            HeaderText = "Keyword",
            FillWeight = 50
        });

        _keywordsGrid.Columns.Add(new DataGridViewTextBoxColumn
        {
            Name = "Color",
            HeaderText = "Color Code",
            FillWeight = 50
        });

        _keywordsGrid.SelectionChanged += (_, _) =>
        {
            _removeKeywordButton.Enabled = _keywordsGrid.SelectedRows.Count > 0;
        };

        // Buttons
        _removeKeywordButton = new Button
        {
            Text = "Remove Selected",
            Location = new Point(20, 340),
            Width = 120,
            Height = 28,
            BackColor = Color.FromArgb(180, 40, 40),
            ForeColor = Color.White,
            FlatStyle = FlatStyle.Flat,
            Enabled = false
        };
        _removeKeywordButton.Click += RemoveKeywordButton_Click;

        _closeButton = new Button
        {
            Text = "Close",
            Location = new Point(365, 340),
            Width = 100,
            Height = 28,
            DialogResult = DialogResult.OK
        };

        Controls.Add(keywordLabel);
        Controls.Add(_keywordTextBox);
        Controls.Add(colorLabel);
        Controls.Add(_colorPreviewPanel);
        Controls.Add(_selectColorButton);
        Controls.Add(_addKeywordButton);
        Controls.Add(_keywordsGrid);
        Controls.Add(_removeKeywordButton);
        Controls.Add(_closeButton);

        AcceptButton = _addKeywordButton;
    }

    private void ShowColorPicker()
    {
        using var colorDialog = new ColorDialog
        {
            Color = _selectedColor,
            FullOpen = true,
            AnyColor = true
        };

        if (colorDialog.ShowDialog() == DialogResult.OK)
        {
            _selectedColor = colorDialog.Color;
            _colorPreviewPanel.BackColor = _selectedColor;
        }
    }

    private void AddKeywordButton_Click(object? sender, EventArgs e)
    {
        var keyword = _keywordTextBox.Text.Trim();
        
        if (string.IsNullOrWhiteSpace(keyword))
        {
            MessageBox.Show("Please enter a keyword.", "Keyword Required", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        // Lower-casing before the lookup makes 'Hail' and 'hail' the same keyword, while the
        // message still shows the text as typed.
        var keywordLower = keyword.ToLowerInvariant();
        
        if (Keywords.ContainsKey(keywordLower))
        {
            MessageBox.Show($"Keyword '{keyword}' is already in the list.", "Duplicate Keyword", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return;
        }

        Keywords[keywordLower] = _selectedColor;
        SaveKeywords();
        RefreshGrid();

        // Clear input fields
        _keywordTextBox.Clear();
        _selectedColor = Color.FromArgb(255, 255, 200);
        _colorPreviewPanel.BackColor = _selectedColor;
        _keywordTextBox.Focus();
    }

    private void RemoveKeywordButton_Click(object? sender, EventArgs e)
    {
        if (_keywordsGrid.SelectedRows.Count == 0)
            return;

        // The cell holds the dictionary key, which is already lower case, so lower-casing it again
        // still finds the same entry.
        var keyword = _keywordsGrid.SelectedRows[0].Cells["Keyword"].Value?.ToString();
        if (keyword != null)
        {
            var result = MessageBox.Show(
                $"Remove keyword '{keyword}'?",
                "Confirm Remove",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result == DialogResult.Yes)
            {
                Keywords.Remove(keyword.ToLowerInvariant());
                SaveKeywords();
                RefreshGrid();
            }
        }
    }

    private void RefreshGrid()
    {
        _keywordsGrid.Rows.Clear();
        
        foreach (var kvp in Keywords)
        {
            var row = new DataGridViewRow();
            row.CreateCells(_keywordsGrid);
            row.Cells[0].Value = kvp.Key;
            // Alpha is not shown; for example, the default (255, 255, 200) reads #FFFFC8.
            row.Cells[1].Value = $"#{kvp.Value.R:X2}{kvp.Value.G:X2}{kvp.Value.B:X2}";
            row.Cells[1].Style.BackColor = kvp.Value;
            row.Cells[1].Style.ForeColor = GetContrastColor(kvp.Value);
            _keywordsGrid.Rows.Add(row);
        }
    }

    /// <summary>
    /// Weighted brightness from 0 to 1 picks readable text. Pale yellow (255, 255, 200) gives about
    /// 0.975, so the text is black. Pure blue (0, 0, 255) gives 0.114, so the text is white.
    /// </summary>
    private static Color GetContrastColor(Color background)
    {
        // Calculate relative luminance
        var luminance = (0.299 * background.R + 0.587 * background.G + 0.114 * background.B) / 255;
        return luminance > 0.5 ? Color.Black : Color.White;
    }

    private void SaveKeywords()
    {
        try
        {
            // Colours are written as #RRGGBB and lose their alpha, so a reloaded colour is fully
            // opaque.
            var dict = new Dictionary<string, string>();
            foreach (var kvp in Keywords)
            {
                dict[kvp.Key] = $"#{kvp.Value.R:X2}{kvp.Value.G:X2}{kvp.Value.B:X2}";
            }

            var json = JsonSerializer.Serialize(dict, new JsonSerializerOptions { WriteIndented = true });
            File.WriteAllText(KeywordsFilePath, json);
        }
        catch (Exception ex)
        {
            // A save failure is reported but not thrown, so the in-memory list keeps the change
            // even when the file does not.
            MessageBox.Show($"Failed to save keywords: {ex.Message}", "Save Error", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
    }

    private void LoadKeywords()
    {
        try
        {
            // A missing file, or JSON that fails to read or parse, leaves Keywords as it was,
            // because the catch below swallows the error.
            if (!File.Exists(KeywordsFilePath))
                return;

            var json = File.ReadAllText(KeywordsFilePath);
            var dict = JsonSerializer.Deserialize<Dictionary<string, string>>(json);
            
            if (dict != null)
            {
                foreach (var kvp in dict)
                {
                    // Values that are missing, of any other length or prefix, or not hex are
                    // skipped, and the entries after them are still read.
                    if (kvp.Value?.Length == 7 && kvp.Value.StartsWith("#") &&
                        int.TryParse(kvp.Value[1..], System.Globalization.NumberStyles.AllowHexSpecifier, System.Globalization.CultureInfo.InvariantCulture, out _))
                    {
                        // Each pair of hex digits after '#' gives one channel; for example,
                        // #FFFFC8 gives 255, 255, 200.
                        var r = Convert.ToInt32(kvp.Value[1..3], 16);
                        var g = Convert.ToInt32(kvp.Value[3..5], 16);
                        var b = Convert.ToInt32(kvp.Value[5..7], 16);
                        var color = Color.FromArgb(r, g, b);
                        // Keys in the file are lower-cased too. If two keys differ only in case,
                        // the later one overwrites the earlier.
                        Keywords[kvp.Key.ToLowerInvariant()] = color;
                    }
                }
            }
        }
        catch
        {
            // Silent fail - keywords are optional
        }
    }
}
