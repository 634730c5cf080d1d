/*
 * Runs as a mostly unattended update step. At startup it reads command-line switches, collects
 * system and user details and loads configuration through the shared Common helpers, and runs a
 * field-length update script against a local PostgreSQL database for certain clinical-system IDs.
 * It then reports the overall outcome to a web service. Every step's log entries pass through
 * Logging, which writes to the text box and a log file, and updates the shared Result,
 * returnMessage and errorMessages fields that the final web report reads. Without the showui
 * switch the form stays hidden and the application exits as soon as Load finishes.
 */
using System;
using System.Windows.Forms;
using System.IO;
using System.Xml.Linq;
using System.Linq;
using System.Web;
using System.Threading;
using System.Data.SqlClient;
using Npgsql;


namespace SqlRunner
{
    public partial class SqlRunner : Form
    {
       
        /// <summary>
        /// Set by a "showui" argument; when false the form is hidden and the application exits at
        /// the end of Load.
        /// </summary>
        private bool showUI = false;
        private bool pilot = false;
        private bool ranAsAdmin = false;
        private int ClinSysID;
        /// <summary>
        /// Delay in milliseconds between web-report attempts in WebServiceUpdate.
        /// </summary>
        private int serviceTimeout = 30000;
        /// <summary>
        /// Overall outcome. It starts true, and Logging sets it to false for any entry logged with
        /// success false; nothing sets it back to true.
        /// </summary>
        private bool Result = true;
        private string LogLMISessionName = "unknown";
        private string NatCode = "unknown";
        private string userName = "unknown";
        private string machineName = "unknown";
        private string InstallerVersion = "version unknown";
        private string ClinSysName = "unknown";
        /// <summary>
        /// Summary built from entries logged with returnToDash, joined by " | ". It is sent to the
        /// web service at the end.
        /// </summary>
        private string returnMessage;
        /// <summary>
        /// Accumulates each failed log line, separated by dashed rules, and is echoed once more at
        /// completion when Result is false.
        /// </summary>
        private string errorMessages;
        private string SourceConfigDirValue = "NotSet";
        private int retries = 10;
        private bool QA = false;


        private XDocument Config;
        private string webReference;

        public SqlRunner()
        {
            InitializeComponent();

        }

        private void SqlRunner_Load(object sender, EventArgs e)
        {
            // Runs before any Logging call, which appends to EvmeriaIMUpdate.log under the same
            // startup path.
            EvmeriaIMUpdate_Common.Common.removeLogFile(Application.StartupPath);

            // get command line arguments
            string arguments = "";

            // The first element is the program path, so it is also scanned. Matching is
            // case-insensitive and by substring, so "/ShowUI" and "-showui" both count. Because of
            // the else-if chain, one argument sets at most one option.
            foreach (string str in Environment.GetCommandLineArgs())
            {
                arguments = arguments + str;

                if (str.ToLower().Contains("showui"))
                {
                    showUI = true;
                }
                else if (str.ToLower().Contains("qateam"))
                {
                    QA = true;
                }
                else if (str.ToLower().Contains("retries"))
                {
                    try
                    {
                        // For "retries=5" this gives 5. For "/retries=5" it leaves "/5", which
                        // throws, and the catch strips "/retries=" instead. Any other form throws
                        // out of Load.
                        retries = Int32.Parse(str.ToLower().Replace("retries=", ""));
                    }
                    catch
                    {
                        retries = Int32.Parse(str.ToLower().Replace("/retries=", ""));
                    }
                }
            }

            #region hidden
            //hide UI
            if (!showUI)
            {
                // When hidden, the form is minimised with no icon, so the run needs no user
                // interaction.
                Visible = false;
                ShowIcon = false;
                WindowState = FormWindowState.Minimized;
            }
            else
            {
                ShowInTaskbar = true;
                ShowIcon = true;
                WindowState = FormWindowState.Normal;
            }

            // Load runs on the UI thread before the message loop shows anything, so Refresh is
            // called explicitly to repaint.
            this.Refresh();
            #endregion

            


            // Get SysInfo ####################################################################################
            Tuple<string, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> getNatCodeResult = EvmeriaIMUpdate_Common.Common.getNatCode(true);
            // Each Common helper returns a value and a collection of log entries. The entries are
            // replayed through LoggingCol right away so the log keeps the order of the calls.
            NatCode = getNatCodeResult.Item1;
            EvmeriaIMUpdate_Common.Common.LoggingObjCollection getNatCodeLog = getNatCodeResult.Item2;
            LoggingCol(getNatCodeLog);
            

            Tuple<int, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> getClinSysIDResult = EvmeriaIMUpdate_Common.Common.getClinSysID(true);
            ClinSysID = getClinSysIDResult.Item1;
            EvmeriaIMUpdate_Common.Common.LoggingObjCollection getClinSysIDLog = getClinSysIDResult.Item2;
            LoggingCol(getClinSysIDLog);

            // Depends on ClinSysID from the previous call, so the two must stay in this order.
            Tuple<string, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> getClinSysNameResult = EvmeriaIMUpdate_Common.Common.getClinSysName(ClinSysID);
            ClinSysName = getClinSysNameResult.Item1;
            EvmeriaIMUpdate_Common.Common.LoggingObjCollection getClinSysNameLog = getClinSysNameResult.Item2;
            LoggingCol(getClinSysNameLog);

            Tuple<string, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> getUserNameResult = EvmeriaIMUpdate_Common.Common.getUserName();
            userName = getUserNameResult.Item1;
            EvmeriaIMUpdate_Common.Common.LoggingObjCollection getUserNameLog = getUserNameResult.Item2;
            LoggingCol(getUserNameLog);

            Tuple<string, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> getMachineNameResult = EvmeriaIMUpdate_Common.Common.getMachineName();
            machineName = getMachineNameResult.Item1;
            EvmeriaIMUpdate_Common.Common.LoggingObjCollection getMachineNameLog = getMachineNameResult.Item2;
            LoggingCol(getMachineNameLog);

            Tuple<string, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> LogLMISessionIDResult = EvmeriaIMUpdate_Common.Common.LogLMISessionID();
            LogLMISessionName = LogLMISessionIDResult.Item1;
            EvmeriaIMUpdate_Common.Common.LoggingObjCollection LogLMISessionIDLog = LogLMISessionIDResult.Item2;
            LoggingCol(LogLMISessionIDLog);

            Tuple<Boolean, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> ranAsAdminResult = EvmeriaIMUpdate_Common.Common.ranAsAdmin();
            ranAsAdmin = ranAsAdminResult.Item1;
            EvmeriaIMUpdate_Common.Common.LoggingObjCollection ranAsAdminLog = ranAsAdminResult.Item2;
            LoggingCol(ranAsAdminLog);

            // The product version followed by " - SQL Runner". It is sent as the installer version
            // in the web report.
            InstallerVersion = Application.ProductVersion + " - SQL Runner";


            // Get Config Info ####################################################################################
            Tuple<XDocument, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> readXMLconfigResult = EvmeriaIMUpdate_Common.Common.readXMLconfig(Application.ProductName, "SqlRunner");
            // Config must be loaded before checkVersion and getWebReference, which both read it.
            Config = readXMLconfigResult.Item1;
            EvmeriaIMUpdate_Common.Common.LoggingObjCollection readXMLconfigLog = readXMLconfigResult.Item2;
            LoggingCol(readXMLconfigLog);

            Tuple<string, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> checkVersionResult = EvmeriaIMUpdate_Common.Common.checkVersion(Application.ProductVersion, Config, QA);
            string checkVersion = checkVersionResult.Item1;
            EvmeriaIMUpdate_Common.Common.LoggingObjCollection checkVersionLog = checkVersionResult.Item2;
            LoggingCol(checkVersionLog);

            // The web reference comes from the config together with the checkVersion result, and
            // it is the target of the final report.
            Tuple<string, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> getWebReferenceResult = EvmeriaIMUpdate_Common.Common.getWebReference(Config,checkVersion);
            webReference = getWebReferenceResult.Item1;
            EvmeriaIMUpdate_Common.Common.LoggingObjCollection getWebReferenceLog = getWebReferenceResult.Item2;
            LoggingCol(getWebReferenceLog);



            // The SQL step runs only when checkVersion returns a non-empty string and ClinSysID is
            // 19, 22 or 23. Otherwise execution goes straight to the web report.
            if (!String.IsNullOrEmpty(checkVersionResult.Item1))
            { 
                if (ClinSysID == 19 || ClinSysID == 22 || ClinSysID == 23)
                {
                    Tuple<string, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> checkSQLLoginResult = EvmeriaIMUpdate_Common.Common.checkSQLLogin();
                    string connectionString = checkSQLLoginResult.Item1;
                    EvmeriaIMUpdate_Common.Common.LoggingObjCollection checkSQLLoginLog = checkSQLLoginResult.Item2;
                    LoggingCol(checkSQLLoginLog);

                    // Only entries logged with success false change Result. Warnings from
                    // executePostgresSQL are logged as successes, so they leave the overall result
                    // unchanged.
                    LoggingCol(executePostgresSQL(connectionString, NordeTro.SqlScripts.updateTPPfields, "update TPP field length"));
                }
            }


            // Webservice opperations ##############################

            WebServiceUpdate();


            // With the UI shown, the form stays open after Load so the user can read the log in
            // the text box.
            if (!showUI)
            {
                Application.Exit();
                base.Close();
            }

        }



        /// <summary>
        /// Sends the accumulated outcome to the web service, then logs the final status and sets
        /// the window title to match.
        /// </summary>
        private void WebServiceUpdate()
        {
            try
            {
                bool webRefResult = false;
                // At most three attempts. A failed attempt, including the last one, is followed by
                // a serviceTimeout sleep on the UI thread, so three failures block for about 90
                // seconds.
                int webRefRetries = 3;
                while (!webRefResult && webRefRetries > 0)
                {
                    // Single quotes are stripped and line breaks turned into " | " before " END."
                    // is appended, so the summary goes out as one line.
                    Tuple<bool, EvmeriaIMUpdate_Common.Common.LoggingObjCollection> IMKeyDeliverySuccessResult = EvmeriaIMUpdate_Common.Common.IMKeyDeliverySuccess(NatCode, ClinSysID, InstallerVersion, returnMessage.Replace("'","").Replace(System.Environment.NewLine," | ") + " END.", Result, webReference);
                    webRefResult = IMKeyDeliverySuccessResult.Item1;
                    EvmeriaIMUpdate_Common.Common.LoggingObjCollection IMKeyDeliverySuccessLog = IMKeyDeliverySuccessResult.Item2;
                    LoggingCol(IMKeyDeliverySuccessLog);

                    webRefRetries--;

                    if (!webRefResult) // wait 30 seconds and then retry
                    {
                        Thread.Sleep(serviceTimeout);
                    }
                }


                // Produces "Overall result = SUCCESS" or "Overall result = FAILED check log". It
                // is logged whether or not the web report succeeded.
                Logging("COMPLETE!", ("Overall result = " + Result.ToString()).Replace("True", "SUCCESS").Replace("False", "FAILED check log"), true, false);
                Text = "TPP - Update completed successfully!";
                
               
                // The title is first set to success and then overwritten here when any failure was
                // logged.
                if (Result == false)//get all error events
                {
                    Logging("ERRORS listed above are as follows", errorMessages, true, false);
                    Text = "TPP - Update completed with ERRORS!";
                }

            }
            catch (Exception ex)
            {
               
                // Any exception during reporting is logged as the failed overall result and ends
                // the application, whether or not the UI is shown.
                Logging("COMPLETE!", "Overall result = FAILED " + ex.Message, false, false);
                Application.Exit();
                base.Close();
            }

        }


        /// <summary>
        /// Runs one SQL batch and returns its outcome as log entries instead of throwing. The
        /// caller decides when to replay them.
        /// </summary>
        private EvmeriaIMUpdate_Common.Common.LoggingObjCollection executePostgresSQL(string connectionString, string sql, string queryDescrip)
        {

            EvmeriaIMUpdate_Common.Common.LoggingObjCollection returnList = new EvmeriaIMUpdate_Common.Common.LoggingObjCollection();
            try
            {
                // The connection goes to this database on localhost as the postgres user, using
                // the password held by Common.
                string myDatabase = "im1tpp";


                using (NpgsqlConnection conn = new NpgsqlConnection("Host=localhost;Username=postgres;Password=" + EvmeriaIMUpdate_Common.Common.pgPassword + ";Database=" + myDatabase))
                {

                    conn.Open();


                    using (NpgsqlCommand cmd = new NpgsqlCommand())
                    {
                        cmd.Connection = conn;
                        // In Npgsql a timeout of 0 means the command waits without limit, so a
                        // long script is not cut off.
                        cmd.CommandTimeout = 0;
                        cmd.CommandText = sql;

                        cmd.ExecuteNonQuery();
                    }

                    conn.Close();
                    returnList.Add(new EvmeriaIMUpdate_Common.Common.LoggingObj("SQL", "SUCCESS " + queryDescrip, true, true));
                }


            }
            catch (Exception ex)
            {
                // Failures of create-type statements, or of the named login, user and password
                // steps, are logged as a WARNING with success true, so they do not fail the run.
                // Matching is case-insensitive against either the SQL text or the description.
                if (sql.ToUpper().Contains("CREATE TABLE") || sql.ToUpper().Contains("CREATE DATABASE") || sql.ToUpper().Contains("CREATE PROCEDURE") || queryDescrip.ToUpper().Contains("CREATELOGIN_NTAUTHORITYSYSTEM") || queryDescrip.ToUpper().Contains("CREATEUSER_NTAUTHORITYSYSTEM") || queryDescrip.ToUpper().Contains("RESET_SA_PASSWORD"))
                {
                    // Database context-change notices are removed so only the actual error remains
                    // in the warning.
                    string messageStr = ex.Message.Replace("Changed database context to 'master'.", "").Replace("Changed database context to 'EDTV2'.", "");
                    returnList.Add(new EvmeriaIMUpdate_Common.Common.LoggingObj("SQL", "WARNING " + queryDescrip + " " + messageStr.Trim(), true, true));

                }
                else
                {
                    // Any other failure is logged with success false, which turns Result false
                    // once the caller replays it.
                    returnList.Add(new EvmeriaIMUpdate_Common.Common.LoggingObj("SQL", "ERROR " + queryDescrip + " " + ex.Message, false, true));
                }
            }

            return returnList;
        }




        /// <summary>
        /// The central log sink. Every message goes to the on-screen text box and to the log file.
        /// Failures are also gathered into errorMessages and Result, and dashboard entries into
        /// returnMessage.
        /// </summary>
        private void Logging(string eventStr, string messageStr, bool success, bool returnToDash)
        {
            //add to textbox
            this.textBoxDetails.Text += DateTime.Now + " - " + eventStr + ": " + messageStr + Environment.NewLine;
            // Moves the caret to the end and scrolls there, so the newest line stays visible as
            // text grows.
            this.textBoxDetails.SelectionStart = this.textBoxDetails.TextLength;
            this.textBoxDetails.ScrollToCaret();
            this.Refresh();

            // add to log file

            try
            {
                
                // One file per run in the application folder, which Load clears at startup. A
                // header line is written only when the file does not exist yet.
                string logfile = Application.StartupPath + "\\EvmeriaIMUpdate.log";

                if (!File.Exists(logfile))
                {
                    using (StreamWriter sw = File.CreateText(logfile))
                    {
                        sw.WriteLine(DateTime.Now + " - " + "Log started");
                    }
                }

                {
                    using (StreamWriter sw = File.AppendText(logfile))
                    {
                        if (success)
                        {
                            sw.WriteLine(DateTime.Now + " - " + eventStr + ": " + messageStr);
                        }
                        else
                        {
                            // Failed entries are marked ***FAILED*** in the file, and the same
                            // line is also added to errorMessages.
                            sw.WriteLine(DateTime.Now + " - " + eventStr + ": ***FAILED*** " + messageStr);
                            errorMessages = errorMessages + System.Environment.NewLine + "-------------------------------------" + DateTime.Now + " - " + eventStr + ": ***FAILED*** " + messageStr;
                        }
                    }
                }
            }
            catch
            {
               // do nothing...im not concerned about any error with potential logging locked files etc
            }

            if (returnToDash)
            {
                // add to dashboard
                if (messageStr.Length > 201)
                {
                    // A 250-character message becomes its first 200 characters plus "..." (203 in
                    // total). A message of exactly 201 characters is kept whole.
                    messageStr = messageStr.Substring(0, 200) + "...";
                }

                returnMessage = returnMessage + eventStr + ": " + messageStr + " | ";

                if (messageStr.Length > 3980)
                {
                    messageStr = messageStr.Substring(0, 3980);
                }
            }

            if (success == false)
            {
                // This is the only place the overall result becomes false.
                Result = false;
            }
        }


        #region [helper]
        /// <summary>
        /// Replays a helper's log entries through Logging in order, keeping each entry's success
        /// and dashboard flags.
        /// </summary>
        private void LoggingCol(EvmeriaIMUpdate_Common.Common.LoggingObjCollection loggingCol)
        {
            // Iterates over a list copy of the collection rather than the collection itself.
            foreach (EvmeriaIMUpdate_Common.Common.LoggingObj loggingObj in loggingCol.ToList())
            {
                Logging(loggingObj.EventStr, loggingObj.MessageStr, loggingObj.Success, loggingObj.ReturnToDash);
                this.Refresh();
            }
        }

        #endregion






    }
}
