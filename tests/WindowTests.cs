using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using DesignGroupNumbering;
using Tekla.Structures;
using Tekla.Structures.Model;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DesignGroupNumbering.Tests
{
    // Each test opens a stand-in model of its own and drives the main window as a user would.
    public class WindowTests : IDisposable
    {
        private readonly string folder;
        private readonly string attributes;
        private DesignGroupNumbering window;

        public WindowTests()
        {
            folder = Path.Combine(Path.GetTempPath(), "dgn-" + Guid.NewGuid().ToString("N"));
            attributes = Path.Combine(folder, "attributes");
            Directory.CreateDirectory(attributes);
            // The stamp of the last numbering run is kept in the current folder.
            Environment.CurrentDirectory = folder;
            Environment.SetEnvironmentVariable(Model.FolderVariable, folder);
            Environment.SetEnvironmentVariable(DGNControl.SystemFilesDirectoryEnvironmentVariable, null);
            Environment.SetEnvironmentVariable(StringResolver.GetString(19182), null);
            Environment.SetEnvironmentVariable(StringResolver.GetString(19450), null);
        }

        public void Dispose()
        {
            if (window != null)
                window.Dispose();
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(folder, true);
            File.Delete(FilterListFile);
        }

        private string FilterListFile
        {
            get { return folder + StringResolver.GetString(19032) + StringResolver.GetString(19027); }
        }

        private static string Part(int id, string filter, string profile, double length, string material = "S235", string type = "Beam")
        {
            return id + "\t" + type + "\t" + id + "\t" + filter + "\tPROFILE=" + profile + "\t" + StringResolver.GetString(18893) + "=" + material + "\tLENGTH=" + length;
        }

        private void WriteModel(params string[] objects)
        {
            File.WriteAllLines(Path.Combine(folder, "test.model"), objects);
        }

        private static string Row(string filter, string prefix, string number, string color)
        {
            return "ColourbyThis\t" + filter + "\n" + StringResolver.GetString(18616) + "\t" + prefix + "\n" +
                StringResolver.GetString(18606) + "\t" + number + "\nColor\t" + color + "\n\n";
        }

        private void WriteSettings(string name, string options, params string[] rows)
        {
            File.WriteAllText(Path.Combine(attributes, name + ".dgn"), options + string.Concat(rows));
        }

        private DesignGroupNumbering Open()
        {
            window = new DesignGroupNumbering();
            window.Show();
            Application.DoEvents();
            return window;
        }

        private T Find<T>(string name) where T : Control
        {
            return (T)window.Controls.Find(name, true).Single();
        }

        private void Click(string button)
        {
            Find<Button>(button + "Button").PerformClick();
            Application.DoEvents();
        }

        private void LoadSettings(string name)
        {
            Find<TextBox>("SettingsName").Text = name;
            Click("Load");
        }

        private DataTable Settings
        {
            get { return (DataTable)Find<DataGrid>("SettingsGrid").DataSource; }
        }

        private static string Mark(int id)
        {
            string mark = null;
            new Model().SelectModelObject(new Identifier(id)).GetUserProperty("ASSEMBLY_POS", ref mark);
            return mark;
        }

        [Fact]
        public void FilterColumnListsTheModelsFiltersAndTakesThePickedOne()
        {
            File.WriteAllLines(FilterListFile, new[] { "Piles", "Beams" });
            WriteModel();
            Open();
            Click("Add");
            DataGrid grid = Find<DataGrid>("SettingsGrid");
            ComboBox filters = grid.Controls.OfType<ComboBox>().First();
            Assert.Equal(new[] { "Piles", "Beams" }, filters.Items.Cast<DataRowView>().Select(r => r["filtername"]));

            grid.CurrentCell = new DataGridCell(0, 0);
            filters.SelectedIndex = 1;
            grid.CurrentCell = new DataGridCell(0, 1);
            Assert.Equal("Beams", Settings.Rows[0]["Filter"]);
        }
    }
}
