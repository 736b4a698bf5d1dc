// Stands in for the installer framework (InstallerCommon) that installer plug-ins build on.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace InstallerCommon
{
    /// <summary>Marks a property of a step's target whose value the host stores under Name.</summary>
    [AttributeUsage(AttributeTargets.Property)]
    public class InstallerFieldAttribute : Attribute
    {
        public string Name { get; set; }
        /// <summary>Name of a public bool method on the same object; false keeps the step open.</summary>
        public string Validator { get; set; }
    }

    /// <summary>One page of the wizard.</summary>
    public abstract class InstallerStep
    {
        protected object _target;

        protected InstallerStep(string name)
        {
            Name = name;
        }

        public string Name { get; }

        public abstract void BuildGUI(ref List<Control> controls, out string title, out string description);

        public virtual bool HasHelp { get { return false; } }

        public virtual string HTMLHelp { get { return ""; } }

        /// <summary>The [InstallerField] properties of the current target.</summary>
        public IEnumerable<KeyValuePair<InstallerFieldAttribute, PropertyInfo>> Fields
        {
            get
            {
                return from p in _target.GetType().GetProperties()
                       let a = p.GetCustomAttribute<InstallerFieldAttribute>()
                       where a != null
                       select new KeyValuePair<InstallerFieldAttribute, PropertyInfo>(a, p);
            }
        }

        /// <summary>Stores each field's value under its name and runs its validator.</summary>
        internal bool Commit()
        {
            foreach (var f in Fields)
            {
                InstallerGlobals.CustomVariables.SetVariable(f.Key.Name, f.Value.GetValue(_target));
                if (f.Key.Validator != null &&
                    !(bool)_target.GetType().GetMethod(f.Key.Validator, Type.EmptyTypes).Invoke(_target, null))
                    return false;
            }
            return true;
        }

        /// <summary>Puts the values the host already holds into the fields.</summary>
        internal void Prefill()
        {
            foreach (var f in Fields)
            {
                object v = InstallerGlobals.CustomVariables.GetVariable(f.Key.Name);
                if (v != null)
                    f.Value.SetValue(_target, Convert.ChangeType(v, f.Value.PropertyType));
            }
        }
    }

    public class VariableCollection
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        /// <summary>The stored value, or null when the host holds none.</summary>
        public object GetVariable(string name)
        {
            object v;
            return _values.TryGetValue(name, out v) ? v : null;
        }

        public void SetVariable(string name, object value)
        {
            _values[name] = value;
        }

        public IEnumerable<KeyValuePair<string, object>> All { get { return _values; } }
    }

    public static class InstallerGlobals
    {
        public static string InstallerName { get; set; } = "Installer";
        public static string PackagePath { get; set; } = "";
        public static string InstallationLocation { get; set; } = "";
        public static string Version { get; set; } = "";
        public static VariableCollection CustomVariables { get; set; } = new VariableCollection();
    }

    public class InstallerManager
    {
        public const string RECORD_FILE = "installed_version.txt";
        /// <summary>The settings a finished install held, one Name=Value a line; the install mode is each run's own choice and is not kept.</summary>
        public const string SETTINGS_FILE = "installed_settings.txt";

        public static InstallerManager Instance { get; } = new InstallerManager();

        public bool IsSilent { get; set; }

        /// <summary>Answers from the record a finished install leaves in the installation location.</summary>
        public bool IsOtherVersionInstalled(out string version)
        {
            string record = Path.Combine(InstallerGlobals.InstallationLocation, RECORD_FILE);
            version = File.Exists(record) ? File.ReadAllText(record).Trim() : null;
            return version != null;
        }

        internal void WriteRecord()
        {
            Directory.CreateDirectory(InstallerGlobals.InstallationLocation);
            File.WriteAllText(Path.Combine(InstallerGlobals.InstallationLocation, RECORD_FILE), InstallerGlobals.Version);
            File.WriteAllLines(Path.Combine(InstallerGlobals.InstallationLocation, SETTINGS_FILE), InstallerGlobals.CustomVariables.All.Where(v => v.Key != "InstallMode").Select(v => v.Key + "=" + v.Value));
        }
    }

    /// <summary>Base of the installer class a plug-in assembly provides.</summary>
    public abstract class InstallerPlugin
    {
        /// <summary>The steps in the order the wizard walks them.</summary>
        public abstract List<InstallerStep> GetSteps();

        /// <summary>Asked after a step's BuildGUI; a step not shown is still committed.</summary>
        public virtual bool ShouldShow(InstallerStep step)
        {
            return true;
        }

        /// <summary>Runs after the last step; log takes a line and whether it is an error.</summary>
        public abstract bool Install(Action<string, bool> log);
    }
}
