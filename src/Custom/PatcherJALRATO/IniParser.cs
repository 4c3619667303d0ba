using System;
using System.Collections.Generic;
using System.IO;

namespace Custom.PatcherJALRATO
{
    /// <summary>
    /// Reads an INI file: "[Section]" headers and "key=value" lines; lines starting with ';' or '#'
    /// are comments. Section and key names ignore case.
    /// </summary>
    sealed class IniParser
    {
        private readonly Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public bool CanRead { get; private set; }

        public IniParser(string path)
        {
            if (File.Exists(path))
            {
                string section = string.Empty;
                foreach (string rawLine in File.ReadAllLines(path))
                {
                    string line = rawLine.Trim();
                    if (line.StartsWith("[") && line.EndsWith("]"))
                    {
                        section = line.Substring(1, line.Length - 2).Trim();
                    }
                    else if (line.Length > 0 && line[0] != ';' && line[0] != '#' && line.IndexOf('=') > 0)
                    {
                        int div = line.IndexOf('=');
                        values[section + "\n" + line.Substring(0, div).Trim()] = line.Substring(div + 1).Trim();
                    }
                }
                CanRead = true;
            }
        }

        /// <summary>
        /// Leaves value as it is when the key is missing or does not hold true or false.
        /// </summary>
        public bool TryReadBool(string section, string key, ref bool value)
        {
            string text;
            bool result;
            if (values.TryGetValue(section + "\n" + key, out text) && bool.TryParse(text, out result))
            {
                value = result;
                return true;
            }
            return false;
        }
    }
}
