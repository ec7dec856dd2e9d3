using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;

namespace Smis.Core
{
    /// <summary>
    /// Settings from smis.conf in the program's folder (key=value lines, # for comments), and after
    /// LoadDbConfiguration the B_CZCS rows as "ZMLM.CSDM". A missing key throws.
    /// </summary>
    public class SmisConfiguration
    {
        private Dictionary<string, string> settings = new Dictionary<string, string>();
        public IDbConfigurationAccessor DbAccessor;

        public SmisConfiguration()
        {
            foreach (string line in File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, "smis.conf")))
            {
                string text = line.Trim();
                int split = text.IndexOf('=');
                if (text.StartsWith("#") || split < 0) continue;
                settings[text.Substring(0, split).Trim()] = text.Substring(split + 1).Trim();
            }
        }
        public string this[string key]
        {
            get { return settings[key]; }
        }
        public void LoadDbConfiguration()
        {
            foreach (KeyValuePair<string, string> pair in DbAccessor.LoadConfiguration(this["ZMLM"]))
            {
                settings[pair.Key] = pair.Value;
            }
        }
    }

    public interface IDbConfigurationAccessor
    {
        SortedList<string, string> LoadConfiguration(string zmlm);
        bool SaveDBConfiguration(string zmlm, string key, string value);
    }

    /// <summary>
    /// Appends timestamped lines to smis.log in the program's folder. A file that reaches maxLength
    /// is moved to smis.log.old, replacing the older copy, and the next line begins a new file.
    /// </summary>
    public class LogManager
    {
        private static readonly object fileLock = new object();
        private long maxLength;
        private string path = Path.Combine(AppContext.BaseDirectory, "smis.log");

        public LogManager(long maxLength)
        {
            this.maxLength = maxLength;
        }
        public void Log(string text)
        {
            lock (fileLock)
            {
                File.AppendAllText(path, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + "\n");
                if (new FileInfo(path).Length >= maxLength)
                {
                    File.Move(path, path + ".old", true);
                }
            }
        }
    }

    public class ObjectCache : Hashtable
    {
    }
}
