/*
 * Uploads a finished file to the server's agent/upload address. Each call takes the server, agent
 * id and PUK from QUABERELServer.dtb, and the scheme from the settings. A failure is traced and
 * reported as false rather than thrown.
 */
using System;
using QUABEREL.Config;
using Quaberel.DataCollectionIntelligence.Models;

namespace QUABEREL.Send
{
    /// <summary>Uploads the agent's files to the QUABEREL server, through WebDownload.</summary>
    public class QUABERELSend
    {
        private readonly string file;
        private readonly Task task;
        private readonly AppTrace appTrace;

        public QUABERELSend(string file, Task task, AppTrace appTrace)
        {
            this.file = file;
            this.task = task;
            this.appTrace = appTrace;
        }

        public bool Start()
        {
            return Start(file);
        }

        /// <summary>Uploads the file at path; true when the server took it.</summary>
        public bool Start(string path)
        {
            var conf = new QUABERELConfAgent(appTrace);
            conf.GetServer();
            var activeServer = new ActiveServer { ServerName = conf.AgentServer, ServerProtocol = AppProtocol.GetProtocolName(new QUABERELConfSettings(appTrace).GetProtocol()) };
            try
            {
                using (var client = new WebDownload())
                {
                    // The id and PUK are escaped for the query string, and the task goes in by its
                    // enum name. A true result only means that UploadFile returned without an
                    // exception.
                    string url = activeServer.Url("agent/upload") + "?id=" + Uri.EscapeDataString(conf.AgentId) + "&puk=" + Uri.EscapeDataString(conf.AgentPukCode) + "&task=" + task;
                    client.UploadFile(url, "POST", path);
                }
                return true;
            }
            catch (Exception e)
            {
                appTrace.Write(TypeTrace.Exception, "Upload of " + path + " refused: " + e.Message);
                return false;
            }
        }
    }
}
