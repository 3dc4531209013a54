/*
 * Numbers structural parts in the open Tekla Structures model by writing a mark to each part's
 * ASSEMBLY_POS user attribute. A settings table drives it: each row gives a selection filter, a
 * prefix, a start number and a Color flag that turns on length comparison. FormatSettingsTable and
 * CreateSettingsTable build the combo lookups and bind the grid. LoadSettings and SaveSettings
 * move the table to and from a tab-separated file, and LoadValidCharsForNumbering fills the
 * alphabet used for lettered marks. A run calls GroupSelectedParts first, which collects every
 * filter's parts into a sorted view and, for modified-only runs, the objects changed since the
 * stamp saved last time; PerformNumbering then writes the marks, clears marks outside the filters
 * and saves a new stamp. Parts that share profile, material and, when enabled, length and four
 * user attributes share a number, and each new profile moves the counter on.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Windows.Forms;


using Tekla.Structures.Model.Operations;
using Tekla.Structures.Model;
using Tekla.Structures;
using Tekla.Structures.Catalogs;
using Tekla.Structures.Model.History;
using System.Data;

namespace DesignGroupNumbering
{
    /// <summary>
    /// One instance carries a whole numbering session. It holds the lookup tables and filter names
    /// built by FormatSettingsTable, the parts view and object enumerators filled by
    /// GroupSelectedParts, and the letter alphabet from LoadValidCharsForNumbering. Those calls
    /// must come before the methods that read their fields, and SetMainForm must come before any
    /// method that advances the progress bar.
    /// </summary>
    public class DGNControl
    {
        public const string SystemFilesDirectoryEnvironmentVariable = "XS_SYSTEM";
        /// <summary>
        /// Model connection opened in the constructor; every selection, attribute read and
        /// attribute write in this class goes through it, and TSConnection reports whether it can
        /// be used.
        /// </summary>
        protected Model m_TSModel = null;
        /// <summary>
        /// Sorted view over partsTable, created by GroupSelectedParts; both numbering methods and
        /// RemoveMarkForObjectsNotInFilters walk it in its sort order, so GroupSelectedParts has to
        /// run before them.
        /// </summary>
        protected DataView m_PartsDataView = null;
        /// <summary>
        /// One-column table of filter names taken from FilterList; it supplies the choices of the
        /// Filter combo column built in CreateSettingsTable.
        /// </summary>
        private DataTable colourTable = null;
        /// <summary>
        /// Two rows, FALSE and TRUE taken from boolList, that supply the choices of the Color combo
        /// column; a settings row whose Color is TRUE switches on length comparison during
        /// numbering.
        /// </summary>
        private DataTable simpleNumberTable = null;
        /// <summary>
        /// Parts collected by GroupSelectedParts, one row per part for each settings row whose
        /// filter selects it; CreatePartsTable replaces it with an empty table on every run.
        /// </summary>
        private DataTable partsTable = null;
        /// <summary>
        /// Filter names loaded by InitializeFilterList: in file order when they come from the saved
        /// list file, sorted and without duplicates when they come from the filter directories.
        /// </summary>
        private string[] FilterList = null;
        /// <summary>
        /// Index 1 holds TRUE and is the value that loaded options and the Color column are
        /// compared against, in upper case; index 0 holds FALSE.
        /// </summary>
        private string[] boolList;
        /// <summary>
        /// Length differences below this are treated as exactly zero in CheckPartsLengthDifference,
        /// so tiny floating-point gaps never count as a change, even when the tolerance is 0.
        /// </summary>
        private const double _zero = 0.001;
        /// <summary>
        /// Set only by InitializeFilterList; PerformNumbering and GroupSelectedParts read its
        /// ModelPath, so FormatSettingsTable has to run before them.
        /// </summary>
        private ModelInfo modelInfo;

        /// <summary>
        /// Owner form whose ProgressBarWindow is advanced throughout grouping and numbering; it
        /// stays null until SetMainForm is called.
        /// </summary>
        private DesignGroupNumbering MainForm;
        /// <summary>
        /// Every object in the model, fetched by GroupSelectedParts, which only reads its size;
        /// RemoveMarkForObjectsNotInFilters later walks it to clear marks.
        /// </summary>
        private ModelObjectEnumerator _AllModelSelectedObjects;
        /// <summary>
        /// Objects reported as modified since the stamp read by GroupSelectedParts. It is assigned
        /// only when a run does not renumber all, and it is reset and scanned again for each part
        /// it is checked against.
        /// </summary>
        private ModelObjectEnumerator _AllModifiedObjects;
        /// <summary>
        /// Size of _AllModifiedObjects. Below 1, modified-only numbering returns at once and
        /// GroupSelectedParts places no placeholder marks.
        /// </summary>
        private int _CountModifiedObjects;
        /// <summary>
        /// Alphabet for lettered marks, filled by LoadValidCharsForNumbering.
        /// ConvertStartNumberToChars divides by its length, so it must be loaded and non-empty
        /// before letters are used.
        /// </summary>
        private char[] _NumberStringIdentifierValidChars;
        /// <summary>
        /// Directories searched for filter files; FormatSettingsTable stores them and GetFilterList
        /// reads them.
        /// </summary>
        private List<string> filtersDirFiles;

        // Add more supported environments when available e.g. uk, etc
        protected string[] _SupportedEnv = { "usimp", "usmet", "others" };
        /// <summary>
        /// others is the first member and so the default, which means _CountryEnv stays others
        /// until GetCountryEnvironment finds a match.
        /// </summary>
        public enum CountryEnvironment { others, usimp, usmet };
        protected CountryEnvironment _CountryEnv;

        /// <summary>
        /// Last error text captured by SearchForModelObjectTemplateFiles or CreateDGNReport; each
        /// new error overwrites it.
        /// </summary>
        public string _ErrorMessage;

        /// <summary>
        /// Only the model connection and the boolean list are set here; the tables, filter list,
        /// alphabet and main form come from later calls.
        /// </summary>
        public DGNControl()
        {
            m_TSModel = new Model();
            boolList = new string[] { "FALSE", "TRUE" };
        }

        public void SetMainForm(DesignGroupNumbering mainForm)
        {
            MainForm = mainForm;
        }

        /// <summary>
        /// Checks three things in order: that the model object exists, that the connection is live,
        /// and that an open model has a non-empty name. It stops at the first failure with an error
        /// box and returns false; true means all three passed.
        /// </summary>
        public bool TSConnection()
        {
            bool bResult = true;
            if (m_TSModel == null)
            {
                System.Windows.Forms.MessageBox.Show(
                    "The external application is not initialized correctly." + Environment.NewLine +
                    "Please contact your support representative.", System.Windows.Forms.Application.ProductName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                bResult = false;
            }
            else if (!(m_TSModel.GetConnectionStatus()))
            {
                System.Windows.Forms.MessageBox.Show(
                    "Could not connect to running Tekla Structures" + Environment.NewLine +
                    "Please start a new session then try again", System.Windows.Forms.Application.ProductName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                bResult = false;
            }
            else if (m_TSModel.GetInfo().ModelName.Length == 0)
            {
                System.Windows.Forms.MessageBox.Show(
                    "There is no open model in Tekla Structures" + Environment.NewLine +
                    "Please open a model then run the tool again", System.Windows.Forms.Application.ProductName, System.Windows.Forms.MessageBoxButtons.OK, System.Windows.Forms.MessageBoxIcon.Error);
                bResult = false;
            }

            return bResult;
        }

        /// <summary>
        /// Reads an advanced option and sets _CountryEnv from the first entry of _SupportedEnv that
        /// occurs inside its value. If the option cannot be read, is empty or contains none of the
        /// entries, _CountryEnv keeps its previous value.
        /// </summary>
        protected void GetCountryEnvironment()
        {
            string envValue = "";
            if (!Tekla.Structures.TeklaStructuresSettings.GetAdvancedOption(StringResolver.GetString(19450), ref envValue) || envValue.Length <= 0)
                return;

            // Support 'usimp', 'usmet' or 'others'
            for (int i = 0; i < _SupportedEnv.Length; i++)
            {
                string _envvalue = _SupportedEnv[i];
                // Contains is a substring test, so the order of _SupportedEnv settles ties: a
                // value holding both usimp and usmet resolves to usimp. A value holding only
                // others resolves to others.
                if (envValue.Contains(_envvalue))
                {
                    if (_envvalue.ToUpper() == CountryEnvironment.usimp.ToString().ToUpper())
                    {
                        _CountryEnv = CountryEnvironment.usimp;
                        return;
                    }
                    if (_envvalue.ToUpper() == CountryEnvironment.usmet.ToString().ToUpper())
                    {
                        _CountryEnv = CountryEnvironment.usmet;
                        return;
                    }
                    _CountryEnv = CountryEnvironment.others;
                    return;
                }
            }
        }

        /// <summary>
        /// Builds the two lookup tables behind the grid's combo columns and replaces the caller's
        /// table with a new, empty settings table of four columns. The filter names come from
        /// InitializeFilterList, and the method always returns true.
        /// </summary>
        public bool FormatSettingsTable(ref DataTable DGNSettingsTable, List<string> filtersDirectories)
        {
            // Stored before InitializeFilterList runs, because GetFilterList reads it when no
            // saved filter list file exists.
            this.filtersDirFiles = filtersDirectories;
            colourTable = new DataTable("colourTable");
            simpleNumberTable = new DataTable("simpleNumberTable");

            // Create new DataRow objects and add to DataTable.
            DataRow row;
            DataRow row2;
            DataColumn colName = new DataColumn("filtername", Type.GetType("System.String"));
            DataColumn colPrefix = new DataColumn("simplenumber", Type.GetType("System.String"));
            colourTable.Columns.Add(colName);
            simpleNumberTable.Columns.Add(colPrefix);

            //initialize filter settings
            InitializeFilterList(ref FilterList);

            // One lookup row per filter name, so the Filter combo offers exactly the names in
            // FilterList and in the same order.
            foreach (string filterSetting in FilterList)
            {
                row = colourTable.NewRow();
                row["filtername"] = filterSetting;
                colourTable.Rows.Add(row);
            }

            foreach (string identifier in boolList)
            {
                row2 = simpleNumberTable.NewRow();
                row2["simplenumber"] = identifier;
                simpleNumberTable.Rows.Add(row2);
            }

            // Create new DataTable.
            DGNSettingsTable = new DataTable("DGNsettings");

            // Declare DataColumn variables.
            DataColumn filtercol = new DataColumn("Filter", Type.GetType("System.String"));
            // All four columns are strings: Number is parsed to an integer only when numbering
            // runs, and Color holds the text TRUE or FALSE.
            DataColumn prefixcol = new DataColumn("Prefix", Type.GetType("System.String"));
            DataColumn numbercol = new DataColumn("Number", Type.GetType("System.String"));
            DataColumn colorcol = new DataColumn("Color", Type.GetType("System.String"));

            // Add Columns to the DataTable.
            DGNSettingsTable.Columns.Add(filtercol);
            DGNSettingsTable.Columns.Add(prefixcol);
            DGNSettingsTable.Columns.Add(numbercol);
            DGNSettingsTable.Columns.Add(colorcol);

            return true;
        }

        /// <summary>
        /// Fills filterList from a file under the model folder if that file exists, one line per
        /// name, kept as read. Otherwise it gathers file names from the filter directories, sorts
        /// them, removes one excluded name and drops duplicates. It also caches modelInfo, which
        /// the numbering run reads later.
        /// </summary>
        private void InitializeFilterList(ref string[] filterList)
        {
            ArrayList filters = new ArrayList();
            this.modelInfo = m_TSModel.GetInfo();
            string settingsPath = modelInfo.ModelPath + StringResolver.GetString(19032);

            // The path is the model folder joined with two fixed parts. When that file exists, its
            // lines replace the directory search entirely, with no sorting or duplicate removal.
            if (File.Exists(settingsPath + StringResolver.GetString(19027)))
            {
                using (StreamReader reader = new StreamReader(settingsPath + StringResolver.GetString(19027)))
                {
                    while (!reader.EndOfStream)
                    {
                        string line = reader.ReadLine();
                        filters.Add(line);
                    }
                }
            }
            else
            {
                GetFilterList(ref filters);
                filters.Sort();
                for (int k = 0; k < filters.Count; k++)
                {
                    // Every entry equal to the excluded name is removed; k steps back after each
                    // removal so the entry that slides into slot k is checked as well.
                    if (filters[k].Equals(StringResolver.GetString(19015)))
                    {
                        filters.RemoveAt(k);
                        k--;
                    }
                }

                // The list is sorted, so duplicates are adjacent
                for (int i = filters.Count - 1; i > 0; i--)
                {
                    // Walking from the end means RemoveAt shifts only entries already checked.
                    // Example: a, b, b, c becomes a, b, c.
                    if (filters[i].Equals(filters[i - 1]))
                        filters.RemoveAt(i);
                }
            }

            // The ArrayList is copied into a plain string array; an empty search gives an empty
            // array, and the Filter combo then has no choices.
            filterList = new string[filters.Count];
            for (int k = 0; k < filters.Count; k++)
            {
                filterList[k] = filters[k] as string;
            }
        }

        /// <summary>
        /// Appends the stripped file names found in each directory of filtersDirFiles to
        /// filterList. isSuccess is reassigned for every directory, so the returned value reflects
        /// the last directory searched; with no directories it stays true.
        /// </summary>
        public bool GetFilterList(ref ArrayList filterList)
        {
            bool isSuccess = true;
            for (int i = 0; i < filtersDirFiles.Count; i++)
            {
                string[] foundFiles = null;
                // A missing directory yields false and a null array, which is why foundFiles is
                // read only inside this branch.
                if (isSuccess = SearchForModelObjectTemplateFiles(filtersDirFiles[i], StringResolver.GetString(19128), out foundFiles))
                {
                    if (foundFiles.Length > 0)
                    {
                        filterList.AddRange(foundFiles);
                    }
                }
            }
            return isSuccess;
        }

        /// <summary>
        /// Lists the files in one directory that match a fixed prefix joined to searchPattern, and
        /// returns their names with searchPattern removed. A missing directory returns false with
        /// foundFiles null. Only ApplicationException is caught here, so other IO exceptions reach
        /// the caller.
        /// </summary>
        private bool SearchForModelObjectTemplateFiles(string filterDirectory, string searchPattern, out string[] foundFiles)
        {
            bool isSuccess = true;
            foundFiles = null;
            try
            {
                if (Directory.Exists(filterDirectory))
                {
                    string[] files = Directory.GetFiles(filterDirectory, StringResolver.GetString(19121) + searchPattern);
                    foundFiles = new string[files.Length];
                    for (var itemCount = 0; itemCount < files.Length; ++itemCount)
                    {
                        string filename = new FileInfo(files[itemCount]).Name;
                        // FileInfo.Name has already dropped the directory part, and Replace
                        // removes every occurrence of searchPattern in the name, not only the
                        // trailing one.
                        filename = filename.Replace(searchPattern ,"");
                        foundFiles[itemCount] = filename;
                    }
                }
                else
                    isSuccess = false;

            }
            catch (System.ApplicationException aEx)
            {
                _ErrorMessage = aEx.Message;
                isSuccess = false;
            }
            return isSuccess;
        }

        /// <summary>
        /// Replaces partsTable with an empty table. GroupSelectedParts fills these columns, the
        /// numbering methods read them, and the sort string in GroupSelectedParts refers to them by
        /// these exact names.
        /// </summary>
        public void CreatePartsTable()
        {
            // Declare the DataTable and add DataColumn objects.
            partsTable = new DataTable("Parts Data");

            partsTable.Columns.Add("FilterName", typeof(System.String));
            partsTable.Columns.Add("Part ID", typeof(System.Int32));
            partsTable.Columns.Add("Profile Name", typeof(System.String));
            partsTable.Columns.Add("Length", typeof(System.Double));
            partsTable.Columns.Add("Material", typeof(System.String));
            partsTable.Columns.Add("Label", typeof(System.Int32));            
        }

        /// <summary>
        /// Binds the settings table to the grid through a single table style with four columns. The
        /// Filter and Color columns are combo boxes fed by the lookup tables from
        /// FormatSettingsTable, which therefore must run first. The method always returns true.
        /// </summary>
        public bool CreateSettingsTable(ref DataTable DGNSettingsTable, ref System.Windows.Forms.DataGrid GridSettings)
        {
            bool isSuccess = true;
            
            // The Filters Data Grid Style.
            DataGridTableStyle dataGridTableStyle = new DataGridTableStyle();
            // The WinForms DataGrid applies a table style only when MappingName equals the bound
            // table's name, and FormatSettingsTable names that table DGNsettings.
            dataGridTableStyle.MappingName = "DGNsettings";

            DataGridColumnStyle column1 = new DataGridComboBoxColumn("Filter", colourTable, "filtername", "filtername", GridSettings);
            column1.NullText = string.Empty;
            column1.Width = 176;
            dataGridTableStyle.GridColumnStyles.Add(column1);

            DataGridColumnStyle column2 = new DataGridTextBoxColumn();
            column2.HeaderText = "Prefix";
            column2.MappingName = "Prefix";
            column2.Width = 60;
            dataGridTableStyle.GridColumnStyles.Add(column2);

            DataGridColumnStyle column3 = new DataGridTextBoxColumn();
            column3.HeaderText = "Number";
            column3.MappingName = "Number";
            column3.Width = 90;
            dataGridTableStyle.GridColumnStyles.Add(column3);
            dataGridTableStyle.RowHeadersVisible = false;
            
            DataGridColumnStyle column4 = new DataGridComboBoxColumn("Color", simpleNumberTable, "simplenumber", "simplenumber", GridSettings);
            column4.Width = 110;
            dataGridTableStyle.GridColumnStyles.Add(column4);
                        
            GridSettings.TableStyles.Add(dataGridTableStyle);

            // With AllowNew off on the default view, the grid offers no blank new row, so rows
            // come only from code such as LoadSettings.
            DGNSettingsTable.DefaultView.AllowNew = false;
            GridSettings.DataSource = DGNSettingsTable;

            return isSuccess;
        }

        /// <summary>
        /// Exchanges the four cell values of the rows at positions Source and Destination. The view
        /// is new and unsorted, so positions follow table row order among current rows. The
        /// destination values are saved as strings first, so a null cell there comes back as an
        /// empty string in the source row.
        /// </summary>
        public void SwapRow(DataTable DGNSettingsTable, int Source, int Destination)
        {
            string[] values = new string[4];

            DataView DGNDataView = new DataView(DGNSettingsTable);

            DataRowView source = DGNDataView[Source];
            DataRowView destination = DGNDataView[Destination];

            values[0] = Convert.ToString(destination["Filter"]);
            values[1] = Convert.ToString(destination["Prefix"]);
            values[2] = Convert.ToString(destination["Number"]);
            values[3] = Convert.ToString(destination["Color"]);

            destination["Filter"] = source["Filter"];
            destination["Prefix"] = source["Prefix"];
            destination["Number"] = source["Number"];
            destination["Color"] = source["Color"];

            source["Filter"] = values[0];
            source["Prefix"] = values[1];
            source["Number"] = values[2];
            source["Color"] = values[3];
        }

        /// <summary>
        /// Fills _NumberStringIdentifierValidChars from an advanced option, keeping only its
        /// letters in order; for example, an option value A1B-C gives the alphabet ABC. When the
        /// option is missing or empty, a built-in default string is used as it stands, without that
        /// filtering.
        /// </summary>
        public void LoadValidCharsForNumbering()
        {
            string StringIdentifierValue = "";
            bool bSucceeded = Tekla.Structures.TeklaStructuresSettings.GetAdvancedOption(StringResolver.GetString(19182), ref StringIdentifierValue);

            if (!bSucceeded || StringIdentifierValue.Equals(string.Empty))
            {
                StringIdentifierValue = StringResolver.GetString(19139);
            }
            else
            {
                // Get only alphabet valid chars
                var numberString = new StringBuilder(StringIdentifierValue.Length);
                for (int i=0; i<StringIdentifierValue.Length; i++)
                {
                    if (Char.IsLetter(StringIdentifierValue[i]))
                        numberString.Append(StringIdentifierValue[i]);
                }
                // If the option holds no letters at all, the alphabet ends up empty, and
                // ConvertStartNumberToChars would then throw DivideByZeroException.
                StringIdentifierValue = numberString.ToString();
            }

            _NumberStringIdentifierValidChars = StringIdentifierValue.ToCharArray();
        }

        /// <summary>
        /// Turns a positive number into letters in bijective base N, where N is the alphabet size:
        /// there is no zero digit, so after the last single letter come two-letter marks. Each pass
        /// takes the last letter from the remainder and carries the quotient forward; a remainder
        /// of 0 stands for the alphabet's last letter and takes one from the carry. Zero or
        /// negative input returns an empty string.
        /// </summary>
        public string ConvertStartNumberToChars(int StartNumber)
        {           
            // Example:
            //  1    = 'A'
            //  26   = 'Z'
            //  27   = 'AA' (refers the mapping value of index 0 i.e.'A')
            //  28   = 'AB' (refers the mapping value of index 1 i.e.'B')
            if (StartNumber <= 0)
                return "";

                int startNumberRef = StartNumber;
                int rem = 0; int count = 0; int repeatCount = 0;

                StringBuilder result = new StringBuilder(10);
                do
                {
                    // Trace with a three-letter alphabet XYZ and StartNumber 6: 6/3 gives count 2
                    // and rem 0, so the letter is Z and count drops to 1. The next pass has 1/3
                    // with rem 1, giving X, so the result is XZ. In the same way, 4 gives XX and 3
                    // gives Z.
                    count = startNumberRef / _NumberStringIdentifierValidChars.Length;
                    rem = startNumberRef % _NumberStringIdentifierValidChars.Length;
                    if(rem==0)
                    {
                        repeatCount = _NumberStringIdentifierValidChars.Length;
                        count--;
                    }
                    else
                    {
                        repeatCount = rem;
                    }
                    if (repeatCount > 0)
                        result.Insert(0,_NumberStringIdentifierValidChars[repeatCount - 1]);

                    // Inserting at position 0 builds the string from its last letter backwards,
                    // and the loop ends once the carried count reaches zero.
                    startNumberRef = count; // now sort out 'A'repeats

                } while (startNumberRef > 0);


            return result.ToString();
        }

        /// <summary>
        /// Reads four user attributes from the model part into partData and records in each status
        /// field whether that read succeeded. The three string values are cleared first so a
        /// missing attribute reads as an empty string; FOUNDATION_PILE_LENGTH is read as an
        /// integer.
        /// </summary>
        public void GetPartUDAAttributes(Tekla.Structures.Model.Part part, ref PartData partData)
        {
            partData.comment2_UDA = "";
            partData.top_foundation_pile_UDA = "";
            partData.pile_bottom_diam_UDA = "";

            partData.comment2_Status = part.GetUserProperty("CONNECTION_TO_FOUNDATION", ref partData.comment2_UDA);
            partData.top_foundation_pile_Status = part.GetUserProperty("TOP_FOUNDATION_ELEVATION", ref partData.top_foundation_pile_UDA);
            partData.pile_bottom_diam_Status = part.GetUserProperty("FOUNDATION_PILE_BOTTOM_DIAMETER", ref partData.pile_bottom_diam_UDA);
            partData.dowellength_Status = part.GetUserProperty("FOUNDATION_PILE_LENGTH", ref partData.dowellength_UDA);
        }

        /// <summary>
        /// Returns true when two lengths differ by more than the tolerance. Differences under _zero
        /// count as 0, so with tolerance 0 a gap of 0.0005 returns false and a gap of 0.002 returns
        /// true; with a negative tolerance every pair differs, since even 0 exceeds it.
        /// </summary>
        public bool CheckPartsLengthDifference(double lengthPart1, double lengthPart2, double partLengthTolerence)
        {
            double lengthDifference = Math.Abs(lengthPart1 - lengthPart2);
            double difference = ((lengthDifference < _zero) ? (0d) : (lengthDifference));
            return difference > partLengthTolerence;
        }

        /// <summary>
        /// Compares the four attribute values in a fixed order and stops at the first mismatch. The
        /// status fields are not compared, so for the string attributes a failed read and an empty
        /// value look the same. Neither argument is modified.
        /// </summary>
        public bool ComparePartsUDAs(ref PartData partData1, ref PartData partData2)
        {
            bool result = partData1.comment2_UDA == partData2.comment2_UDA;
            if (result)
                result = partData1.top_foundation_pile_UDA == partData2.top_foundation_pile_UDA;
            if (result)
                result = partData1.pile_bottom_diam_UDA == partData2.pile_bottom_diam_UDA;
            if (result)
                result = partData1.dowellength_UDA == partData2.dowellength_UDA;
            return result;
        }

        /// <summary>
        /// Runs either the full or the modified-only numbering, then clears the marks of objects
        /// outside every filter, then stores the current modification stamp. GroupSelectedParts
        /// must run first with the same renumberAll value, since it builds the parts view and the
        /// modified set that both paths read.
        /// </summary>
        public void PerformNumbering(DataTable DGNSettingsTable, double lengthTolerance, string separator, bool numberWithLetters, bool compareUDA, bool renumberAll)
        {
            if (renumberAll)
            {
                //Renumber all
                PerformNumberingForAllObjects(DGNSettingsTable, lengthTolerance, separator, numberWithLetters, compareUDA);
            }
            else
            {
                //Renumber only modified objects
                PerformNumberingForModifiedObjects(DGNSettingsTable, lengthTolerance, separator, numberWithLetters, compareUDA);
            }
            RemoveMarkForObjectsNotInFilters();

            // The stamp is taken after numbering, so the next modified-only run reports the changes
            // made after this run, not the marks this run writes. The file is written only when the
            // model folder exists.
            ModificationStamp LocalModifiedStampDataFinal = ModelHistory.GetCurrentModificationStamp();
            
            if (!Directory.Exists(modelInfo.ModelPath))
            {
                return;
            }

            // The old stamp file is deleted before writing because OpenOrCreate does not truncate;
            // a shorter stamp written over a longer one would otherwise leave trailing digits of
            // the old value.
            if (File.Exists(StringResolver.GetString(18922)))
            {
                File.Delete(StringResolver.GetString(18922));
            }
            // The stamp is written as a single line; GroupSelectedParts reads the whole file back
            // and parses it as an integer.
            FileStream fs2 = new FileStream(StringResolver.GetString(18922), FileMode.OpenOrCreate, FileAccess.Write);
            StreamWriter writer = new StreamWriter(fs2);
            writer.WriteLine(LocalModifiedStampDataFinal.LocalStamp);
            writer.Close();
            fs2.Close();
        }

        /// <summary>
        /// Numbers every collected part, one settings row at a time, in the view's sort order,
        /// either reusing the number of an earlier matching part of the same row or advancing the
        /// counter. Example with Number 10 and Color FALSE: parts P1/M1, P1/M1, P1/M2, P2/M1
        /// (profile/material) get 10, 10, 11, 12. The second matches the first, the third differs
        /// in material, and the fourth starts a new profile.
        /// </summary>
        public void PerformNumberingForAllObjects(DataTable DGNSettingsTable, double lengthTolerance, string separator, bool numberWithLetters, bool compareUDA)
        {
            // A fresh default view keeps the settings in table row order. A part caught by two
            // rows' filters is numbered by each, and the later row's mark is the one left on it.
            DataView DGNDataView = new DataView(DGNSettingsTable);
            for (int j = 0; j < DGNDataView.Count; j++)
            { 
                string identifier = Convert.ToString((DGNDataView[j])["Prefix"]);
                string label = Convert.ToString((DGNDataView[j])["Number"]);
                // With letters and no Number given, numbering starts at 1, the first letter. If
                // TryParse fails, startNumber becomes 0, and ConvertStartNumberToChars returns an
                // empty string for 0.
                if (numberWithLetters && label == string.Empty) label = "1";
                int startNumber = 1;
                int.TryParse(label, out startNumber);
                List<PartData> partDataList = new List<PartData>();
                for (int i = 0; i < m_PartsDataView.Count; i++)
                {
                    MainForm.ProgressBarWindow.UpdateProgressBar();

                    DataRowView part = m_PartsDataView[i];
                    // Only parts collected under this row's filter are numbered here. The view is
                    // sorted by profile, material and then descending length, so parts with equal
                    // profile and material reach this loop next to each other.
                    if ((DGNDataView[j])["Filter"] == part["FilterName"])
                    {
                        int partID = Convert.ToInt32(part["Part ID"]);
                        Tekla.Structures.Model.Part modelPart =
                            m_TSModel.SelectModelObject(new Identifier(partID)) as Tekla.Structures.Model.Part;
                        // A collected ID that no longer selects a Part is skipped without using up
                        // a number.
                        if (modelPart == null)
                            continue;
                        // The attributes are read for every part, whether or not compareUDA is
                        // set, because all four are stored on the part further down.
                        PartData partData2 = new PartData();
                        GetPartUDAAttributes(modelPart, ref partData2);
                        partData2.partID = partID;
                        partData2.profile = Convert.ToString(part["Profile Name"]);
                        partData2.material = Convert.ToString(part["Material"]);
                        partData2.length = Convert.ToDouble(part["Length"]);
                        // startNumberTemp starts as the current counter but is used only when an
                        // earlier match is found; without a match the part takes startNumber,
                        // which may be incremented below.
                        int startNumberTemp = startNumber;
                        bool partFound = false;
                        if (partDataList.Count > 0)
                        {
                            bool newPart = true;
                            // Only the previous part is checked here: a change of profile always
                            // advances the counter and skips the search.
                            if (partData2.profile != partDataList[partDataList.Count - 1].profile)
                            {
                                startNumber++;
                                newPart = false;
                            }
                            //Modification: 25 Feb, 2017
                            //Check if this is Design Group numbering.
                            if (newPart && (DGNDataView[j])["Color"].ToString().ToUpper() == boolList[1].ToUpper() && CheckPartsLengthDifference(partData2.length,
                                partDataList[partDataList.Count - 1].length, lengthTolerance))
                            {
                                startNumber++;
                                newPart = false;
                            }

                            // Reaching the search means the profile matches the previous part and,
                            // when Color is TRUE, so does the length within tolerance. Example
                            // with Color TRUE and tolerance 10: lengths 6000, 5995 and 4000 of one
                            // profile and material get 1, 1 and 2, because 4000 differs from 5995
                            // by more than 10 and so advances the counter.
                            if (newPart)
                            {
                                // Walks all parts numbered so far for this row and takes the
                                // number of the first one with the same profile and material, the
                                // same length within tolerance when Color is TRUE, and equal
                                // attributes when compareUDA is set.
                                foreach (PartData partDataTemp in partDataList)
                                {
                                    if (partData2.profile != partDataTemp.profile ||
                                        partData2.material != partDataTemp.material)
                                        continue;

                                    //Modification: 25 Feb, 2017
                                    //Separate check for the Design group numbering i.e., Consider the part length.
                                    if ((DGNDataView[j])["Color"].ToString().ToUpper() == boolList[1].ToUpper() && CheckPartsLengthDifference(partData2.length,
                                        partDataTemp.length, lengthTolerance))
                                        continue;

                                    if (compareUDA)
                                    {
                                        // A foreach iteration variable cannot be passed by ref in
                                        // C#, so it is copied into a local first.
                                        PartData partData3 = partDataTemp;
                                        if (!ComparePartsUDAs(ref partData2, ref partData3))
                                        {
                                            continue;
                                        }
                                    }

                                    startNumberTemp = partDataTemp.startNumber;
                                    partFound = true;
                                    break;
                                }
                                // No earlier match means a new combination, so the counter moves
                                // on and this part starts a new number.
                                if (!partFound)
                                    startNumber++;
                            }
                        }
                        if (partFound)
                        {
                            partData2.startNumber = startNumberTemp;
                        }
                        else
                        {
                            partData2.startNumber = startNumber;
                        }

                        string partLabel = "";
                        if (numberWithLetters)
                        {
                            partLabel = identifier + separator + ConvertStartNumberToChars(partData2.startNumber);
                        }
                        else
                        {
                            partLabel = identifier + separator + Convert.ToString(partData2.startNumber);
                        }
                        // The list is rebuilt for each settings row, so numbers are never shared
                        // between filters; adding the part now lets later parts of the same row
                        // reuse its number.
                        partDataList.Add(partData2);
                        // Besides the mark, the part's profile, material, length, ID and four
                        // attribute values are stored as user attributes.
                        // PerformNumberingForModifiedObjects reads them back to tell whether a
                        // later change needs a new mark.
                        modelPart.SetUserProperty("ASSEMBLY_POS", partLabel);
                        modelPart.SetUserProperty("MARK", partData2.profile);
                        modelPart.SetUserProperty("MATERIAL", partData2.material);
                        modelPart.SetUserProperty("LENGTH", partData2.length);

                        modelPart.SetUserProperty("SERIES_PARTID", partData2.partID);
                        modelPart.SetUserProperty("SERIES_GROUNDBEAMCONNECTIONCOMMENT", partData2.comment2_UDA);
                        modelPart.SetUserProperty("SERIES_PILETOPELEVATION", partData2.top_foundation_pile_UDA);
                        modelPart.SetUserProperty("SERIES_PILEBOTTOMDIAMETER", partData2.pile_bottom_diam_UDA);
                        modelPart.SetUserProperty("SERIES_PILELENGTH", partData2.dowellength_UDA);
                    }
                }
            }
        }

        /// <summary>
        /// Numbers only the parts found in the modified set that GroupSelectedParts gathered, using
        /// the same counter rules as the full run. The count starts again from each row's Number
        /// and runs over that row's modified parts alone; parts left untouched are not counted or
        /// compared. A mark is written only when the part carries the placeholder or its stored
        /// data no longer matches.
        /// </summary>
        public void PerformNumberingForModifiedObjects(DataTable DGNSettingsTable, double lengthTolerance, string separator, bool numberWithLetters, bool compareUDA)
        {
            if (_CountModifiedObjects < 1)
                return;

            DataView DGNDataView = new DataView(DGNSettingsTable);
            for (int j = 0; j < DGNDataView.Count; j++)
            {
                List<PartData> partDataList = new List<PartData>();
                DataRowView DGNFilterTableRow = DGNDataView[j];
                string identifier = Convert.ToString(DGNFilterTableRow["Prefix"]);
                string label = Convert.ToString(DGNFilterTableRow["Number"]);
                if (numberWithLetters && label == string.Empty)
                {
                    label = "1";
                }
                int startNumber = 1;
                int.TryParse(label, out startNumber);
                // First pass: for each part of this row, the modified set is rewound and scanned
                // for its ID, and each hit adds a PartData built from the parts view, keeping the
                // view's sort order.
                for (int i = 0; i < m_PartsDataView.Count; i++)
                {
                    MainForm.ProgressBarWindow.UpdateProgressBar();

                    DataRowView partsDataViewRow = this.m_PartsDataView[i];
                    if (DGNFilterTableRow["Filter"] == partsDataViewRow["FilterName"])
                    {
                        int partID = Convert.ToInt32(partsDataViewRow["Part ID"]);
                        _AllModifiedObjects.Reset();
                        while (_AllModifiedObjects.MoveNext())
                        {
                            if (partID == _AllModifiedObjects.Current.Identifier.ID)
                            {
                                PartData partData = new PartData();
                                partData.partID = partID;
                                partData.profile = Convert.ToString(partsDataViewRow["Profile Name"]);
                                partData.material = Convert.ToString(partsDataViewRow["Material"]);
                                partData.length = Convert.ToDouble(partsDataViewRow["Length"]);

                                partDataList.Add(partData);
                            }
                        }
                    }
                }

                // Second pass over the collected modified parts: the entry at index - 1 plays the
                // role of the previous part when the counter rules are applied.
                for (int index = 0; index < partDataList.Count; index++)
                {
                    MainForm.ProgressBarWindow.UpdateProgressBar();

                    Tekla.Structures.Model.Part modelPart = m_TSModel.SelectModelObject(new Identifier(partDataList[index].partID)) as Tekla.Structures.Model.Part;
                    if (modelPart == null)
                        continue;
                    // PartData is a struct, so this is a copy. It is written back to the list once
                    // it is numbered, so that later parts can see its startNumber.
                    PartData partData2 = partDataList[index];
                    // Without compareUDA, the attribute fields of every entry keep their default
                    // values and no attributes are compared.
                    if (compareUDA)
                    {
                        GetPartUDAAttributes(modelPart, ref partData2);
                    }
                    string profile = "";
                    string material = "";
                    double partLength = 0;
                    int partID = 0;
                    string mark = "";
                    // These are the values stored by the previous all-objects run. They are
                    // compared below to decide whether the mark needs rewriting. A mark still
                    // holding the placeholder from GroupSelectedParts is always rewritten.
                    modelPart.GetUserProperty("ASSEMBLY_POS", ref mark);
                    modelPart.GetUserProperty("MARK", ref profile); // Mark
                    modelPart.GetUserProperty("MATERIAL", ref material); // Material
                    modelPart.GetUserProperty("LENGTH", ref partLength); // Length of part
                    modelPart.GetUserProperty("SERIES_PARTID", ref partID); //Part ID
                    string comment2_UDA = "";
                    string top_foundation_pile_UDA = "";
                    string pile_bottom_diam_UDA = "";
                    int dowellength_UDA = 0;
                    modelPart.GetUserProperty("SERIES_GROUNDBEAMCONNECTIONCOMMENT", ref comment2_UDA);
                    modelPart.GetUserProperty("SERIES_PILETOPELEVATION", ref top_foundation_pile_UDA);
                    modelPart.GetUserProperty("SERIES_PILEBOTTOMDIAMETER", ref pile_bottom_diam_UDA);
                    modelPart.GetUserProperty("SERIES_PILELENGTH", ref dowellength_UDA);
                
                    int startNumberTemp = startNumber;
                    bool partFound = false;
                    if (index > 0)
                    {
                        bool newPart = true;
                        // As in the full run, a change of profile from the previous modified part
                        // advances the counter without searching.
                        if (partData2.profile != partDataList[index - 1].profile)
                        {
                            startNumber++;
                            newPart = false;
                        }

                        //Modification: 25 Feb, 2017
                        //Check if this is Design Group numbering.
                        if (newPart && DGNFilterTableRow["Color"].ToString().ToUpper() == boolList[1].ToUpper() && CheckPartsLengthDifference(partData2.length,
                            partDataList[index - 1].length, lengthTolerance))
                        {
                            startNumber++;
                            newPart = false;
                        }

                        if (newPart)
                        {
                            foreach (PartData partData3 in partDataList)
                            {
                                if (partData2.profile != partData3.profile ||
                                    partData2.material != partData3.material)
                                    continue;

                                //Modification: 25 Feb, 2017
                                //Separate check for the Design group numbering i.e., Consider the part length.
                                if (DGNFilterTableRow["Color"].ToString().ToUpper() == boolList[1].ToUpper() && CheckPartsLengthDifference(partData2.length,
                                    partData3.length, lengthTolerance))
                                    continue;

                                if (compareUDA)
                                {
                                    PartData partData4 = partData3;
                                    if (!ComparePartsUDAs(ref partData2, ref partData4))
                                    {
                                        continue;
                                    }
                                }

                                startNumberTemp = partData3.startNumber;
                                partFound = true;
                                break;
                            }
                            if (!partFound)
                                startNumber++;
                        }
                    }
                    if (partFound)
                    {
                        partData2.startNumber = startNumberTemp;
                    }
                    else
                    {
                        partData2.startNumber = startNumber;
                    }

                    // The label is always built, but only the checks below write it, so an
                    // unchanged part keeps its current mark.
                    string partLabel = "";
                    if (numberWithLetters)
                    {
                        partLabel = identifier + separator + ConvertStartNumberToChars(partData2.startNumber);
                    }
                    else
                    {
                        partLabel = identifier + separator + Convert.ToString(partData2.startNumber);
                    }
                    partDataList[index] = partData2;

                    // 11.3.0 - comparing UDA is slow so only do it if the option is selected, checking first if the rest of them have changed already
                    if (mark == StringResolver.GetString(18904) || partData2.partID != partID ||
                        (partData2.profile != profile ||
                        partData2.material != material ||
                        CheckPartsLengthDifference(partData2.length, partLength, lengthTolerance))
                        )
                        modelPart.SetUserProperty("ASSEMBLY_POS", partLabel);
                    else if (compareUDA)
                    {
                        // Each of the four values read from the model is compared with the copy
                        // stored by the previous full run. With compareUDA off, a part whose only
                        // change lies in these attributes keeps its old mark.
                        if (partData2.comment2_UDA != comment2_UDA ||
                            partData2.top_foundation_pile_UDA != top_foundation_pile_UDA ||
                            partData2.pile_bottom_diam_UDA != pile_bottom_diam_UDA ||
                            partData2.dowellength_UDA != dowellength_UDA)
                            modelPart.SetUserProperty("ASSEMBLY_POS", partLabel);
                    }
                }
            }
        }

        /// <summary>
        /// For each settings row, collects the Beam, ContourPlate and PolyBeam objects that its
        /// filter selects into a fresh partsTable, sorted by profile, material and descending
        /// length. When renumberAll is false, it also loads the objects modified since the stamp
        /// saved by the last PerformNumbering and gives the collected ones among them the
        /// placeholder mark. It must run before PerformNumbering.
        /// </summary>
        public void GroupSelectedParts(DataTable DGNSettingsTable, bool renumberAll, bool compareUDA)
        {
            CreatePartsTable();
            m_PartsDataView = new DataView(partsTable);
            ModelObjectSelector modelObjectSelector = m_TSModel.GetModelObjectSelector();
            // All model objects are fetched now; RemoveMarkForObjectsNotInFilters walks this same
            // enumerator after numbering.
            _AllModelSelectedObjects = modelObjectSelector.GetAllObjects();

            this.MainForm.ProgressBarWindow.SetProgressBarMaximum(_AllModelSelectedObjects.GetSize());

            // Modification: 26 feb, 2017 -Identify which are the assemblies are modified.
            if (!renumberAll)
            {
                // 0 means there is no usable stamp from a previous run.
                int modelStamp = 0;
                // Read the stamp of the last numbering run
                if (Directory.Exists(modelInfo.ModelPath))
                {
                    // The stamp file is read only when the model folder exists; an empty file
                    // leaves modelStamp at 0.
                    FileStream fs = new FileStream(StringResolver.GetString(18922), FileMode.OpenOrCreate, FileAccess.Read);
                    StreamReader reader = new StreamReader(fs);
                    string NumberingLastRunStampValue = reader.ReadToEnd();
                    reader.Close();
                    fs.Close();

                    if (NumberingLastRunStampValue.Length > 0)
                    {
                        // Convert.ToInt32 accepts the trailing line break written by
                        // PerformNumbering; text that is not an integer throws here.
                        modelStamp = Convert.ToInt32(NumberingLastRunStampValue);
                    }
                }
                _CountModifiedObjects = 0;
                // With a stored stamp, the set holds whatever ModelHistory reports as modified
                // since that stamp.
                if (modelStamp > 0)
                {
                    ModificationStamp LocalModifiedStampDataInternal = new ModificationStamp();
                    LocalModifiedStampDataInternal.LocalStamp = modelStamp;
                    _AllModifiedObjects = ModelHistory.GetModifiedObjects(LocalModifiedStampDataInternal);

                    _CountModifiedObjects = _AllModifiedObjects.GetSize();
                }
                else
                {
                    // Without a stored stamp, the current stamp is passed instead, and the
                    // resulting count decides whether modified-only numbering runs at all.
                    ModificationStamp LocalModifiedStampDataInternal = ModelHistory.GetCurrentModificationStamp();                    
                    _AllModifiedObjects = ModelHistory.GetModifiedObjects(LocalModifiedStampDataInternal);
                    _CountModifiedObjects = _AllModifiedObjects.GetSize();
                }
            }
            // Modification: 26 feb, 2017 - Identify which are the assemblies are modified ends
            DataRowCollection rowCollection = DGNSettingsTable.Rows;
            for (int num = 0; num < rowCollection.Count; num++)
            {
                DataRow dataRow = rowCollection[num];
                // Each settings row queries the model by its own filter name, so a part caught by
                // two filters is collected once per row, each time with that row's FilterName.
                ModelObjectEnumerator enumerator = modelObjectSelector.GetObjectsByFilterName(dataRow["Filter"].ToString());
                enumerator.SelectInstances = false;
                try
                {
                    while (enumerator.MoveNext())
                    {
                        MainForm.ProgressBarWindow.UpdateProgressBar();

                        ModelObject modelObject = enumerator.Current;
                        // Only these three object types are collected; anything else the filter
                        // returns is skipped here, and RemoveMarkForObjectsNotInFilters later
                        // clears its mark.
                        if (modelObject is Beam || modelObject is ContourPlate || modelObject is PolyBeam)
                        {
                            // Collected objects found in the modified set get the placeholder
                            // mark, which makes PerformNumberingForModifiedObjects write a fresh
                            // mark for them.
                            if (!renumberAll && _CountModifiedObjects > 0)
                            {
                                _AllModifiedObjects.Reset();
                                while (_AllModifiedObjects.MoveNext())
                                {
                                    if (enumerator.Current.Identifier.ID.Equals(_AllModifiedObjects.Current.Identifier.ID))
                                    {
                                        modelObject.SetUserProperty("ASSEMBLY_POS", StringResolver.GetString(18904));
                                    }
                                }
                            }
                            int modelID = 0;
                            int count = 0;
                            double length = 0;
                            string profile = "";
                            string material = "";
                            string label = "";
                            // The row data comes from report properties, that is, the model as it
                            // stands now; the modified-only numbering compares this data with the
                            // user attributes written by the previous full run.
                            modelObject.GetReportProperty("ID", ref modelID);
                            modelObject.GetReportProperty("PROFILE", ref profile);
                            modelObject.GetReportProperty(StringResolver.GetString(18893), ref material);
                            modelObject.GetReportProperty("LENGTH", ref length);
                            modelObject.GetUserProperty("ASSEMBLY_POS", ref label);

                            DataRow dataTableRow2 = partsTable.NewRow();
                            dataTableRow2["FilterName"] = dataRow["Filter"];
                            dataTableRow2["Part ID"] = modelID;
                            dataTableRow2["Profile Name"] = profile;
                            dataTableRow2["Length"] = length;
                            dataTableRow2["Material"] = material;
                            dataTableRow2["Label"] = count;

                            partsTable.Rows.Add(dataTableRow2);
                        }
                    }
                }
                catch (Exception e)
                {
                    // An exception ends the walk of this filter only; the message is shown and the
                    // next settings row is still processed.
                    System.Windows.Forms.MessageBox.Show(e.Message);
                }
            }

            //Modification: 25 Feb, 2017 - Sorting based on the Profile, material and length.
            m_PartsDataView.Sort = "Profile Name ASC, Material ASC, Length DESC";
        }

        /// <summary>
        /// Clears ASSEMBLY_POS on every object in the enumerator from GroupSelectedParts whose ID
        /// is not in the parts view, including objects of types that were never collected. The
        /// enumerator is walked from its current position without Reset, and each ID lookup is a
        /// linear scan of the collected IDs.
        /// </summary>
        public void RemoveMarkForObjectsNotInFilters()
        {
            List<int> filteredPartIDs = new List<int>();
            for (int rowIndex = 0; rowIndex < m_PartsDataView.Count; rowIndex++)
            {
                int partID = Convert.ToInt32(m_PartsDataView[rowIndex]["Part ID"]);
                filteredPartIDs.Add(partID);
            }
            _AllModelSelectedObjects.SelectInstances = false;
            while (_AllModelSelectedObjects.MoveNext())
            {
                MainForm.ProgressBarWindow.UpdateProgressBar();

                bool isFilteredPart = false;
                ModelObject modelObject = _AllModelSelectedObjects.Current;
                for (int j = 0; j < filteredPartIDs.Count; j++)
                {
                    if (modelObject.Identifier.ID == filteredPartIDs[j])
                    {
                        isFilteredPart = true;
                        break;
                    }
                }
                if (isFilteredPart)
                {
                    continue;
                }

                // An empty string is written in place of the old mark, so objects that no filter
                // collected end up with no number.
                modelObject.SetUserProperty("ASSEMBLY_POS", "");
            }
        }

        /// <summary>
        /// Reads the four attributes directly from two model parts and returns true only when all
        /// four match; if either ID does not select a Part, it returns false.
        /// FOUNDATION_PILE_LENGTH is read as an integer, as in GetPartUDAAttributes.
        /// </summary>
        public bool IsSameUDAAttributes(int Part1ID, int Part2ID)
        {
            Tekla.Structures.Model.Part modelPart1 = m_TSModel.SelectModelObject(new Identifier(Part1ID)) as Tekla.Structures.Model.Part;
            Tekla.Structures.Model.Part modelPart2 = m_TSModel.SelectModelObject(new Identifier(Part2ID)) as Tekla.Structures.Model.Part;

            if (modelPart1 == null || modelPart2 == null)
                return false;

            string comment2_UDA1 = "";
            string top_foundation_pile_UDA1 = "";
            string pile_bottom_diam_UDA1 = "";
            int dowellength_UDA1 = 0;
            modelPart1.GetUserProperty("CONNECTION_TO_FOUNDATION", ref comment2_UDA1);
            modelPart1.GetUserProperty("TOP_FOUNDATION_ELEVATION", ref top_foundation_pile_UDA1);
            modelPart1.GetUserProperty("FOUNDATION_PILE_BOTTOM_DIAMETER", ref pile_bottom_diam_UDA1);
            modelPart1.GetUserProperty("FOUNDATION_PILE_LENGTH", ref dowellength_UDA1);

            string comment2_UDA2 = "";
            string top_foundation_pile_UDA2 = "";
            string pile_bottom_diam_UDA2 = "";
            int dowellength_UDA2 = 0;
            modelPart2.GetUserProperty("CONNECTION_TO_FOUNDATION", ref comment2_UDA2);
            modelPart2.GetUserProperty("TOP_FOUNDATION_ELEVATION", ref top_foundation_pile_UDA2);
            modelPart2.GetUserProperty("FOUNDATION_PILE_BOTTOM_DIAMETER", ref pile_bottom_diam_UDA2);
            modelPart2.GetUserProperty("FOUNDATION_PILE_LENGTH", ref dowellength_UDA2);

            if (comment2_UDA1 != comment2_UDA2 || top_foundation_pile_UDA1 != top_foundation_pile_UDA2 || pile_bottom_diam_UDA1 != pile_bottom_diam_UDA2
                || dowellength_UDA1 != dowellength_UDA2)
                return false;

            return true;
        }

        /// <summary>
        /// Clears the settings table, then reads the .dgn file line by line as tab-separated key
        /// and value pairs, if the file exists. Global keys set the ref options, while the four row
        /// keys fill one settings row. The row is added when a blank line follows and exactly four
        /// key lines were counted: a ColourbyThis line, the prefix and number lines and a Color
        /// line followed by a blank line add one row, while a block with only three key lines is
        /// dropped.
        /// </summary>
        public void LoadSettings(string SettingsFolder, string SettingsLoadName, DataTable DGNSettingsTable, ref string LengthTolerance, ref string NumberSeparator,
            ref bool NumberWithLetters, ref bool CompareUDA, ref bool RenumberAll)
        {
            bool rowOpen = true;
            int keyCount = 0;
            // The rows are cleared even when the file is missing, which leaves the grid empty and
            // the ref options unchanged.
            DGNSettingsTable.Rows.Clear();

            string settingsFile = Path.Combine(SettingsFolder, SettingsLoadName + ".dgn");
            if (File.Exists(settingsFile))
            {
                StreamReader reader = new StreamReader(settingsFile);
                // The first row is created before the loop because rowOpen starts true; each later
                // row is created on the line after a blank line closes the previous one.
                DataRow row = DGNSettingsTable.NewRow();
                while (reader.Peek() >= 0)
                {
                    if (!rowOpen)
                        row = DGNSettingsTable.NewRow();

                    string line = reader.ReadLine();
                    // A line without exactly one tab does not split into two parts and is ignored
                    // apart from the blank-line check, so a value that contains a tab is lost.
                    string[] values = line.Split(new char[] { '\t' });

                    if (values.Length == 2)
                    {
                        if (values[0].Equals("MarkGroupPrefix"))
                        {
                            NumberSeparator = values[1];
                        }
                        else if (values[0].Equals("LengthTolerance"))
                        {
                            // Commas are turned into dots here, as SaveSettings also does when
                            // writing.
                            LengthTolerance = values[1].Replace(',', '.');
                        }
                        else if (values[0].Equals("NumberWithLetters"))
                        {
                            // Case is ignored: true, True and TRUE all give true, and any other
                            // value gives false.
                            NumberWithLetters = values[1].ToUpper() == boolList[1];
                        }
                        else if (values[0].Equals("CompareUDATags"))
                        {
                            CompareUDA = values[1].ToUpper() == boolList[1];
                        }
                        else if (values[0].Equals("RenumberAll"))
                        {
                            RenumberAll = values[1].ToUpper() == boolList[1];
                        }

                        if (values[0].Equals("ColourbyThis"))
                        {
                            row["Filter"] = values[1];
                            rowOpen = true;
                            keyCount++;
                        }
                        if (values[0].Equals(StringResolver.GetString(18616)))
                        {
                            row["Prefix"] = values[1];
                            rowOpen = true;
                            keyCount++;
                        }
                        if (values[0].Equals(StringResolver.GetString(18606)))
                        {
                            row["Number"] = values[1];
                            rowOpen = true;
                            keyCount++;
                        }
                        if (values[0].Equals("Color"))
                        {
                            row["Color"] = values[1].ToUpper();
                            rowOpen = true;
                            keyCount++;
                        }
                    }

                    // keyCount counts key lines, not distinct keys, so a repeated key also adds
                    // to the count toward 4.
                    if (rowOpen && line == "")
                    {
                        // A row reaches the table only when a blank line closes its block, so a
                        // last block with no blank line after it is never added.
                        if (keyCount == 4)
                        {
                            DGNSettingsTable.Rows.Add(row);
                            rowOpen = false;
                            keyCount = 0;
                        }
                        else
                        {
                            //columns are missing from the settings file
                            rowOpen = false;
                            keyCount = 0;
                        }
                    }
                }
                reader.Close();
            }
        }

        /// <summary>
        /// Writes the options and then one block per settings row to SettingsFileName.dgn, creating
        /// the folder if needed. Every block ends with an empty line, which LoadSettings uses to
        /// close a row. Any exception makes the method return false, and the writer is closed in
        /// every case.
        /// </summary>
        public bool SaveSettings(string SettingsDirectory, string SettingsFileName, DataTable DGNSettingsTable, string LengthTolerance, string NumberSeparator,
            bool NumberWithLetters, bool CompareUDA, bool RenumberAll)
        {
            bool isFileSaveSuccess = true;

            string entry = null;

            StreamWriter outputFile = null;

            DataView DGNDataView = new DataView(DGNSettingsTable);

            try
            {
                if (!Directory.Exists(SettingsDirectory))
                    Directory.CreateDirectory(SettingsDirectory);

                // File.CreateText truncates an existing file, so the saved settings replace the
                // old ones entirely.
                outputFile = File.CreateText(Path.Combine(SettingsDirectory, SettingsFileName + ".dgn"));
                entry = StringResolver.GetString(18595) + SettingsFileName;
                outputFile.WriteLine(entry);
                entry = StringResolver.GetString(18576) + NumberSeparator;
                outputFile.WriteLine(entry);
                entry = StringResolver.GetString(18562) + LengthTolerance.Replace(',', '.');
                outputFile.WriteLine(entry);
                entry = StringResolver.GetString(18668) + (NumberWithLetters ? "TRUE" : "FALSE");
                outputFile.WriteLine(entry);
                entry = StringResolver.GetString(18649) + (CompareUDA ? "TRUE" : "FALSE");
                outputFile.WriteLine(entry);
                entry = StringResolver.GetString(18638) + (RenumberAll ? "TRUE" : "FALSE");
                outputFile.WriteLine(entry);

                // Rows are written in table row order, the same order the numbering methods
                // follow.
                for (int j = 0; j < DGNDataView.Count; j++)
                {
                    DataRowView DGNFilterTableRow = DGNDataView[j];
                    entry = StringResolver.GetString(20284) + DGNFilterTableRow["Filter"];
                    outputFile.WriteLine(entry);
                    entry = StringResolver.GetString(20274) + DGNFilterTableRow["Prefix"];
                    outputFile.WriteLine(entry);
                    entry = StringResolver.GetString(20257) + DGNFilterTableRow["Number"];
                    outputFile.WriteLine(entry);
                    entry = StringResolver.GetString(20247) + DGNFilterTableRow["Color"];
                    outputFile.WriteLine(entry);

                    // The empty line ends each row's block; without it, LoadSettings would not add
                    // that row.
                    outputFile.WriteLine();
                }
            }
            catch
            {
                isFileSaveSuccess = false;
            }
            finally
            {
                if (outputFile != null)
                {
                    outputFile.Close();
                }
            }

            return isFileSaveSuccess;
        }

        // Run the report macro that matches the current environment
        public bool CreateDGNReport()
        {
            // The environment is read again on every call, so a changed advanced option is picked
            // up before the macro is chosen.
            GetCountryEnvironment();

            try
            {                
                // Both US environments share one report macro; every other environment, including
                // one that matched no entry, runs the other macro.
                if (_CountryEnv.Equals(CountryEnvironment.usimp) || _CountryEnv.Equals(CountryEnvironment.usmet))
                {
                    Tekla.Structures.Model.Operations.Operation.RunMacro(StringResolver.GetString(20231));
                }
                else
                {
                    Tekla.Structures.Model.Operations.Operation.RunMacro(StringResolver.GetString(20329));
                }

            }
            catch (ArgumentException aEx)
            {
                _ErrorMessage = aEx.Message;
                MessageBox.Show(_ErrorMessage, StringResolver.GetString(20305), MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
            }

            // True is returned even after an ArgumentException has been shown.
            return true;
        }

        /// <summary>
        /// Per-part record used while numbering. Because it is a struct, a value taken from a list
        /// is a copy, and any change to it must be stored back to reach the list.
        /// </summary>
        public struct PartData
        {
            public int partID;
            public string profile;
            public string material;
            public double length;
            /// <summary>
            /// The number assigned during numbering; it stays 0 until a value is set.
            /// </summary>
            public int startNumber;
            public string comment2_UDA;
            public string top_foundation_pile_UDA;
            public string pile_bottom_diam_UDA;
            public int dowellength_UDA;
            /// <summary>
            /// Whether each attribute read in GetPartUDAAttributes succeeded.
            /// </summary>
            public bool comment2_Status;
            public bool top_foundation_pile_Status;
            public bool pile_bottom_diam_Status;
            public bool dowellength_Status;
        }

    }
}
