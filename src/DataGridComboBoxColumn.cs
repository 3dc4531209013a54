/*
 * Paints each cell's value as plain text and edits it through one hidden ComboBox bound to a
 * source table. Edit moves the box over the cell and selects the entry whose shown text equals the
 * cell value. Commit writes the picked row's ValueMember value back through the CurrencyManager,
 * then calls Abort to hide the box. The editing flag, shared by these three methods, keeps a
 * commit after a read-only or off-screen edit from writing anything.
 */
using System;
using System.Data;
using System.Drawing;
using System.Windows.Forms;

namespace DesignGroupNumbering
{
    /// <summary>
    /// A grid column whose cells show their value and edit through a ComboBox filled from a source
    /// table. The item picked is written into the cell when the grid commits the edit.
    /// </summary>
    public class DataGridComboBoxColumn : DataGridColumnStyle
    {
        /// <summary>
        /// One box serves every row of the column; Edit moves it to whichever cell is being edited.
        /// </summary>
        private readonly ComboBox comboBox = new ComboBox();
        private readonly DataGrid dataGrid;
        /// <summary>
        /// True only from an Edit on a writable, visible cell until the next Commit or Abort.
        /// </summary>
        private bool editing;

        public DataGridComboBoxColumn(string columnName, DataTable sourceTable, string displayMember, string valueMember, DataGrid dataGrid)
        {
            MappingName = columnName;
            HeaderText = columnName;
            this.dataGrid = dataGrid;
            // DropDownList allows no typed text, so a selection is always one of the source rows,
            // or none (index -1).
            comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox.Visible = false;
            // The box is a child of the grid, which is where the tests find it, and it stays
            // hidden until Edit shows it.
            dataGrid.Controls.Add(comboBox);
            comboBox.DataSource = sourceTable;
            comboBox.DisplayMember = displayMember;
            comboBox.ValueMember = valueMember;
        }

        protected override void Edit(CurrencyManager source, int rowNum, Rectangle bounds, bool readOnly, string displayText, bool cellIsVisible)
        {
            comboBox.Bounds = bounds;
            // FindStringExact matches on shown text. A cell holding "Beams" selects the row that
            // shows "Beams", and a value with no matching text gives -1, so nothing is selected.
            comboBox.SelectedIndex = comboBox.FindStringExact(Convert.ToString(GetColumnValueAtRow(source, rowNum)));
            editing = !readOnly && cellIsVisible;
            comboBox.Visible = editing;
            if (editing)
                comboBox.Focus();
        }

        protected override bool Commit(CurrencyManager dataSource, int rowNum)
        {
            // With nothing picked, nothing is written. SelectedValue is the ValueMember column,
            // which may differ from the text shown.
            if (editing && comboBox.SelectedIndex >= 0)
                SetColumnValueAtRow(dataSource, rowNum, comboBox.SelectedValue);
            // Abort clears the flag and hides the box, and true is returned even when nothing was
            // written.
            Abort(rowNum);
            return true;
        }

        protected override void Abort(int rowNum)
        {
            editing = false;
            comboBox.Visible = false;
        }

        protected override void Paint(Graphics g, Rectangle bounds, CurrencyManager source, int rowNum)
        {
            Paint(g, bounds, source, rowNum, false);
        }

        protected override void Paint(Graphics g, Rectangle bounds, CurrencyManager source, int rowNum, bool alignToRight)
        {
            // These overloads always paint white on black, whatever the grid's colours.
            Paint(g, bounds, source, rowNum, Brushes.White, Brushes.Black, alignToRight);
        }

        protected override void Paint(Graphics g, Rectangle bounds, CurrencyManager source, int rowNum, Brush backBrush, Brush foreBrush, bool alignToRight)
        {
            object value = GetColumnValueAtRow(source, rowNum);
            g.FillRectangle(backBrush, bounds);
            // A DBNull cell shows NullText. Any other cell shows its stored value, not the
            // ComboBox's display text for it.
            g.DrawString(value == DBNull.Value ? NullText : Convert.ToString(value), dataGrid.Font, foreBrush, bounds);
        }

        /// <summary>
        /// Rows take the ComboBox's height, so the box fits the cell it is placed over.
        /// </summary>
        protected override Size GetPreferredSize(Graphics g, object value)
        {
            return new Size(Width, comboBox.PreferredHeight);
        }

        protected override int GetMinimumHeight()
        {
            return comboBox.PreferredHeight;
        }

        protected override int GetPreferredHeight(Graphics g, object value)
        {
            return comboBox.PreferredHeight;
        }
    }
}
