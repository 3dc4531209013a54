/*
 * Main window that builds its controls in code and hands every job to one DGNControl. The
 * constructor finds the model's attributes folder and an optional system folder, then lets
 * DGNControl set up settingsTable and settingsGrid through ref arguments. Every later call shares
 * that table. Load and Save exchange the text boxes and check boxes with a named settings file. Up
 * and Down swap table rows, and Number parses the tolerance, then groups and numbers parts while a
 * progress window is open. Every change to the table's rows goes through ChangeRows, which
 * detaches the grid for the change.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Windows.Forms;

using Tekla.Structures;
using Tekla.Structures.Model;

namespace DesignGroupNumbering
{
    /// <summary>
    /// The main window: the settings grid, the numbering options and the buttons that run the jobs
    /// of DGNControl. Settings are loaded from and saved to the model's attributes folder.
    /// </summary>
    public class DesignGroupNumbering : Form
    {
        /// <summary>
        /// A new window is made for each Number run and closed when the run ends; the field then
        /// keeps the closed form.
        /// </summary>
        public ProgressForm ProgressBarWindow;

        private readonly DGNControl control = new DGNControl();
        private readonly string attributesFolder;
        private DataTable settingsTable;
        private DataGrid settingsGrid;
        private TextBox lengthToleranceBox;
        private TextBox separatorBox;
        private TextBox settingsNameBox;
        private CheckBox lettersBox;
        private CheckBox compareUDABox;
        private CheckBox renumberAllBox;

        public DesignGroupNumbering()
        {
            InitializeComponent();
            // DGNControl is given this form before any of its other calls.
            control.SetMainForm(this);

            // The attributes folder is both the first folder searched for filters and the place
            // settings files are read from and written to.
            attributesFolder = Path.Combine(new Model().GetInfo().ModelPath, "attributes");
            List<string> filterFolders = new List<string> { attributesFolder };
            string systemFolder = "";
            // Without the advanced option only the model's attributes folder is searched; with it,
            // the system folder follows that folder in the list.
            if (TeklaStructuresSettings.GetAdvancedOption(DGNControl.SystemFilesDirectoryEnvironmentVariable, ref systemFolder))
                filterFolders.Add(systemFolder);

            // Both calls take ref arguments, so they may replace the table and grid fields. The
            // filter folders reach FormatSettingsTable before CreateSettingsTable runs.
            control.FormatSettingsTable(ref settingsTable, filterFolders);
            control.CreateSettingsTable(ref settingsTable, ref settingsGrid);
            control.LoadValidCharsForNumbering();
        }

        /// <summary>
        /// Control names set here are what the tests look up with Controls.Find, so renaming a
        /// control or a button's text breaks them.
        /// </summary>
        void InitializeComponent()
        {
            SuspendLayout();
            settingsGrid = new DataGrid();
            settingsGrid.Name = "SettingsGrid";
            settingsGrid.Location = new Point(8, 8);
            settingsGrid.Size = new Size(456, 200);
            settingsGrid.CaptionVisible = false;
            Controls.Add(settingsGrid);

            AddButton("Add", 472, 8, AddClick);
            AddButton("Up", 472, 40, (sender, e) => MoveCurrentRow(-1));
            AddButton("Down", 472, 72, (sender, e) => MoveCurrentRow(1));

            lengthToleranceBox = AddTextBox("Length tolerance", "LengthTolerance", 216, "0");
            separatorBox = AddTextBox("Number separator", "NumberSeparator", 244, "");
            lettersBox = AddCheckBox("Number with letters", 8);
            compareUDABox = AddCheckBox("Compare UDAs", 168);
            renumberAllBox = AddCheckBox("Renumber all", 328);

            settingsNameBox = AddTextBox("Settings", "SettingsName", 304, "standard");
            AddButton("Load", 312, 302, LoadClick);
            AddButton("Save", 392, 302, SaveClick);

            AddButton("Number", 8, 340, NumberClick);
            AddButton("Report", 88, 340, (sender, e) => control.CreateDGNReport());
            AddButton("Close", 472, 340, (sender, e) => Close());

            ClientSize = new Size(556, 374);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            Name = "DesignGroupNumbering";
            Text = "Design Group Numbering";
            ResumeLayout(false);
        }

        /// <summary>
        /// The name is the text plus "Button", so "Save" gives "SaveButton". Every button is 75 by
        /// 25 pixels.
        /// </summary>
        private void AddButton(string text, int x, int y, EventHandler click)
        {
            Button button = new Button();
            button.Name = text + "Button";
            button.Text = text;
            button.Location = new Point(x, y);
            button.Size = new Size(75, 25);
            button.Click += click;
            Controls.Add(button);
        }

        /// <summary>
        /// The label sits 3 pixels lower than its box so the text lines up. The box takes the name
        /// passed in, not the label text.
        /// </summary>
        private TextBox AddTextBox(string label, string name, int y, string text)
        {
            Label caption = new Label();
            caption.Text = label;
            caption.Location = new Point(8, y + 3);
            caption.Size = new Size(120, 20);
            Controls.Add(caption);

            TextBox textBox = new TextBox();
            textBox.Name = name;
            textBox.Text = text;
            textBox.Location = new Point(136, y);
            textBox.Size = new Size(160, 20);
            Controls.Add(textBox);
            return textBox;
        }

        /// <summary>
        /// All check boxes share the row at y 272. The name is the visible text, so changing the
        /// text changes the name.
        /// </summary>
        private CheckBox AddCheckBox(string text, int x)
        {
            CheckBox checkBox = new CheckBox();
            checkBox.Name = text;
            checkBox.Text = text;
            checkBox.Location = new Point(x, 272);
            checkBox.Size = new Size(156, 24);
            Controls.Add(checkBox);
            return checkBox;
        }

        // The grid allows no new rows, so an empty row is added here.
        private void AddClick(object sender, EventArgs e)
        {
            // The new row takes the table's column defaults; the tests see DBNull in its Filter
            // cell.
            ChangeRows(() => settingsTable.Rows.Add(settingsTable.NewRow()));
        }

        // Mono's DataGrid fails on the first row added to an empty table that allows no new rows, so
        // the grid lets go of the table while its rows change.
        private void ChangeRows(Action change)
        {
            settingsGrid.DataSource = null;
            change();
            settingsGrid.DataSource = settingsTable;
        }

        private void MoveCurrentRow(int step)
        {
            // CurrentRowIndex is -1 when no row is current. The bounds check stops moves off
            // either end: Down on the last of 3 rows gives destination 3, which is not below 3, so
            // nothing happens.
            int row = settingsGrid.CurrentRowIndex;
            int destination = row + step;
            if (row < 0 || destination < 0 || destination >= settingsTable.DefaultView.Count)
                return;
            control.SwapRow(settingsTable, row, destination);
            // The current row follows the moved row, so repeated clicks keep moving the same
            // entry.
            settingsGrid.CurrentRowIndex = destination;
        }

        private void LoadClick(object sender, EventArgs e)
        {
            // Properties cannot be passed by ref, so the field values go through locals that
            // LoadSettings may overwrite, and are written back after it returns.
            string lengthTolerance = lengthToleranceBox.Text;
            string separator = separatorBox.Text;
            bool numberWithLetters = lettersBox.Checked;
            bool compareUDA = compareUDABox.Checked;
            bool renumberAll = renumberAllBox.Checked;
            ChangeRows(() => control.LoadSettings(attributesFolder, settingsNameBox.Text, settingsTable, ref lengthTolerance, ref separator,
                ref numberWithLetters, ref compareUDA, ref renumberAll));
            lengthToleranceBox.Text = lengthTolerance;
            separatorBox.Text = separator;
            lettersBox.Checked = numberWithLetters;
            compareUDABox.Checked = compareUDA;
            renumberAllBox.Checked = renumberAll;
        }

        private void SaveClick(object sender, EventArgs e)
        {
            // SaveSettings reports failure only by returning false; the form then shows a message
            // and nothing else.
            if (!control.SaveSettings(attributesFolder, settingsNameBox.Text, settingsTable, lengthToleranceBox.Text, separatorBox.Text,
                lettersBox.Checked, compareUDABox.Checked, renumberAllBox.Checked))
            {
                MessageBox.Show("The settings could not be saved in " + attributesFolder, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        private void NumberClick(object sender, EventArgs e)
        {
            // The tolerance is read with a point, as the settings file keeps it.
            double lengthTolerance;
            // "2.5" parses to 2.5. "2,5" is rejected, because NumberStyles.Float allows no
            // thousands separator and the invariant culture's decimal sign is a point. The message
            // is shown before any progress window opens.
            if (!double.TryParse(lengthToleranceBox.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out lengthTolerance))
            {
                MessageBox.Show("The length tolerance must be a number, such as 2.5", Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            ProgressBarWindow = new ProgressForm();
            // Show(this) makes the progress window owned by this form.
            ProgressBarWindow.Show(this);
            try
            {
                // Grouping runs first and numbering second, on the same table and check-box
                // values. An exception from either still closes the progress window in finally
                // before it passes on.
                control.GroupSelectedParts(settingsTable, renumberAllBox.Checked, compareUDABox.Checked);
                control.PerformNumbering(settingsTable, lengthTolerance, separatorBox.Text, lettersBox.Checked, compareUDABox.Checked,
                    renumberAllBox.Checked);
            }
            finally
            {
                ProgressBarWindow.Close();
            }
        }
    }
}
