using System;
using System.Collections.Specialized;
using System.Globalization;
using System.Text;

namespace QUABEREL.Communication
{
    /// <summary>The agent's calls to the QUABEREL server, through CookieAwareWebClient.</summary>
    public class QUABERELCommunication
    {
        private readonly AppTrace appTrace;

        public QUABERELCommunication(AppTrace appTrace)
        {
            this.appTrace = appTrace;
        }

        /// <summary>Registers the agent with its PUK; the agent id the server hands back, or "" when refused.</summary>
        public string Register(ActiveServer activeServer, string pukCode)
        {
            try
            {
                using (var client = new CookieAwareWebClient())
                {
                    byte[] answer = client.UploadValues(activeServer.Url("agent/register"), new NameValueCollection { { "puk", pukCode } });
                    return Encoding.UTF8.GetString(answer).Trim();
                }
            }
            catch (Exception e)
            {
                appTrace.Write(TypeTrace.Exception, "Registration refused: " + e.Message);
                return string.Empty;
            }
        }

        /// <summary>Tells the server the last date of a scan type; throws when the server refuses.</summary>
        public void SetLastDate(ActiveServer activeServer, string agentId, string pukCode, DateTime lastDate, int type)
        {
            using (var client = new CookieAwareWebClient())
            {
                client.UploadValues(activeServer.Url("agent/lastdate"), new NameValueCollection
                {
                    { "id", agentId },
                    { "puk", pukCode },
                    { "type", type.ToString(CultureInfo.InvariantCulture) },
                    { "date", lastDate.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) }
                });
            }
        }
    }
}
