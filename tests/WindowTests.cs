/*
 * Drives the main window through its named controls against a model written fresh for each test.
 * The constructor makes a temporary folder with an attributes subfolder, points the model variable
 * and the current directory at it, and clears the other environment variables the program reads.
 * Helpers write the tab-separated model lines that OpenModel reads and the key-tab-value .dgn
 * settings blocks that Load reads. Results are read back from the grid's table, the text boxes and
 * the ASSEMBLY_POS property of model objects. Parallel runs are turned off because the tests share
 * environment variables, the current directory and the one open model of the process.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using System.Windows.Forms;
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
            // The "N" format gives 32 hex digits without dashes. Each test gets a new folder, so
            // OpenModel.Get loads the model again instead of keeping the previous test's objects.
            folder = Path.Combine(Path.GetTempPath(), "dgn-" + Guid.NewGuid().ToString("N"));
            attributes = Path.Combine(folder, "attributes");
            Directory.CreateDirectory(attributes);
            // The stamp of the last numbering run is kept in the current folder.
            Environment.CurrentDirectory = folder;
            Environment.SetEnvironmentVariable(Model.FolderVariable, folder);
            // Each test starts with no system folder and without the variables named by
            // GetString(19182) and GetString(19450); the tests that need them set them.
            Environment.SetEnvironmentVariable(DGNControl.SystemFilesDirectoryEnvironmentVariable, null);
            Environment.SetEnvironmentVariable(StringResolver.GetString(19182), null);
            Environment.SetEnvironmentVariable(StringResolver.GetString(19450), null);
        }

        public void Dispose()
        {
            if (window != null)
                window.Dispose();
            // The current directory is moved out before the folder is deleted, since Windows will
            // not delete a folder that is a process's current directory.
            Environment.CurrentDirectory = Path.GetTempPath();
            Directory.Delete(folder, true);
            // File.Delete does not throw for a missing file, so tests that never write the filter
            // list need no check.
            File.Delete(FilterListFile);
        }

        private string FilterListFile
        {
            // Built by concatenation onto the folder path rather than Path.Combine, and deleted on
            // its own in Dispose.
            get { return folder + StringResolver.GetString(19032) + StringResolver.GetString(19027); }
        }

        /// <summary>
        /// The id is also the modification stamp, so part n has stamp n. Part(1, "F", "HEA200",
        /// 6000) gives "1\tBeam\t1\tF\tPROFILE=HEA200\t" then the key named by GetString(18893)
        /// with "=S235", then "\tLENGTH=6000".
        /// </summary>
        private static string Part(int id, string filter, string profile, double length, string material = "S235", string type = "Beam")
        {
            return id + "\t" + type + "\t" + id + "\t" + filter + "\tPROFILE=" + profile + "\t" + StringResolver.GetString(18893) + "=" + material + "\tLENGTH=" + length;
        }

        private void WriteModel(params string[] objects)
        {
            // The only *.model file in the folder, so it is the one OpenModel picks.
            File.WriteAllLines(Path.Combine(folder, "test.model"), objects);
        }

        private static string Options(string separator, string tolerance, bool letters = false, bool compareUDA = false, bool renumberAll = true)
        {
            // Booleans are written by bool.ToString, as "True" or "False". Load shows they are
            // read regardless of case.
            return "MarkGroupPrefix\t" + separator + "\nLengthTolerance\t" + tolerance + "\nNumberWithLetters\t" + letters +
                "\nCompareUDATags\t" + compareUDA + "\nRenumberAll\t" + renumberAll + "\n";
        }

        private static string Row(string filter, string prefix, string number, string color)
        {
            // Writes one settings block of four key lines followed by a blank line that ends the
            // block.
            return "ColourbyThis\t" + filter + "\n" + StringResolver.GetString(18616) + "\t" + prefix + "\n" +
                StringResolver.GetString(18606) + "\t" + number + "\nColor\t" + color + "\n\n";
        }

        private void Load(string options, params string[] rows)
        {
            // The settings name typed below is the file name without ".dgn". The window is opened
            // on first use only, so later calls reload into the same window.
            File.WriteAllText(Path.Combine(attributes, "test.dgn"), options + string.Concat(rows));
            if (window == null)
                Open();
            Find<TextBox>("SettingsName").Text = "test";
            Click("Load");
        }

        private DesignGroupNumbering Open()
        {
            window = new DesignGroupNumbering();
            window.Show();
            // Processes the messages queued by Show before the test goes on.
            Application.DoEvents();
            return window;
        }

        private T Find<T>(string name) where T : Control
        {
            // Single throws when no control or more than one has the name, so each lookup also
            // checks that the name is unique.
            return (T)window.Controls.Find(name, true).Single();
        }

        private void Click(string button)
        {
            Find<Button>(button + "Button").PerformClick();
            Application.DoEvents();
        }

        private DataTable Settings
        {
            // The grid's DataSource is the table the form edits, because ChangeRows always
            // reattaches settingsTable.
            get { return (DataTable)Find<DataGrid>("SettingsGrid").DataSource; }
        }

        private static string Mark(int id)
        {
            // GetUserProperty leaves the ref value alone when the property is missing, so an
            // object never marked gives null. A cleared mark reads as "".
            string mark = null;
            new Model().SelectModelObject(new Identifier(id)).GetUserProperty("ASSEMBLY_POS", ref mark);
            return mark;
        }

        [Fact]
        public void FilterColumnListsTheModelsFiltersAndTakesThePickedOne()
        {
            // The list file's lines become the filter choices in file order, not sorted.
            File.WriteAllLines(FilterListFile, new[] { "Piles", "Beams" });
            WriteModel();
            Open();
            Click("Add");
            DataGrid grid = Find<DataGrid>("SettingsGrid");
            ComboBox filters = grid.Controls.OfType<ComboBox>().First();
            Assert.Equal(new[] { "Piles", "Beams" }, filters.Items.Cast<DataRowView>().Select(r => r["filtername"]));

            // Entering cell (0,0) starts an edit of the Filter column. Picking index 1 and moving
            // to column 1 commits it, writing SelectedValue "Beams" into the row.
            grid.CurrentCell = new DataGridCell(0, 0);
            filters.SelectedIndex = 1;
            grid.CurrentCell = new DataGridCell(0, 1);
            Assert.Equal("Beams", Settings.Rows[0]["Filter"]);
        }
        [Fact]
        public void FilterListFromTheFoldersIsSortedWithoutDuplicates()
        {
            string system = Path.Combine(folder, "system");
            Directory.CreateDirectory(system);
            // The same filter file exists in both folders but is listed once, as its name without
            // the GetString(19128) ending.
            string filterFile = StringResolver.GetString(19121) + StringResolver.GetString(19128);
            File.WriteAllText(Path.Combine(attributes, filterFile), "");
            File.WriteAllText(Path.Combine(system, filterFile), "");
            Environment.SetEnvironmentVariable(DGNControl.SystemFilesDirectoryEnvironmentVariable, system);
            WriteModel();
            Open();
            ComboBox filters = Find<DataGrid>("SettingsGrid").Controls.OfType<ComboBox>().First();
            Assert.Equal(new[] { StringResolver.GetString(19121) }, filters.Items.Cast<DataRowView>().Select(r => r["filtername"]));
        }

        [Fact]
        public void AddUpAndDownMoveRowsWithTheCurrentRow()
        {
            WriteModel();
            // Two loaded rows plus Add give three, and the added row's Filter is DBNull.
            Load(Options("-", "0"), Row("A", "a", "1", "TRUE"), Row("B", "b", "1", "FALSE"));
            Click("Add");
            Assert.Equal(3, Settings.Rows.Count);

            DataGrid grid = Find<DataGrid>("SettingsGrid");
            grid.CurrentRowIndex = 0;
            // Down from row 0 swaps whole rows, so B's Prefix and Color move with its Filter, and
            // the current row becomes 1.
            Click("Down");
            Assert.Equal(new object[] { "B", "A", DBNull.Value }, Settings.Rows.Cast<DataRow>().Select(r => r["Filter"]));
            Assert.Equal(new object[] { "b", "FALSE" }, new[] { Settings.Rows[0]["Prefix"], Settings.Rows[0]["Color"] });
            Assert.Equal(1, grid.CurrentRowIndex);
            Click("Up");
            Assert.Equal("A", Settings.Rows[0]["Filter"]);
            Assert.Equal(0, grid.CurrentRowIndex);
        }

        [Fact]
        public void LoadFillsTheFieldsAndRows()
        {
            WriteModel();
            // The file's "2,5" is shown as "2.5" and its colour "true" as "TRUE", so Load rewrites
            // both.
            Load(Options("/", "2,5", letters: true, compareUDA: true, renumberAll: false), Row("Piles", "P", "10", "true"));
            Assert.Equal("/", Find<TextBox>("NumberSeparator").Text);
            Assert.Equal("2.5", Find<TextBox>("LengthTolerance").Text);
            Assert.True(Find<CheckBox>("Number with letters").Checked);
            Assert.True(Find<CheckBox>("Compare UDAs").Checked);
            Assert.False(Find<CheckBox>("Renumber all").Checked);
            Assert.Equal(new object[] { "Piles", "P", "10", "TRUE" }, Settings.Rows[0].ItemArray);
        }

        [Fact]
        public void SettingsBlockWithAKeyMissingIsDropped()
        {
            WriteModel();
            string noNumber = "ColourbyThis\tA\n" + StringResolver.GetString(18616) + "\ta\nColor\tTRUE\n\n";
            // The first block has no number key, so the whole block is dropped and only B's row is
            // loaded.
            Load(Options("-", "0"), noNumber, Row("B", "b", "2", "FALSE"));
            Assert.Equal(new object[] { "B", "b", "2", "FALSE" }, Settings.Rows.Cast<DataRow>().Single().ItemArray);
        }

        [Fact]
        public void SaveWritesTheSettingsFile()
        {
            WriteModel();
            Load(Options("/", "2,5", letters: true), Row("Piles", "P", "10", "TRUE"));
            Find<TextBox>("SettingsName").Text = "saved";
            Click("Save");
            // Options come first, then each row, with booleans in upper case. The final "" shows
            // the file ends with the blank line that closes the last block.
            Assert.Equal(new[]
            {
                StringResolver.GetString(18595) + "saved", StringResolver.GetString(18576) + "/", StringResolver.GetString(18562) + "2.5",
                StringResolver.GetString(18668) + "TRUE", StringResolver.GetString(18649) + "FALSE", StringResolver.GetString(18638) + "TRUE",
                StringResolver.GetString(20284) + "Piles", StringResolver.GetString(20274) + "P", StringResolver.GetString(20257) + "10",
                StringResolver.GetString(20247) + "TRUE", ""
            }, File.ReadAllLines(Path.Combine(attributes, "saved.dgn")));
        }

        [Fact]
        public void NumberGroupsTheFilteredPartsAndClearsEveryOtherMark()
        {
            // With tolerance 2, parts 1 and 2 (6000 and 6001) share B-1 and part 3 (3000) gets
            // B-2. The S355 PolyBeam gets B-3 and the IPE300 ContourPlate B-4. Part 6 is under
            // filter G, which has no row, and object 7 is of type Grid; both lose their OLD mark.
            WriteModel(Part(1, "F", "HEA200", 6000), Part(2, "F", "HEA200", 6001), Part(3, "F", "HEA200", 3000),
                Part(4, "F", "IPE300", 6000, type: "ContourPlate"), Part(5, "F", "HEA200", 6000, "S355", "PolyBeam"),
                Part(6, "G", "HEA200", 6000) + "\tASSEMBLY_POS=OLD", "7\tGrid\t7\tF\tASSEMBLY_POS=OLD");
            Load(Options("-", "2"), Row("F", "B", "1", "TRUE"));
            Click("Number");
            Assert.Equal(new[] { "B-1", "B-1", "B-2", "B-4", "B-3", "", "" }, Enumerable.Range(1, 7).Select(Mark));
        }

        [Fact]
        public void LengthToleranceCountsOnlyWhereColorIsTrue()
        {
            WriteModel(Part(1, "F", "HEA200", 6000), Part(2, "F", "HEA200", 3000), Part(3, "G", "HEA200", 6000), Part(4, "G", "HEA200", 3000));
            // F's Color is FALSE, so its 6000 and 3000 parts share F1, while G's TRUE splits them
            // into G1 and G2. An empty separator joins prefix and number directly.
            Load(Options("", "0"), Row("F", "F", "1", "FALSE"), Row("G", "G", "1", "TRUE"));
            Click("Number");
            Assert.Equal(new[] { "F1", "F1", "G1", "G2" }, Enumerable.Range(1, 4).Select(Mark));

            DGNControl control = new DGNControl();
            // A difference of 2 at tolerance 2 is not different, but 2.5 is, and 0.0005 at
            // tolerance 0 still counts as the same length.
            Assert.False(control.CheckPartsLengthDifference(6000, 6002, 2));
            Assert.True(control.CheckPartsLengthDifference(6000, 6002.5, 2));
            Assert.False(control.CheckPartsLengthDifference(6000, 6000.0005, 0));
        }

        [Fact]
        public void CompareUDAsSplitsPartsWithOtherUDAs()
        {
            WriteModel(Part(1, "F", "HEA200", 6000) + "\tCONNECTION_TO_FOUNDATION=pinned", Part(2, "F", "HEA200", 6000) + "\tCONNECTION_TO_FOUNDATION=fixed");
            Load(Options("-", "0"), Row("F", "B", "1", "TRUE"));
            Click("Number");
            // The parts differ only in a UDA, which counts only once Compare UDAs is checked.
            Assert.Equal(new[] { "B-1", "B-1" }, new[] { Mark(1), Mark(2) });
            Find<CheckBox>("Compare UDAs").Checked = true;
            Click("Number");
            Assert.Equal(new[] { "B-1", "B-2" }, new[] { Mark(1), Mark(2) });
        }

        [Fact]
        public void LettersFollowTheNumberingOption()
        {
            // Of "A1B2C", only A, B and C appear in the marks.
            Environment.SetEnvironmentVariable(StringResolver.GetString(19182), "A1B2C");
            WriteModel(Part(1, "F", "HEA200", 6000), Part(2, "F", "IPE300", 6000), Part(3, "F", "IPE400", 6000), Part(4, "F", "IPE500", 6000), Part(5, "G", "HEA200", 6000));
            Load(Options("-", "0", letters: true), Row("F", "B", "1", "TRUE"), Row("G", "C", "", "TRUE"));
            Click("Number");
            // With three letters, 1 to 3 give A to C and 4 gives AA. Row G's empty start number
            // still begins at A.
            Assert.Equal(new[] { "B-A", "B-B", "B-C", "B-AA", "C-A" }, Enumerable.Range(1, 5).Select(Mark));

            DGNControl control = new DGNControl();
            control.LoadValidCharsForNumbering();
            // The same sequence continues: 6 gives AC and 7 gives BA, while 0 gives "".
            Assert.Equal(new[] { "AC", "BA", "" }, new[] { control.ConvertStartNumberToChars(6), control.ConvertStartNumberToChars(7), control.ConvertStartNumberToChars(0) });
        }

        [Fact]
        public void WithoutRenumberAllOnlyPartsChangedSinceTheLastRunAreNumbered()
        {
            WriteModel(Part(1, "F", "HEA200", 6000), Part(2, "F", "IPE300", 6000), Part(3, "F", "IPE400", 6000));
            Load(Options("-", "0"), Row("F", "B", "1", "TRUE"));
            Click("Number");
            Assert.Equal(new[] { "B-1", "B-2", "B-3" }, Enumerable.Range(1, 3).Select(Mark));

            // SetUserProperty gives objects 3 and 2 new stamps, later than the stamp kept from the
            // first run.
            new Model().SelectModelObject(new Identifier(3)).SetUserProperty("PROFILE", "HEA100");
            // A change that leaves profile, material and length alone still gets a real mark back.
            new Model().SelectModelObject(new Identifier(2)).SetUserProperty("COMMENT", "checked");
            Find<CheckBox>("Renumber all").Checked = false;
            Click("Number");
            // Part 1, unchanged since the first run, keeps B-1, while the two changed parts are
            // numbered again.
            Assert.Equal(new[] { "B-1", "B-2", "B-1" }, Enumerable.Range(1, 3).Select(Mark));
        }

        [Fact]
        public void ReportRunsTheMacroOfTheEnvironment()
        {
            WriteModel();
            Open();
            TextWriter output = Console.Out;
            StringWriter printed = new StringWriter();
            // Standard output is captured so the macro names the Report button runs can be read.
            // It is restored in finally so later tests print normally.
            Console.SetOut(printed);
            try
            {
                Click("Report");
                Environment.SetEnvironmentVariable(StringResolver.GetString(19450), "usimp");
                Click("Report");
            }
            finally
            {
                Console.SetOut(output);
            }
            // The first click runs with the variable named by GetString(19450) unset and the
            // second with "usimp", giving two different macro names.
            Assert.Equal(new[] { StringResolver.GetString(20329), StringResolver.GetString(20231) }, printed.ToString().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
