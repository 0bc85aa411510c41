// Stand-in for System.Management (WMI), compiled only where the OS is not Windows: Mono's
// ManagementObjectSearcher throws NotImplementedException. It answers the Win32_Process query that
// Program.BrowserPids sends, "... FROM Win32_Process WHERE Name='...'", from /proc: the processes
// whose argv[0] has that file name, with ProcessId and CommandLine.
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace System.Management
{
    internal sealed class ManagementObjectSearcher : IDisposable
    {
        readonly string name;
        internal ManagementObjectSearcher(string query) { name = Regex.Match(query, @"WHERE Name='([^']*)'").Groups[1].Value; }
        internal ManagementObjectCollection Get()
        {
            var found = new List<ManagementObject>();
            foreach (string folder in Directory.GetDirectories("/proc"))
            {
                uint id;
                if (!uint.TryParse(Path.GetFileName(folder), out id)) continue;
                string[] argv;
                // A process that exits while the folder is read is skipped.
                try { argv = File.ReadAllText(Path.Combine(folder, "cmdline")).TrimEnd('\0').Split('\0'); }
                catch (IOException) { continue; }
                if (!string.Equals(argv[0].Substring(argv[0].LastIndexOfAny(new[] { '/', '\\' }) + 1), name, StringComparison.OrdinalIgnoreCase)) continue;
                found.Add(new ManagementObject(new Dictionary<string, object> { { "ProcessId", id }, { "CommandLine", string.Join(" ", Array.ConvertAll(argv, Quoted)) } }));
            }
            return new ManagementObjectCollection(found);
        }
        /// <summary>
        /// Windows keeps a command line as the one string its parent wrote. Mono's Process.Start
        /// splits it and drops the quotes that Program.Quote put around paths, so a path, as a whole
        /// argument or as the value after '=', is put back in double quotes.
        /// </summary>
        static string Quoted(string argument)
        {
            int value = argument.StartsWith("/") ? 0 : argument.IndexOf('=') + 1;
            return value < argument.Length && argument[value] == '/' ? argument.Substring(0, value) + "\"" + argument.Substring(value) + "\"" : argument;
        }
        public void Dispose() { }
    }

    internal sealed class ManagementObjectCollection : IEnumerable, IDisposable
    {
        readonly List<ManagementObject> objects;
        internal ManagementObjectCollection(List<ManagementObject> objects) { this.objects = objects; }
        public IEnumerator GetEnumerator() { return objects.GetEnumerator(); }
        public void Dispose() { }
    }

    internal sealed class ManagementObject
    {
        readonly Dictionary<string, object> properties;
        internal ManagementObject(Dictionary<string, object> properties) { this.properties = properties; }
        internal object this[string name] { get { return properties[name]; } }
    }
}
