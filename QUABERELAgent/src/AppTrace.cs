using System;
using System.IO;
using System.Reflection;

namespace QUABEREL
{
    public enum TypeTrace
    {
        Info,
        Warning,
        Error,
        Exception
    }

    /// <summary>
    /// The agent's trace: timed lines appended to Traces\&lt;name&gt;-yyyy-MM-dd.log beside the agent,
    /// where StartLogFile collects them.
    /// </summary>
    public class AppTrace
    {
        private static readonly object fileLock = new object();
        private readonly string name;
        private readonly string sPathLogFiles = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location).TrimEnd('\\') + @"\Traces";

        public AppTrace(string name)
        {
            this.name = name;
        }

        public void Write(TypeTrace type, string text)
        {
            try
            {
                lock (fileLock)
                {
                    Directory.CreateDirectory(sPathLogFiles);
                    File.AppendAllText(sPathLogFiles + @"\" + name + "-" + DateTime.Now.ToString("yyyy-MM-dd") + ".log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " [" + type + "] " + text + Environment.NewLine);
                }
            }
            catch
            {
                // A trace that cannot be written never stops the agent.
            }
        }
    }
}
