/*
 * Collects a start and end date-time for a spotter report summary through a fixed-size modal form.
 * The constructor builds all the controls. The caller shows the form and, once it closes with OK,
 * reads StartDate and EndDate, which return the pickers' current values. The Generate button's
 * click handler keeps the form open when the range is empty or reversed, so an OK result follows
 * only a start strictly earlier than the end.
 */
using SkywarnIlnLogger.Models;
using SkywarnIlnLogger.Services;
using SkywarnIlnLogger.Utilities;

namespace SkywarnIlnLogger.UserControls
{
    /// <summary>
    /// Dialog for selecting the start and end date range for a spotter
    /// report summary.  The operator picks dates and times from DateTimePicker
    /// controls; the result is two DateTime values.
    /// </summary>
    internal sealed class SpotterReportSummaryDialog : Form
    {
        private readonly DateTimePicker _startPicker;
        private readonly DateTimePicker _endPicker;

        /// <summary>
        /// Both properties read the pickers live rather than a stored copy, so they return whatever
        /// the operator left selected, even after Cancel.
        /// </summary>
        public DateTime StartDate => _startPicker.Value;
        public DateTime EndDate => _endPicker.Value;

        public SpotterReportSummaryDialog()
        {
            FormLayoutHelper.ApplyDpiDefaults(this);

            // Base and minimum size are the same scaled value, so with the FixedDialog border the
            // form keeps one size. Every pixel figure passes through FormLayoutHelper scaling so
            // the layout follows the display DPI.
            Size baseSize = FormLayoutHelper.ScaleSize(new Size(420, 220));
            Size minimumSize = FormLayoutHelper.ScaleSize(new Size(420, 220));
            Padding panelPadding = FormLayoutHelper.ScalePadding(new Padding(16));
            int rangeColumnWidth = FormLayoutHelper.ScalePixels(120);

            Text = "Spotter Report Summary - Select Date Range";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            Size = baseSize;
            MinimumSize = minimumSize;
            BackColor = Color.WhiteSmoke;

            TableLayoutPanel panel = new()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 4,
                Padding = panelPadding
            };
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, rangeColumnWidth));
            panel.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // The third row takes all spare height and holds nothing, which pushes the button row
            // (row 3) to the bottom edge.
            panel.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            panel.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            Label startLabel = new()
            {
                Text = "Start",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold)
            };

            // The start defaults to midnight today and the end to this moment. For example,
            // opened at 14:30 the range runs from 00:00 to 14:30 today.
            _startPicker = new DateTimePicker ()
            {
                Dock = DockStyle.Fill,
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "MM/dd/yyyy HH:mm",
                Value = DateTime.Today 
            };

            Label endLabel = new()
            {
                Text = "End",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold)
            };

            // The custom format shows minutes but no seconds, so the end value keeps the seconds
            // of the moment the form opened even though they are not visible.
            _endPicker = new DateTimePicker ()
            {
                Dock = DockStyle.Fill,
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "MM/dd/yyyy HH:mm",
                Value = DateTime.Now
            };

            Button generateButton = FormLayoutHelper.CreateActionButton("Generate Summary", 140, DialogResult.OK);
            generateButton.Click += (_, _) =>
            {
                // Equal values count as invalid: a start and end both at 14:30 are rejected, as is
                // a start of 15:00 with an end of 14:30.
                if (_startPicker.Value >= _endPicker.Value)
                {
                    MessageBox.Show(this, "Start date must be before end date.", "Invalid Date Range", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Resetting the form's DialogResult to None inside the click handler cancels
                    // the close that an OK result would trigger, leaving the operator on the
                    // dialog to correct the dates.
                    DialogResult = DialogResult.None;
                }
            };
            Button cancelButton = FormLayoutHelper.CreateActionButton("Cancel", 80, DialogResult.Cancel);

            FlowLayoutPanel buttons = FormLayoutHelper.CreateRightAlignedButtonPanel(cancelButton, generateButton);
            buttons.Margin = FormLayoutHelper.ScalePadding(new Padding(0, 12, 0, 0));

            AcceptButton = generateButton;
            CancelButton = cancelButton;

            panel.Controls.Add(startLabel, 0, 0);
            panel.Controls.Add(_startPicker, 1, 0);
            panel.Controls.Add(endLabel, 0, 1);
            panel.Controls.Add(_endPicker, 1, 1);
            panel.Controls.Add(buttons, 0, 3);
            // The button panel spans both columns so it can right-align across the full width of
            // the form.
            panel.SetColumnSpan(buttons, 2);
            Controls.Add(panel);
        }
    }
}
