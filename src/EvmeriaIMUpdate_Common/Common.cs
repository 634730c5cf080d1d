/*
 * Gathers the facts an update run needs and performs its shared checks. The facts come from one
 * registry key, the XML config beside the program, a PostgreSQL login on localhost and a form post
 * to a reporting URL. Every method builds a fresh LoggingObjCollection and returns it paired with
 * its value in a Tuple, so calls share nothing but the registry key and the files they read. The
 * config steps chain: readXMLconfig yields the XDocument, checkVersion picks the release from it,
 * and getWebReference uses that release to find the URL that IMKeyDeliverySuccess posts to. Most
 * failures come back as entries with Success false rather than as exceptions.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Principal;
using System.Text;
using System.Xml.Linq;
using Microsoft.Win32;
using Npgsql;


namespace EvmeriaIMUpdate_Common
{
    /// <summary>
    /// The steps shared by the IM update programs. Each returns its value with the log entries it
    /// made, which the caller writes to its own log.
    /// </summary>
    public static class Common
    {
        // Written by the deployment on every machine.
        private const string regKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Evmeria\IMUpdate";

        /// <summary>
        /// The password of the local PostgreSQL user postgres. Never logged.
        /// </summary>
        public static string pgPassword
        {
            // Registry.GetValue gives the empty-string default when the value is missing and null
            // when the key itself is missing; Convert.ToString turns that null into an empty
            // string, so the getter never returns null.
            get { return Convert.ToString(Registry.GetValue(regKey, "pgPassword", "")); }
        }


        /// <summary>
        /// One log entry; the tests read it back in the log as "EventStr: MessageStr", with
        /// "***FAILED***" after the colon when Success is false.
        /// </summary>
        public class LoggingObj
        {
            public string EventStr { get; set; }
            public string MessageStr { get; set; }
            // False only for a real failure: it turns the run's overall result to FAILED.
            public bool Success { get; set; }
            // Whether the entry goes into the text reported to the central service.
            public bool ReturnToDash { get; set; }

            public LoggingObj(string eventStr, string messageStr, bool success, bool returnToDash)
            {
                EventStr = eventStr;
                MessageStr = messageStr;
                Success = success;
                ReturnToDash = returnToDash;
            }
        }

        /// <summary>
        /// Adds nothing to List&lt;LoggingObj&gt;; it only gives the Tuple return types a name.
        /// </summary>
        public class LoggingObjCollection : List<LoggingObj>
        {
        }


        // Get SysInfo ####################################################################################

        public static Tuple<string, LoggingObjCollection> getNatCode(bool returnToDash)
        {
            LoggingObjCollection returnList = new LoggingObjCollection();
            // The "as string" cast gives null for a missing key, a missing value or a non-string
            // value such as a DWORD, so all three reach the error branch.
            string natCode = Registry.GetValue(regKey, "NatCode", null) as string;
            if (String.IsNullOrEmpty(natCode))
            {
                returnList.Add(new LoggingObj("NatCode", "ERROR NatCode not found in " + regKey, false, returnToDash));
                // A value is still returned so later steps and the report have something to use;
                // the tests expect the delivery's NatCode to be "unknown" in this case.
                return Tuple.Create("unknown", returnList);
            }

            returnList.Add(new LoggingObj("NatCode", natCode, true, returnToDash));
            return Tuple.Create(natCode, returnList);
        }

        public static Tuple<int, LoggingObjCollection> getClinSysID(bool returnToDash)
        {
            LoggingObjCollection returnList = new LoggingObjCollection();
            object clinSysID = Registry.GetValue(regKey, "ClinSysID", null);
            // A registry DWORD comes back boxed as int; a QWORD (long), a string such as "19" or a
            // missing value all fail this test and give 0.
            if (!(clinSysID is int))
            {
                returnList.Add(new LoggingObj("ClinSysID", "ERROR ClinSysID not found in " + regKey, false, returnToDash));
                return Tuple.Create(0, returnList);
            }

            returnList.Add(new LoggingObj("ClinSysID", clinSysID.ToString(), true, returnToDash));
            return Tuple.Create((int)clinSysID, returnList);
        }

        public static Tuple<string, LoggingObjCollection> getClinSysName(int clinSysID)
        {
            LoggingObjCollection returnList = new LoggingObjCollection();
            // TPP is the only clinical system known here.
            string clinSysName = (clinSysID == 19 || clinSysID == 22 || clinSysID == 23) ? "TPP" : "unknown";
            returnList.Add(new LoggingObj("ClinSysName", clinSysName, true, true));
            return Tuple.Create(clinSysName, returnList);
        }

        public static Tuple<string, LoggingObjCollection> getUserName()
        {
            LoggingObjCollection returnList = new LoggingObjCollection();
            returnList.Add(new LoggingObj("UserName", Environment.UserName, true, true));
            return Tuple.Create(Environment.UserName, returnList);
        }

        public static Tuple<string, LoggingObjCollection> getMachineName()
        {
            LoggingObjCollection returnList = new LoggingObjCollection();
            returnList.Add(new LoggingObj("MachineName", Environment.MachineName, true, true));
            return Tuple.Create(Environment.MachineName, returnList);
        }

        /// <summary>
        /// LMISessionName is set when the run happens inside a remote-support session.
        /// </summary>
        public static Tuple<string, LoggingObjCollection> LogLMISessionID()
        {
            LoggingObjCollection returnList = new LoggingObjCollection();
            // The ?? covers both a missing value and a non-string one, so this entry always
            // succeeds and reports "unknown" instead of failing.
            string sessionName = Registry.GetValue(regKey, "LMISessionName", null) as string ?? "unknown";
            returnList.Add(new LoggingObj("LMISessionName", sessionName, true, true));
            return Tuple.Create(sessionName, returnList);
        }

        public static Tuple<Boolean, LoggingObjCollection> ranAsAdmin()
        {
            LoggingObjCollection returnList = new LoggingObjCollection();
            // IsInRole checks the current token, so under UAC a non-elevated process of an
            // administrator gives false; the answer is logged as a success either way, being a
            // fact about the run and not a check.
            bool isAdmin = new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator);
            returnList.Add(new LoggingObj("RanAsAdmin", isAdmin.ToString(), true, true));
            return Tuple.Create(isAdmin, returnList);
        }


        // Log and Config ####################################################################################

        public static void removeLogFile(string path)
        {
            // The backslash is joined by hand, so path "C:\App" gives
            // "C:\App\EvmeriaIMUpdate.log"; a missing file is no error, while a failed delete
            // throws to the caller.
            string logfile = path + "\\EvmeriaIMUpdate.log";
            if (File.Exists(logfile))
            {
                File.Delete(logfile);
            }
        }

        /// <summary>
        /// Loads configName.xml from the program's folder. The config is null when it can't be read.
        /// </summary>
        public static Tuple<XDocument, LoggingObjCollection> readXMLconfig(string productName, string configName)
        {
            LoggingObjCollection returnList = new LoggingObjCollection();
            // BaseDirectory is the running program's folder, not the working directory, so the
            // config must sit beside the executable; the tests rely on this by copying the program
            // into a fresh folder.
            string configFile = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, configName + ".xml");
            try
            {
                XDocument config = XDocument.Load(configFile);
                // ReturnToDash is false here, so a successful read stays out of the reported text,
                // while the failure below is reported.
                returnList.Add(new LoggingObj("Config", productName + " config read from " + configFile, true, false));
                return Tuple.Create(config, returnList);
            }
            catch (Exception ex)
            {
                // Any load error, whether a missing file, bad XML or denied access, ends here;
                // checkVersion and getWebReference accept the null config and give "" and null.
                returnList.Add(new LoggingObj("Config", "ERROR reading " + productName + " config " + configFile + " " + ex.Message, false, true));
                return Tuple.Create((XDocument)null, returnList);
            }
        }

        /// <summary>
        /// The release that approves this version, or an empty string when it is not approved. A QA
        /// release counts only when QA is true.
        /// </summary>
        public static Tuple<string, LoggingObjCollection> checkVersion(string version, XDocument config, bool QA)
        {
            LoggingObjCollection returnList = new LoggingObjCollection();
            string release = "";
            if (config != null)
            {
                // Takes the first Version element anywhere in the document whose trimmed text
                // equals version exactly. A Version with release="QA" matches only when QA is
                // true. One with no release attribute passes the QA filter, since null != "QA",
                // but yields a null release, which ?? turns into "" and so counts as not approved.
                release = config.Descendants("Version")
                    .Where(v => v.Value.Trim() == version && (QA || (string)v.Attribute("release") != "QA"))
                    .Select(v => (string)v.Attribute("release"))
                    .FirstOrDefault() ?? "";
            }

            if (String.IsNullOrEmpty(release))
            {
                returnList.Add(new LoggingObj("Version", "ERROR version " + version + " is not approved", false, true));
            }
            else
            {
                returnList.Add(new LoggingObj("Version", "version " + version + " approved for release " + release, true, true));
            }
            return Tuple.Create(release, returnList);
        }

        /// <summary>
        /// The web reference of the release. With no release (not approved) the first one, so that
        /// the outcome is still reported.
        /// </summary>
        public static Tuple<string, LoggingObjCollection> getWebReference(XDocument config, string release)
        {
            LoggingObjCollection returnList = new LoggingObjCollection();
            string webReference = null;
            if (config != null)
            {
                // With release empty, every WebReference matches and the first in document order
                // wins; otherwise the release attribute must equal it. For example, release "QA"
                // with WebReferences for "R1" then "QA" picks the second. A match with blank text
                // still gives "" and the error below.
                webReference = config.Descendants("WebReference")
                    .Where(w => String.IsNullOrEmpty(release) || (string)w.Attribute("release") == release)
                    .Select(w => w.Value.Trim())
                    .FirstOrDefault();
            }

            if (String.IsNullOrEmpty(webReference))
            {
                returnList.Add(new LoggingObj("WebReference", "ERROR no web reference for release " + release, false, true));
            }
            else
            {
                // The URL itself is kept out of the reported text.
                returnList.Add(new LoggingObj("WebReference", webReference, true, false));
            }
            return Tuple.Create(webReference, returnList);
        }


        // SQL and Webservice ####################################################################################

        public static Tuple<string, LoggingObjCollection> checkSQLLogin()
        {
            LoggingObjCollection returnList = new LoggingObjCollection();
            // No Database key is given, so this only proves the server accepts the postgres login
            // with the registry password.
            string connectionString = "Host=localhost;Username=postgres;Password=" + pgPassword;
            try
            {
                using (NpgsqlConnection conn = new NpgsqlConnection(connectionString))
                {
                    // Opening and disposing at once is the whole check; nothing is queried.
                    conn.Open();
                }
                returnList.Add(new LoggingObj("SQL", "SUCCESS login to PostgreSQL on localhost", true, true));
            }
            catch (Exception ex)
            {
                returnList.Add(new LoggingObj("SQL", "ERROR login to PostgreSQL on localhost " + ex.Message, false, true));
            }
            // The connection string is returned whether or not the login worked, so callers must
            // look at the entry's Success to know.
            return Tuple.Create(connectionString, returnList);
        }

        /// <summary>
        /// Posts the run's outcome to the central service. True only when it answers true.
        /// </summary>
        public static Tuple<bool, LoggingObjCollection> IMKeyDeliverySuccess(string natCode, int clinSysID, string installerVersion, string message, bool result, string webReference)
        {
            LoggingObjCollection returnList = new LoggingObjCollection();
            try
            {
                // UploadValues sends these fields as a form-encoded POST; Result goes as "True" or
                // "False" from bool.ToString, as the tests expect.
                NameValueCollection fields = new NameValueCollection();
                fields.Add("NatCode", natCode);
                fields.Add("ClinSysID", clinSysID.ToString());
                fields.Add("InstallerVersion", installerVersion);
                fields.Add("Message", message);
                fields.Add("Result", result.ToString());

                using (WebClient client = new WebClient())
                {
                    // The reply is decoded as UTF-8 and trimmed, so "true\n" or "TRUE" both count.
                    // An HTTP error status, which WebClient throws as a WebException, or a null
                    // address goes to the catch below.
                    string answer = Encoding.UTF8.GetString(client.UploadValues(webReference, fields)).Trim();
                    if (answer.Equals("true", StringComparison.OrdinalIgnoreCase))
                    {
                        // These entries have ReturnToDash false, so they describe the delivery
                        // only in the local log and stay out of the reported text.
                        returnList.Add(new LoggingObj("IMKeyDelivery", "SUCCESS reported to " + webReference, true, false));
                        return Tuple.Create(true, returnList);
                    }
                    returnList.Add(new LoggingObj("IMKeyDelivery", "ERROR " + webReference + " answered " + answer, false, false));
                }
            }
            catch (Exception ex)
            {
                returnList.Add(new LoggingObj("IMKeyDelivery", "ERROR reporting to " + webReference + " " + ex.Message, false, false));
            }
            return Tuple.Create(false, returnList);
        }
    }
}
