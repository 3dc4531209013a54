// Stand-in for the Tekla Structures host API, which cannot be had here. One process holds one open
// model, kept in the folder that the environment variable TS_MODEL_FOLDER names. The model file is
// the folder's *.model file: plain text, one object a line, fields separated by tabs:
//   id, type (Beam, ContourPlate, PolyBeam or any other word), modification stamp,
//   the names of the selection filters that select it (comma-separated), then NAME=value properties.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Tekla.Structures
{
    public class Identifier
    {
        public Identifier(int id)
        {
            ID = id;
        }

        public int ID { get; set; }
    }

    public static class TeklaStructuresSettings
    {
        // Advanced options are read from the environment variable of the same name.
        public static bool GetAdvancedOption(string name, ref string value)
        {
            string option = Environment.GetEnvironmentVariable(name);
            if (option == null)
                return false;
            value = option;
            return true;
        }
    }

    public static class TeklaStructures
    {
        private static Form mainWindow;

        // The host's main window: a real window that is never shown.
        public static IWin32Window MainWindow
        {
            get { return mainWindow ?? (mainWindow = new Form()); }
        }
    }
}

namespace Tekla.Structures.Catalogs
{
    // The program imports this namespace but uses nothing in it.
    internal static class CatalogsNamespace
    {
    }
}

namespace Tekla.Structures.Model.Operations
{
    public static class Operation
    {
        // Starts nothing real: the macro's name is printed on standard output.
        public static bool RunMacro(string macroName)
        {
            if (string.IsNullOrEmpty(macroName))
                throw new ArgumentException("No macro name given", "macroName");
            Console.WriteLine(macroName);
            return true;
        }
    }
}

namespace Tekla.Structures.Model.History
{
    public class ModificationStamp
    {
        public int LocalStamp { get; set; }
    }

    public static class ModelHistory
    {
        public static ModificationStamp GetCurrentModificationStamp()
        {
            return new ModificationStamp { LocalStamp = OpenModel.Get().LastStamp };
        }

        public static ModelObjectEnumerator GetModifiedObjects(ModificationStamp stamp)
        {
            return new ModelObjectEnumerator(OpenModel.Get().Objects.Where(o => o.Stamp > stamp.LocalStamp));
        }
    }
}

namespace Tekla.Structures.Model
{
    public class ModelInfo
    {
        public string ModelPath { get; set; }
        public string ModelName { get; set; }
    }

    // The open model of the process, shared by all Model objects.
    internal class OpenModel
    {
        private static OpenModel current;
        internal readonly string Folder;
        internal readonly string ModelFile;
        internal readonly List<ModelObject> Objects = new List<ModelObject>();
        internal int LastStamp;

        // Loaded again only when the variable names another folder.
        internal static OpenModel Get()
        {
            string folder = Environment.GetEnvironmentVariable(Model.FolderVariable);
            if (current == null || current.Folder != folder)
                current = new OpenModel(folder);
            return current;
        }

        private OpenModel(string folder)
        {
            Folder = folder;
            if (folder == null || !Directory.Exists(folder))
                return;
            ModelFile = Directory.GetFiles(folder, "*.model").OrderBy(f => f, StringComparer.Ordinal).FirstOrDefault();
            if (ModelFile == null)
                return;
            foreach (string line in File.ReadAllLines(ModelFile))
            {
                if (line.Trim().Length == 0)
                    continue;
                ModelObject modelObject = ModelObject.Parse(line.Split('\t'));
                modelObject.Owner = this;
                Objects.Add(modelObject);
                LastStamp = Math.Max(LastStamp, modelObject.Stamp);
            }
        }

        internal void Save()
        {
            File.WriteAllLines(ModelFile, Objects.Select(o => o.Format()));
        }
    }

    public class Model
    {
        public const string FolderVariable = "TS_MODEL_FOLDER";

        public Model()
        {
            OpenModel.Get();
        }

        public bool GetConnectionStatus()
        {
            // Only checks that the model variable is set. In Tekla this reports whether the
            // program is connected to a running Tekla Structures.
            return OpenModel.Get().Folder != null;
        }

        public ModelInfo GetInfo()
        {
            OpenModel model = OpenModel.Get();
            return new ModelInfo
            {
                ModelPath = model.Folder == null ? "" : Path.GetFullPath(model.Folder).TrimEnd(Path.DirectorySeparatorChar),
                ModelName = model.ModelFile == null ? "" : Path.GetFileName(model.ModelFile)
            };
        }

        public ModelObjectSelector GetModelObjectSelector()
        {
            return new ModelObjectSelector(OpenModel.Get());
        }

        public ModelObject SelectModelObject(Identifier identifier)
        {
            return OpenModel.Get().Objects.FirstOrDefault(o => o.Identifier.ID == identifier.ID);
        }
    }

    public class ModelObjectSelector
    {
        private readonly OpenModel model;

        internal ModelObjectSelector(OpenModel model)
        {
            this.model = model;
        }

        public ModelObjectEnumerator GetAllObjects()
        {
            return new ModelObjectEnumerator(model.Objects);
        }

        public ModelObjectEnumerator GetObjectsByFilterName(string filterName)
        {
            return new ModelObjectEnumerator(model.Objects.Where(o => o.Filters.Contains(filterName)));
        }
    }

    public class ModelObjectEnumerator
    {
        private readonly List<ModelObject> items;
        private int position = -1;

        internal ModelObjectEnumerator(IEnumerable<ModelObject> items)
        {
            this.items = items.ToList();
        }

        /// <summary>
        /// Stored but never read, so the enumerator gives the same fully filled objects either way.
        /// In Tekla, false returns objects whose data is not read from the model.
        /// </summary>
        public bool SelectInstances { get; set; }

        public ModelObject Current
        {
            get { return items[position]; }
        }

        public bool MoveNext()
        {
            if (position < items.Count)
                position++;
            return position < items.Count;
        }

        public void Reset()
        {
            position = -1;
        }

        public int GetSize()
        {
            return items.Count;
        }
    }

    public class ModelObject
    {
        internal OpenModel Owner;
        internal string Type;
        internal int Stamp;
        internal string[] Filters;
        internal Dictionary<string, string> Properties = new Dictionary<string, string>();

        public Identifier Identifier { get; set; }

        internal static ModelObject Parse(string[] fields)
        {
            ModelObject modelObject;
            switch (fields[1])
            {
                case "Beam": modelObject = new Beam(); break;
                case "ContourPlate": modelObject = new ContourPlate(); break;
                case "PolyBeam": modelObject = new PolyBeam(); break;
                default: modelObject = new ModelObject(); break;
            }
            modelObject.Identifier = new Identifier(int.Parse(fields[0], CultureInfo.InvariantCulture));
            modelObject.Type = fields[1];
            modelObject.Stamp = int.Parse(fields[2], CultureInfo.InvariantCulture);
            modelObject.Filters = fields.Length > 3 ? fields[3].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries) : new string[0];
            foreach (string property in fields.Skip(4))
            {
                int equals = property.IndexOf('=');
                if (equals > 0)
                    modelObject.Properties[property.Substring(0, equals)] = property.Substring(equals + 1);
            }
            return modelObject;
        }

        internal string Format()
        {
            IEnumerable<string> fields = new[] { Identifier.ID.ToString(CultureInfo.InvariantCulture), Type,
                Stamp.ToString(CultureInfo.InvariantCulture), string.Join(",", Filters) };
            return string.Join("\t", fields.Concat(Properties.Select(p => p.Key + "=" + p.Value)));
        }

        private bool Read(string name, out string text)
        {
            if (name == "ID")
            {
                text = Identifier.ID.ToString(CultureInfo.InvariantCulture);
                return true;
            }
            return Properties.TryGetValue(name, out text);
        }

        /// <summary>
        /// Report properties are read from the stored NAME=value fields just like user properties,
        /// with "ID" giving the identifier. In Tekla, report properties such as LENGTH are worked
        /// out by the host from the model.
        /// </summary>
        public bool GetReportProperty(string name, ref string value)
        {
            return GetUserProperty(name, ref value);
        }

        public bool GetReportProperty(string name, ref int value)
        {
            return GetUserProperty(name, ref value);
        }

        public bool GetReportProperty(string name, ref double value)
        {
            return GetUserProperty(name, ref value);
        }

        public bool GetUserProperty(string name, ref string value)
        {
            string text;
            if (!Read(name, out text))
                return false;
            value = text;
            return true;
        }

        public bool GetUserProperty(string name, ref int value)
        {
            string text;
            int number;
            if (!Read(name, out text) || !int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out number))
                return false;
            value = number;
            return true;
        }

        public bool GetUserProperty(string name, ref double value)
        {
            string text;
            double number;
            if (!Read(name, out text) || !double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out number))
                return false;
            value = number;
            return true;
        }

        // Stores the value, gives the object the model's next modification stamp and writes the
        // model file at once, as the host does.
        public bool SetUserProperty(string name, string value)
        {
            Properties[name] = value;
            Stamp = ++Owner.LastStamp;
            Owner.Save();
            return true;
        }

        public bool SetUserProperty(string name, int value)
        {
            return SetUserProperty(name, value.ToString(CultureInfo.InvariantCulture));
        }

        public bool SetUserProperty(string name, double value)
        {
            return SetUserProperty(name, value.ToString("R", CultureInfo.InvariantCulture));
        }
    }

    public class Part : ModelObject
    {
    }

    public class Beam : Part
    {
    }

    public class ContourPlate : Part
    {
    }

    public class PolyBeam : Part
    {
    }
}
