using System;
using System.IO;

namespace Quaberel.DataCollectionIntelligence.Functions
{
    /// <summary>The SNMP layer's own trace: timed lines appended to one file.</summary>
    public class TTrace
    {
        private readonly string file;

        public TTrace(string file)
        {
            this.file = file;
        }

        public void Write(string text)
        {
            lock (this)
                File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + text + Environment.NewLine);
        }
    }
}
