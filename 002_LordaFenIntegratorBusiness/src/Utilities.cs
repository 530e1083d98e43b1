/*
 * Shared helpers for the integrator: fixed paths under the common application data folder, host
 * and connectivity checks, HTML error reports, and saved settings. Settings are stored as JSON,
 * encrypted by EncryptionManager into Base64 text in SettingsFile, and GetSettings reverses what
 * SaveSettings writes. An error goes from ReportError(Exception) through FormatException and
 * FormatStack into an HTML string. ReportError(string) then posts that string as JSON to the API
 * URL taken from the same settings.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.IO;
using LordaFen.Integrator.Types;
using Newtonsoft.Json;
using System.Net.Sockets;
namespace LordaFen.Integrator.Business
{
    public static class Utilities
    {
        public static string SettingsFile
        {
            get
            {
                // The folder is not created here, so SaveSettings needs the LordaFen\VBIntegrator
                // folder to exist already.
                return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)+ "\\LordaFen\\VBIntegrator\\Settings.ead";
            }

        }

        public static string SaveFolderOffline
        {
            get
            {
                return Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\LordaFen\\VBIntegrator\\Offline\\"  ;
            }

        }
        /// <summary>
        /// Returns the first IPv4 address resolved for the local host name, skipping IPv6 entries,
        /// or "?" when there is none.
        /// </summary>
        public static string GetIPAddress()
        {

            string strIP = "?", strHostName = "";
            System.Net.IPHostEntry ipEntry;

            strHostName = System.Net.Dns.GetHostName();
            ipEntry = System.Net.Dns.GetHostEntry(strHostName);

            foreach (System.Net.IPAddress IPAddress in ipEntry.AddressList)
            {
                if (IPAddress.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                {
                    strIP = IPAddress.ToString();
                    break;
                }
            }

            return strIP;
        }

        /// <summary>
        /// Treats a successful DNS lookup of a public host name as a working connection. Only
        /// SocketException maps to false; other exceptions reach the caller.
        /// </summary>
        public static bool ConnectedToInternet()
        {
            try
            {
                System.Net.Dns.GetHostEntry("www.google.com");
                return true;
            }
            catch (SocketException)
            {
                return false;
            }
        }

        public static string URLEncode(string value)
        {
            return HttpUtility.UrlEncode(value);

        


        }
        public static string FormatException(Exception ex)
        {
            return FormatException(ex, null);
        }

        /// <summary>
        /// Builds an HTML fragment with bold labels and &lt;br /&gt; breaks. Request and user
        /// details are added only when HttpContext.Current is not null; outside a web request they
        /// are left out.
        /// </summary>
        public static string FormatException(Exception ex, object traceObject)
        {
            string sBuffer = "";
            sBuffer += string.Format("<b>Exception</b>: {0}<br />", ex.Message);
            sBuffer += string.Format("<b>Type</b>: {0}<br />", ex.GetType().ToString());
            sBuffer += string.Format("<b>Machine</b>: {0}<br />", Environment.MachineName);

            sBuffer += "<br />";
            if (HttpContext.Current != null)
            {


                sBuffer += string.Format("<b>Request URL</b>: {0}<br />", HttpContext.Current.Request.Url.ToString());

                // User can be null even inside a request, and then the authentication lines are
                // omitted. An unauthenticated user is shown as anonymous.
                if (HttpContext.Current.User != null)
                {
                    sBuffer += string.Format("<b>Is Authenticated</b>: {0}<br />", HttpContext.Current.User.Identity.IsAuthenticated ? "True" : "False");
                    sBuffer += string.Format("<b>User</b>: {0}<br />", HttpContext.Current.User.Identity.IsAuthenticated ? HttpContext.Current.User.Identity.Name : "anonymous");
                }

                sBuffer += string.Format("<b>User host address</b>: {0}<br />", HttpContext.Current.Request.ServerVariables["REMOTE_ADDR"]);
                sBuffer += string.Format("<b>Request Method</b>: {0}<br />", HttpContext.Current.Request.ServerVariables["REQUEST_METHOD"]);
                sBuffer += string.Format("<b>User Agent</b>: {0}<br />", HttpContext.Current.Request.ServerVariables["HTTP_USER_AGENT"]);
                sBuffer += string.Format("<b>Referer</b>: {0}<br />", HttpContext.Current.Request.ServerVariables["HTTP_REFERER"]);
                sBuffer += string.Format("<b>Script Name</b>: {0}<br />", HttpContext.Current.Request.ServerVariables["SCRIPT_NAME"]);
            }

            sBuffer += "<br />";
            sBuffer += "<b>Stack Trace</b><br />";
            sBuffer += "<br />";

            FormatStack(ex, ref sBuffer);

            return sBuffer;
        }



        /// <summary>
        /// Recurses into InnerException before writing its own entry, so the innermost exception
        /// comes first and the outermost last. For A wrapping B, the output is B's block, then A's.
        /// </summary>
        public static void FormatStack(Exception Ex, ref string Buffer)
        {
            if (Ex.InnerException != null)
            {
                FormatStack(Ex.InnerException, ref Buffer);
            }

            Buffer += string.Format("[{0}: {1}]<br />", Ex.GetType().ToString(), Ex.Message);

            if (Ex.StackTrace != null)
            {
                // Encoding keeps angle brackets, such as those in generic type names, from being
                // read as markup.
                Buffer += HttpUtility.HtmlEncode(Ex.StackTrace).Replace(Environment.NewLine, "<br />");
            }
            else
            {
                Buffer += "No stack trace";
            }




            Buffer += "<br/>";
            Buffer += "<br/>";
        }



        /// <summary>
        /// Overwrites SettingsFile with the Base64 ciphertext of the settings' JSON. GetSettings
        /// can read it back only with the same fixed EncryptionManager key.
        /// </summary>
        public static void SaveSettings(LordaFenIntegratorSettings settings)
        {


            EncryptionManager em = new EncryptionManager();
            string jsonSettings = JsonConvert.SerializeObject(settings);
            string encryptedSettings = em.Encrypt(jsonSettings);

            using (StreamWriter sw = new StreamWriter(SettingsFile, false))
            {
                sw.Write(encryptedSettings);
                sw.Close();
            }
        }

        /// <summary>
        /// Returns null when SettingsFile is absent. A file that is not valid Base64 makes Decrypt
        /// throw FormatException.
        /// </summary>
        public static LordaFenIntegratorSettings GetSettings()
        {

            
            EncryptionManager em = new EncryptionManager();
            if (File.Exists(SettingsFile))
            {
                using (StreamReader sr = new StreamReader(SettingsFile))
                {
                    string encryptedSettings = sr.ReadToEnd();

                    string decryptedSettings = em.Decrypt(encryptedSettings);
                    LordaFenIntegratorSettings settings = JsonConvert.DeserializeObject<LordaFenIntegratorSettings>(decryptedSettings);

                    sr.Close();
                    sr.Dispose();
                    return settings;

                }
            }else
            {
                return null;
            }

          
               
        }


        /// <summary>
        /// Skips reporting without notice when settings are null, because the API URL and
        /// organization come from them.
        /// </summary>
        public static void ReportError(Exception ex, LordaFenIntegratorSettings integratorSettings)
        {
            if (integratorSettings != null)
            {
                ReportError(FormatException(ex), integratorSettings);
            }

        }

        /// <summary>
        /// Requires non-null settings. The message is serialized as a JSON string literal, quoted
        /// and escaped, and posted to ServiceError with the machine name and organization in the
        /// query. A failed POST throws from UploadString.
        /// </summary>
        public static void ReportError(string message, LordaFenIntegratorSettings integratorSettings)
        {
            using (WebClient wc = new WebClient())
            {
                string url = integratorSettings.LordaFenIntegratorAPIURL + "/Integrator/ServiceError?";
                url += "computerName=" +URLEncode( Environment.MachineName);
                url += "&organizationId=" + integratorSettings.OrganizationID;
                System.Diagnostics.Debug.WriteLine("Posting error to: " + url+ Environment.NewLine);

                string json = JsonConvert.SerializeObject(message);
                System.Diagnostics.Debug.WriteLine("Error to post: " + json);
                wc.Headers[HttpRequestHeader.ContentType] = "application/json";

                wc.UploadString(url, "POST", json);

            }
        }


        public static string PathAddBackslash(string path)
        {

            string sSeparator = Path.DirectorySeparatorChar.ToString();
            string sAltSeparator = Path.AltDirectorySeparatorChar.ToString();
            //' trim off any whitespace at the end of the path:
            path = path.TrimEnd();
            //' if it already has a backslash, then return the path unchanged.
            if (path.EndsWith(sSeparator) || path.EndsWith(sAltSeparator))
                return path;
            //' allow them to pass in alternate separators such as / that
            //' they'd use in internet scenarios:
            if (path.Contains(sAltSeparator))
                return path + sAltSeparator;
            //' otherwise, tack a backslash on the end:
            return path + sSeparator;
        }
    }
}
