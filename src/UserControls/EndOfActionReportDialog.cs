/*
 * A modal date-range picker for the end-of-action report: the caller shows it and, on OK, reads
 * StartDate and EndDate straight from the two pickers. All sizes pass through FormLayoutHelper
 * scaling. The Generate Report click handler keeps the dialog open while the range is empty or
 * reversed.
 */
using SkywarnIlnLogger.Utilities;

namespace SkywarnIlnLogger.UserControls
{
    internal sealed class EndOfActionReportDialog : Form
    {
        private readonly DateTimePicker _startPicker;
        private readonly DateTimePicker _endPicker;

        public DateTime StartDate => _startPicker.Value;
        public DateTime EndDate => _endPicker.Value;

        public EndOfActionReportDialog()
        {
            // Runs before any sizes are computed or assigned below.
            FormLayoutHelper.ApplyDpiDefaults(this);

            Size defaultSize = FormLayoutHelper.ScaleSize(new Size(420, 220));
            Size minimumSize = FormLayoutHelper.ScaleSize(new Size(420, 220));
            Padding contentPadding = FormLayoutHelper.ScalePadding(new Padding(16));
            int labelColumnWidth = FormLayoutHelper.ScalePixels(120);

            Text = "End of Action Report - Select Date Range";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterParent;
            MaximizeBox = false;
            MinimizeBox = false;
            Size = defaultSize;
            MinimumSize = minimumSize;
            BackColor = Color.WhiteSmoke;

            TableLayoutPanel mainTable = new()
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 4,
                Padding = contentPadding
            };

            // Label column has a fixed scaled width, and the picker column takes all remaining
            // width.
            mainTable.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, labelColumnWidth));
            mainTable.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            mainTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            mainTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            // Row 2 stays empty and absorbs extra height, so the button row at index 3 sits at the
            // bottom.
            mainTable.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            mainTable.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            Label startLabel = new()
            {
                Text = "Start",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold)
            };

            // Both pickers use this format, which shows the date and 24-hour time to the minute;
            // seconds are hidden but still held in Value.
            _startPicker = new DateTimePicker
            {
                Dock = DockStyle.Fill,
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "MM/dd/yyyy HH:mm",
                Value = DateTime.Today.AddDays(-1).AddHours(18)
            };

            Label endLabel = new()
            {
                Text = "End",
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 9.5F, FontStyle.Bold)
            };

            _endPicker = new DateTimePicker
            {
                Dock = DockStyle.Fill,
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "MM/dd/yyyy HH:mm",
                Value = DateTime.Now
            };

            Button okButton = FormLayoutHelper.CreateActionButton("Generate Report", 140, DialogResult.OK);
            okButton.Click += (_, _) =>
            {
                // Equal values are rejected too, so the range always spans a positive length of
                // time.
                if (_startPicker.Value >= _endPicker.Value)
                {
                    MessageBox.Show(this, "Start date must be before end date.", "Invalid Date Range", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // The OK button's DialogResult would otherwise close the form; resetting it to
                    // None keeps the dialog open for correction.
                    DialogResult = DialogResult.None;
                }
            };

            Button cancelButton = FormLayoutHelper.CreateActionButton("Cancel", 80, DialogResult.Cancel);

            FlowLayoutPanel buttonPanel = FormLayoutHelper.CreateRightAlignedButtonPanel(cancelButton, okButton);
            buttonPanel.Margin = FormLayoutHelper.ScalePadding(new Padding(0, 12, 0, 0));

            // Enter goes through the same click handler, so it gets the same check; Esc returns
            // Cancel.
            AcceptButton = okButton;
            CancelButton = cancelButton;

            mainTable.Controls.Add(startLabel, 0, 0);
            mainTable.Controls.Add(_startPicker, 1, 0);
            mainTable.Controls.Add(endLabel, 0, 1);
            mainTable.Controls.Add(_endPicker, 1, 1);
            // The button panel spans both columns of the last row.
            mainTable.Controls.Add(buttonPanel, 0, 3);
            mainTable.SetColumnSpan(buttonPanel, 2);

            Controls.Add(mainTable);
        }
    }
}
