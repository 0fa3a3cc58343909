/*
 * Copies rows between a local database and a cloud database, using the two connection strings from
 * the service settings. User accounts move down: cloud rows flagged DOWN replace the local
 * accounts with the same name, and user names flagged DELETE in the cloud are removed from both
 * sides. Display layouts, print options and expenses move up: local rows flagged UP are inserted
 * into the cloud. Each method looks up the client ID with GetClientID, fills in missing ClientID
 * values, reads the flagged rows and turns a parameterised SqlCommand into literal SQL text with
 * ConvertCommandParamatersToLiteralValues. It then runs that text through ExcecuteSQLQuery and
 * clears the flag only when the result is "Success", so a row that fails is read again on a later
 * run. Connection errors are dropped silently, and every other error goes to WriteLog.
 */
using System;
using System.ComponentModel;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Net.Mail;
using System.Security.Cryptography.X509Certificates;
using System.ServiceProcess;
using Priberex.DataServer;

namespace HazelWebAccessService
{
    public partial class FileManager : ServiceBase
    {
        /// <summary>
        /// Returns "" when no client ID is available and "done" in every other case, including when
        /// errors were logged, so the result does not say whether any user was synced.
        /// </summary>
        private string SyncHazelUsersDown()
        {
            string cloudHazelConnection = HazelWebAccessService.Properties.Settings.Default.AmaliCloudConnection;
            string lvClientID = "";
            string localHazelConnection = "";
            try
            {
                localHazelConnection = HazelWebAccessService.Properties.Settings.Default.LocalHazelDBConnection;
                // A null or empty client ID stops the method before anything is written to either
                // database.
                lvClientID = GetClientID(localHazelConnection);
                if (lvClientID == null) return "";
                if (lvClientID == "") return "";
                DataServer AmaliDs = new DataServer();
                // Fills NULL or empty ClientID values in the local exk table from the non-empty
                // ClientID in Options. Such rows would never match the ClientID filters in the
                // deletes below.
                string sqlUpdate = @"UPDATE exk SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID IS NULL;
                                    UPDATE exk SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID = '';";
                ExcecuteSQLQuery(sqlUpdate, false, "Chess", localHazelConnection);

                // Reads the cloud table, not the local one. Ordering by ID means that when a user
                // name appears more than once, the row with the highest ID is inserted last and is
                // the one that remains. with(nolock) allows uncommitted cloud rows to be read.
                string sql = "SELECT * FROM exk with(nolock) WHERE ClientID = '" + lvClientID.Replace("'", "''") + "' and SyncDirection  = 'DOWN' ORDER BY ID Asc";
                DataTable dtUserData = AmaliDs.FillDataTable(sql, cloudHazelConnection);
                int currentRecord = 0;
                int RecordCount = dtUserData.Rows.Count;

                // With no flagged rows the method skips straight to returning "done".
                if (dtUserData.Rows.Count > 0)
                {
                    // This first pass removes the local copy of every incoming user before any
                    // insert runs.
                    foreach (DataRow row in dtUserData.Rows)
                    {
                        string strQuery = "delete from [exk] where [User Name] = '" + row["User Name"].ToString().Replace("'", "''") + "' and ClientID = '" + lvClientID.Replace("'", "''") + "' ";
                        ExcecuteSQLQuery(strQuery, false, "Hazel", localHazelConnection);
                    }
                    // Each insert is preceded by the same delete, so that when the cloud holds
                    // the same user name twice, the later row replaces the earlier one.
                    foreach (DataRow row in dtUserData.Rows)
                    {
                        ExcecuteSQLQuery("delete from [exk] where [User Name] = '" + row["User Name"].ToString().Replace("'", "''") + "' and ClientID = '" + lvClientID.Replace("'", "''") + "' ", false, "Hazel", localHazelConnection);
                        // The column list includes SyncDirection, and every value is bound as a
                        // string taken from the cloud row.
                        SqlCommand cmd = new SqlCommand("INSERT INTO [dbo].[Exk]([User Name],[Password],[User Level],[IDNumber],[Address],[Email],[MobileNo],[DateTime],[DateCreated],[TimeIn],[UpdatedBy],[LoggedIn],[Add],[Delete],[Edit],[Inventory],[Reports],[Locked],[Logs],[Users],[CanChangePwd],[MustChangePwd],[Accounts],[Void],[Backup],[Restore],[Customers],[POS],[SystemAdmin],[Orders],[CreatedBy],[WebAccess],[FullNames],[RolNotify],[BackGroundColour],[MouseOverColour],[Font],[FontColour],[FieldColour],[FocusColour],[TextColour],[StartUp],[FontSize],[FontItalic],[MouseOver],[FontName],[AccessCode],[CanCloseBill],[CategoriesAssigned],[MSRCOde],[Discount],[ClientID],[Rooms],SyncDirection)     " +
                        "VALUES(@UserName ,@Password ,@UserLevel,@IDNumber,@Address ,@Email,@MobileNo,@DateTime ,@DateCreated ,@TimeIn,@UpdatedBy,@LoggedIn ,@Add ,@Delete ,@Edit,@Inventory,@Reports,@Locked,@Logs,@Users,@CanChangePwd,@MustChangePwd,@Accounts,@Void,@Backup,@Restore,@Customers,@POS,@SystemAdmin,@Orders,@CreatedBy,@WebAccess ,@FullNames ,@RolNotify ,@BackGroundColour,@MouseOverColour,@Font ,@FontColour,@FieldColour,@FocusColour,@TextColour,@StartUp ,@FontSize,@FontItalic,@MouseOver,@FontName,@AccessCode ,@CanCloseBill ,@CategoriesAssigned ,@MSRCOde ,@Discount ,@ClientID ,@Rooms,@SyncDirection)");
                        // ToString on a DBNull cell gives an empty string, so a NULL cloud column
                        // reaches the insert as an empty string rather than as NULL.
                        cmd.Parameters.AddWithValue("@UserName", row["User Name"].ToString());
                        cmd.Parameters.AddWithValue("@Password", row["Password"].ToString());
                        cmd.Parameters.AddWithValue("@UserLevel", row["User Level"].ToString());
                        cmd.Parameters.AddWithValue("@IDNumber", row["IDNumber"].ToString());
                        cmd.Parameters.AddWithValue("@Address", row["Address"].ToString());
                        // DateTime.TryParse follows the service's current culture. Re-formatting
                        // as "yyyy/MM/dd HH:mm:ss" keeps the literal independent of that culture,
                        // for example 2024/03/05 14:07:00. An empty or unparseable value is passed
                        // on as it is, so one bad date cannot end the loop for the other users.
                        cmd.Parameters.AddWithValue("@DateTime", DateText(row["DateTime"].ToString()));
                        cmd.Parameters.AddWithValue("@DateCreated", DateText(row["DateCreated"].ToString()));
                        cmd.Parameters.AddWithValue("@Email", row["Email"].ToString());
                        cmd.Parameters.AddWithValue("@MobileNo", row["MobileNo"].ToString());

                        cmd.Parameters.AddWithValue("@TimeIn", row["TimeIn"].ToString());
                        cmd.Parameters.AddWithValue("@UpdatedBy", row["UpdatedBy"].ToString());
                        cmd.Parameters.AddWithValue("@LoggedIn", row["LoggedIn"].ToString());
                        cmd.Parameters.AddWithValue("@Add", row["Add"].ToString());
                        cmd.Parameters.AddWithValue("@Delete", row["Delete"].ToString());
                        cmd.Parameters.AddWithValue("@Edit", row["Edit"].ToString());
                        cmd.Parameters.AddWithValue("@Inventory", row["Inventory"].ToString());
                        cmd.Parameters.AddWithValue("@Reports", row["Reports"].ToString());
                        cmd.Parameters.AddWithValue("@Locked", row["Locked"].ToString());
                        cmd.Parameters.AddWithValue("@Logs", row["Logs"].ToString());
                        cmd.Parameters.AddWithValue("@Users", row["Users"].ToString());
                        cmd.Parameters.AddWithValue("@CanChangePwd", row["CanChangePwd"].ToString());
                        cmd.Parameters.AddWithValue("@MustChangePwd", row["MustChangePwd"].ToString());
                        cmd.Parameters.AddWithValue("@Accounts", row["Accounts"].ToString());
                        cmd.Parameters.AddWithValue("@Void", row["Void"].ToString());
                        cmd.Parameters.AddWithValue("@Backup", row["Backup"].ToString());
                        cmd.Parameters.AddWithValue("@Restore", row["Restore"].ToString());
                        cmd.Parameters.AddWithValue("@Customers", row["Customers"].ToString());
                        cmd.Parameters.AddWithValue("@POS", row["POS"].ToString());
                        cmd.Parameters.AddWithValue("@SystemAdmin", row["SystemAdmin"].ToString());
                        cmd.Parameters.AddWithValue("@Orders", row["Orders"].ToString());
                        cmd.Parameters.AddWithValue("@CreatedBy", row["CreatedBy"].ToString());
                        cmd.Parameters.AddWithValue("@WebAccess", row["WebAccess"].ToString());
                        cmd.Parameters.AddWithValue("@FullNames", row["FullNames"].ToString());
                        cmd.Parameters.AddWithValue("@RolNotify", row["RolNotify"].ToString());
                        cmd.Parameters.AddWithValue("@BackGroundColour", row["BackGroundColour"].ToString());
                        cmd.Parameters.AddWithValue("@MouseOverColour", row["MouseOverColour"].ToString());
                        cmd.Parameters.AddWithValue("@Font", row["Font"].ToString());
                        cmd.Parameters.AddWithValue("@FontColour", row["FontColour"].ToString());
                        cmd.Parameters.AddWithValue("@FieldColour", row["FieldColour"].ToString());
                        cmd.Parameters.AddWithValue("@FocusColour", row["FocusColour"].ToString());
                        cmd.Parameters.AddWithValue("@TextColour", row["TextColour"].ToString());
                        cmd.Parameters.AddWithValue("@StartUp", row["StartUp"].ToString());
                        cmd.Parameters.AddWithValue("@FontSize", row["FontSize"].ToString());
                        cmd.Parameters.AddWithValue("@FontItalic", row["FontItalic"].ToString());
                        cmd.Parameters.AddWithValue("@MouseOver", row["MouseOver"].ToString());
                        cmd.Parameters.AddWithValue("@FontName", row["FontName"].ToString());
                        cmd.Parameters.AddWithValue("@AccessCode", row["AccessCode"].ToString());
                        cmd.Parameters.AddWithValue("@CanCloseBill", row["CanCloseBill"].ToString());
                        cmd.Parameters.AddWithValue("@CategoriesAssigned", row["CategoriesAssigned"].ToString());
                        cmd.Parameters.AddWithValue("@MSRCOde", row["MSRCOde"].ToString());
                        cmd.Parameters.AddWithValue("@Discount", row["Discount"].ToString());
                        cmd.Parameters.AddWithValue("@Rooms", row["Rooms"].ToString());
                        // The local copy is stored with SyncDirection "None" rather than the
                        // cloud's DOWN.
                        cmd.Parameters.AddWithValue("@SyncDirection", "None");
                        // Because of the SELECT filter, this ClientID always equals lvClientID.
                        cmd.Parameters.AddWithValue("@ClientID", row["ClientID"].ToString());
                        cmd.CommandType = CommandType.Text;
                        try
                        {
                            // The parameters are written into the SQL text as literals because
                            // ExcecuteSQLQuery takes plain text. The replacement runs over the
                            // whole text, values included.
                            string execStr = ConvertCommandParamatersToLiteralValues(cmd).Replace("'Sig,", "',");
                            string res = "";
                            // This retries up to five times, two seconds apart, while the
                            // result text names a timeout, an exhausted connection pool or a
                            // failed pre-login handshake. Any other result, including "Success",
                            // ends the loop.
                            for (int tries = 1; ; tries++)
                            {
                                // Failure shows up as a returned message rather than an exception,
                                // so the retry test below inspects that text.
                                res = ExcecuteSQLQuery(execStr, false, "Hazel", localHazelConnection);
                                WriteLog(" SyncHazelUsers update done, result ="+res);
                                // tries goes from 1 to 5. On the fifth attempt the tries < 5 test
                                // fails, so the loop exits even after a timeout. That gives at
                                // most four sleeps of 2000 ms, 8 seconds in all, during which the
                                // calling thread is blocked.
                                if (tries < 5 && ((res.Contains("timeout") || res.Contains("This may have occured because all pooled connections were in use and max pool size was reached")) || res.Contains("but then an error occurred during the pre-login handshake")))
                                {
                                    WriteLog(" SyncHazelUsers Retrying...\n" + res);
                                    System.Threading.Thread.Sleep(2000);
                                }
                                else
                                {
                                    break;
                                }
                            }
                            // On failure only the statement is logged. The cloud row keeps DOWN
                            // and is fetched again next run. The local account was already deleted
                            // above, so that user is missing locally until a later insert
                            // succeeds.
                            if (res != "Success")
                            {
                                WriteLog(" SyncHazelUsers The sql error that caused the exception is \n" + execStr);
                            }
                            else
                            {
                                // Clears the DOWN flag on every cloud row with this user name and
                                // client ID, including any duplicates that were overwritten
                                // locally.
                                ExcecuteSQLQuery("Update exk set SyncDirection  = 'None' where ClientID ='" + lvClientID.Replace("'", "''") + "' and [User Name] = '" + row["User Name"].ToString().Replace("'", "''") + "'", false, "Chess", cloudHazelConnection);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Connection failures are dropped without a log entry. The cloud flag
                            // is not cleared, so the user is tried again next run.
                            if (ex.Message.Contains("A network-related or instance-specific error occurred while estab") || ex.Message.Contains("but then an error occurred during the pre-login handshake"))
                            {
                                ;
                            }
                            else
                            {
                                WriteLog(" An exception occurred while synching the data :\n" + ex.Message);
                            }
                        }
                        currentRecord++;
                    }
                }
            }
            catch (Exception ex)
            {
                // This outer catch also covers the back-fill, the cloud read and the parameter
                // building. An exception from any of these ends the remaining rows, and the method
                // still returns "done".
                if (ex.Message.Contains("A network-related or instance-specific error occurred while estab") || ex.Message.Contains("but then an error occurred during the pre-login handshake"))
                {
                    ;
                }
                else
                {
                    WriteLog(" An error occured while running printoption sync to cloud :  " + ex.Message);
                }
            }
            return "done";
        }

        /// <summary>
        /// The method contains no await, so it runs to the end before returning to its caller. Its
        /// outcome appears only in the log.
        /// </summary>
        private async void SyncHazelDeletedUsersAsync()
        {
            string cloudHazelConnection = HazelWebAccessService.Properties.Settings.Default.AmaliCloudConnection;
            string lvClientID = "";
            string localHazelConnection = "";
            try
            {
                localHazelConnection = HazelWebAccessService.Properties.Settings.Default.LocalHazelDBConnection;
                lvClientID = GetClientID(localHazelConnection);
                if (lvClientID == null) return;
                if (lvClientID == "") return;
                DataServer AmaliDs = new DataServer();
                string sqlUpdate = @"UPDATE exk SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID IS NULL;
                                    UPDATE exk SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID = '';";
                ExcecuteSQLQuery(sqlUpdate, false, "Chess", localHazelConnection);

                // Cloud rows flagged DELETE for this client, read in no particular order.
                string sql = "SELECT * FROM exk  with(nolock) WHERE ClientID = '" + lvClientID.Replace("'", "''") + "' and SyncDirection  = 'DELETE'";
                DataTable dtUserData = AmaliDs.FillDataTable(sql, cloudHazelConnection);
                int RecordCount = dtUserData.Rows.Count;
                if (RecordCount > 0)
                    WriteLog(" SyncHazelDeletedUsersAsync Found " + RecordCount.ToString() + " records to delete...");

                if (dtUserData.Rows.Count > 0)
                {
                    foreach (DataRow row in dtUserData.Rows)
                    {
                        // The local delete matches on user name only, so it removes that name
                        // under any ClientID in the local table.
                        string sqlDelete = "Delete from exk where [User Name] = '" + row["User Name"].ToString().Replace("'", "''") + "'";
                        // The result is logged but not checked. The cloud delete below runs even
                        // when the local delete failed.
                        var res = ExcecuteSQLQuery(sqlDelete, false, "Chess", localHazelConnection);
                        WriteLog(" SyncHazelDeletedUsersAsync Local SQL Delete \n" + sqlDelete + "\nres" + res);

                        // Deleting the cloud rows also removes the DELETE-flagged row itself,
                        // which is what stops the same user being found again on the next run.
                        // After this there is nothing left to trigger another local delete.
                        sqlDelete = "Delete from exk where [User Name] = '" + row["User Name"].ToString().Replace("'", "''") + "' and ClientID = '" + lvClientID.Replace("'", "''") + "' ";
                        WriteLog(" SyncHazelDeletedUsersAsync SQL Cloud Delete " + sqlDelete);
                        res = ExcecuteSQLQuery(sqlDelete, false, "Chess", cloudHazelConnection);
                        WriteLog(" SyncHazelDeletedUsersAsync Remotes SQL Delete \n" + sqlDelete + "\nres" + res);

                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("A network-related or instance-specific error occurred while estab") || ex.Message.Contains("but then an error occurred during the pre-login handshake"))
                {
                    ;
                }
                else
                {
                    WriteLog(" SyncHazelDeletedUsersAsync An error occured while running the sync to cloud :  " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Sends local display layout rows flagged UP to the cloud. Returns "" in every case, so
        /// callers cannot tell the outcome from the result.
        /// </summary>
        private string SyncHazelDisplayLayoutOptions()
        {
            string cloudHazelConnection = HazelWebAccessService.Properties.Settings.Default.AmaliCloudConnection;
            string lvClientID = "";
            string localHazelConnection = "";
            try
            {
                localHazelConnection = HazelWebAccessService.Properties.Settings.Default.LocalHazelDBConnection;
                lvClientID = GetClientID(localHazelConnection);
                if (lvClientID == null) return "";
                if (lvClientID == "") return "";
                DataServer AmaliDs = new DataServer();
                string sqlUpdate = @"UPDATE DisplayLayoutOptions SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID IS NULL;
                                    UPDATE DisplayLayoutOptions SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID = '';";
                ExcecuteSQLQuery(sqlUpdate, false, "Chess", localHazelConnection);

                // Reads the local table and orders by ID, so rows are inserted into the cloud in
                // the order they were created locally.
                string sql = "SELECT * FROM DisplayLayoutOptions with(nolock) WHERE ClientID = '" + lvClientID.Replace("'", "''") + "' and SyncDirection = 'UP'  ORDER BY ID Asc";
                DataTable dtLayoutData = AmaliDs.FillDataTable(sql, localHazelConnection);
                int currentRecord = 0;
                int RecordCount = dtLayoutData.Rows.Count;

                if (dtLayoutData.Rows.Count > 0)
                {
                    // All cloud deletes run before any insert. If two local UP rows share a
                    // ComputerName, both are inserted into the cloud, unlike the users sync, which
                    // deletes again before each insert.
                    foreach (DataRow row in dtLayoutData.Rows)
                    {
                        string strQuery = "delete from [DisplayLayoutOptions] where [ComputerName] = '" + row["ComputerName"].ToString().Replace("'", "''") + "' and ClientID = '" + lvClientID.Replace("'", "''") + "' ";
                        ExcecuteSQLQuery(strQuery, false, "Hazel", cloudHazelConnection);
                    }
                    foreach (DataRow row  in dtLayoutData.Rows)
                    {
                        // SyncDirection is not in this column list, so the cloud row gets whatever
                        // the table supplies for that column.
                        SqlCommand cmd = new SqlCommand("INSERT INTO [dbo].[DisplayLayoutOptions]([ComputerName],[HazelPOSCategoryWidth],[HazelPOSItemWidth],[HazelPOSFrameItemHeight],[HazelPOSListItemHeight],[DateOfEntry],[UserName],ClientID)" +
                        "VALUES (@ComputerName,@HazelPOSCategoryWidth,@HazelPOSItemWidth,@HazelPOSFrameItemHeight,@HazelPOSListItemHeight,@DateOfEntry,@UserName,@ClientID)");
                        cmd.Parameters.AddWithValue("@ComputerName", row["ComputerName"].ToString());
                        cmd.Parameters.AddWithValue("@HazelPOSCategoryWidth", row["HazelPOSCategoryWidth"].ToString());
                        cmd.Parameters.AddWithValue("@HazelPOSItemWidth", row["HazelPOSItemWidth"].ToString());
                        cmd.Parameters.AddWithValue("@HazelPOSFrameItemHeight", row["HazelPOSFrameItemHeight"].ToString());
                        cmd.Parameters.AddWithValue("@HazelPOSListItemHeight", row["HazelPOSListItemHeight"].ToString());
                        // DateOfEntry goes through the same DateText handling as the user dates.
                        cmd.Parameters.AddWithValue("@DateOfEntry", DateText(row["DateOfEntry"].ToString()));
                        cmd.Parameters.AddWithValue("@UserName", row["UserName"].ToString());
                        cmd.Parameters.AddWithValue("@ClientID", row["ClientID"].ToString());
                        cmd.CommandType = CommandType.Text;
                        try
                        {
                            string execStr = ConvertCommandParamatersToLiteralValues(cmd).Replace("'Sig,", "',");
                            var res = "";
                            // This uses the same five-attempt retry as the users sync, including
                            // the pre-login handshake message.
                            for (int tries = 1; ; tries++)
                            {
                                res = ExcecuteSQLQuery(execStr, false, "Hazel", cloudHazelConnection);
                                if (tries < 5 && ((res.Contains("timeout") || res.Contains("This may have occured because all pooled connections were in use and max pool size was reached")) || res.Contains("but then an error occurred during the pre-login handshake")))
                                {
                                    WriteLog(" Retrying...\n" + res);
                                    System.Threading.Thread.Sleep(2000);
                                }
                                else
                                {
                                    break;
                                }
                            }
                            // A failed insert leaves the local row flagged UP. The cloud rows for
                            // that computer have already been deleted, so the cloud has no layout
                            // for it until a later run succeeds.
                            if (res != "Success")
                            {
                                WriteLog(" The sql error that caused the exception is \n" + execStr);
                            }
                            else
                            {
                                // The local flag is cleared by ComputerName alone, with no
                                // ClientID filter, so every local row for that computer is marked
                                // "None".
                                res = ExcecuteSQLQuery("Update DisplayLayoutOptions set SyncDirection  = 'None' where [ComputerName] = '" + row["ComputerName"].ToString().Replace("'", "''") + "'", false, "Chess", localHazelConnection);
                                WriteLog(" SyncHazelDisplayLayoutOptions Update SQL on Local result =" + res);
                            }
                        }
                        catch (Exception ex)
                        {
                            if (ex.Message.Contains("A network-related or instance-specific error occurred while estab") || ex.Message.Contains("but then an error occurred during the pre-login handshake"))
                            {
                                ;
                            }
                            else
                            {
                                WriteLog(" SyncHazelDisplayLayoutOptions An exception occurred while synching the data :\n" + ex.Message);
                            }
                        }
                        currentRecord++;
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("A network-related or instance-specific error occurred while estab") || ex.Message.Contains("but then an error occurred during the pre-login handshake"))
                {
                    ;
                }
                else
                {
                    // Errors from the back-fill, the local read or the parameter building land
                    // here and stop the remaining rows.
                    WriteLog(" SyncHazelDisplayLayoutOptions An error occured while running printoption sync to cloud :  " + ex.Message);
                }
            }
            return "";
        }

        /// <summary>
        /// Sends local print options flagged UP to the cloud. The method contains no await, so it
        /// runs synchronously, and its outcome appears only in the log.
        /// </summary>
        private async void SyncHazelPrintOptions()
        {
            string cloudHazelConnection = HazelWebAccessService.Properties.Settings.Default.AmaliCloudConnection;
            string lvClientID = "";
            string localHazelConnection = "";
            try
            {
                localHazelConnection = HazelWebAccessService.Properties.Settings.Default.LocalHazelDBConnection;
                lvClientID = GetClientID(localHazelConnection);
                if (lvClientID == null) return;
                if (lvClientID == "") return;
                DataServer AmaliDs = new DataServer();
                string sqlUpdate = @"UPDATE PrintOptions SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID IS NULL;
                                    UPDATE PrintOptions SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID = '';";
                ExcecuteSQLQuery(sqlUpdate, false, "Chess", localHazelConnection);

                // Rows are ordered by ComputerName rather than by ID.
                string sql = "SELECT * FROM PrintOptions with(nolock) WHERE ClientID = '" + lvClientID.Replace("'", "''") + "' and SyncDirection  = 'UP' ORDER BY ComputerName Asc";
                DataTable dtPrintOptionData = AmaliDs.FillDataTable(sql, localHazelConnection);
                int currentRecord = 0;
                int RecordCount = dtPrintOptionData.Rows.Count;

                if (dtPrintOptionData.Rows.Count > 0)
                {
                    // Every cloud row for each computer and client is deleted before any insert.
                    // Duplicate ComputerName rows are therefore all inserted, as in the layout
                    // sync.
                    foreach (DataRow row in dtPrintOptionData.Rows)
                    {
                        string strQuery = "delete from [PrintOptions] where [ComputerName] = '" + row["ComputerName"].ToString().Replace("'", "''") + "' and ClientID = '" + lvClientID.Replace("'", "''") + "' ";
                        ExcecuteSQLQuery(strQuery, false, "Hazel", cloudHazelConnection);
                    }
                    foreach (DataRow row in dtPrintOptionData.Rows)
                    {
                        // SyncDirection is not sent, so the cloud row's value comes from the
                        // table, not from this code.
                        SqlCommand cmd = new SqlCommand("INSERT INTO [PrintOptions]([ComputerName],[POSPrinter],[CaptainOrderPrinter],[KitchenPrinter],[DateOfEntry],[UserName],[ClientID]) VALUES (@ComputerName,@POSPrinter,@CaptainOrderPrinter,@KitchenPrinter,@DateOfEntry,@UserName,@ClientID)");
                        cmd.Parameters.AddWithValue("@ComputerName", row["ComputerName"].ToString());
                        cmd.Parameters.AddWithValue("@POSPrinter", row["POSPrinter"].ToString());
                        cmd.Parameters.AddWithValue("@CaptainOrderPrinter", row["CaptainOrderPrinter"].ToString());
                        cmd.Parameters.AddWithValue("@KitchenPrinter", row["KitchenPrinter"].ToString());
                        cmd.Parameters.AddWithValue("@UserName", row["UserName"].ToString());
                        // DateOfEntry goes through the same DateText handling as the user dates.
                        cmd.Parameters.AddWithValue("@DateOfEntry", DateText(row["DateOfEntry"].ToString()));
                        cmd.Parameters.AddWithValue("@ClientID", row["ClientID"].ToString());
                        cmd.CommandType = CommandType.Text;
                        try
                        {
                            string execStr = ConvertCommandParamatersToLiteralValues(cmd).Replace("'Sig,", "',");
                            var res = "";
                            for (int tries = 1; ; tries++)
                            {
                                res = ExcecuteSQLQuery(execStr, false, "Hazel", cloudHazelConnection);
                                // This retry checks only the timeout and connection-pool messages.
                                // A pre-login handshake failure ends the loop after one attempt,
                                // unlike the users and layout syncs.
                                if (tries < 5 && ((res.Contains("timeout") || res.Contains("This may have occured because all pooled connections were in use and max pool size was reached"))))
                                {
                                    WriteLog(" Retrying...\n" + res);
                                    System.Threading.Thread.Sleep(2000);
                                }
                                else
                                {
                                    break;
                                }
                            }
                            // A failed insert leaves the local row flagged UP, so it is read again
                            // next run.
                            if (res != "Success")
                            {
                                WriteLog(" SyncHazelPrintOptions The sql error that caused the exception is \n" + execStr);
                            }
                            else
                            {
                                // The local flag is cleared by ComputerName only, for all client
                                // IDs.
                                ExcecuteSQLQuery("Update PrintOptions set SyncDirection  = 'None' where [ComputerName] = '" + row["ComputerName"].ToString().Replace("'", "''") + "'", false, "Chess", localHazelConnection);

                            }
                        }
                        catch (Exception ex)
                        {
                            if (ex.Message.Contains("A network-related or instance-specific error occurred while estab") || ex.Message.Contains("but then an error occurred during the pre-login handshake"))
                            {
                                ;
                            }
                            else
                            {
                                WriteLog(" SyncHazelPrintOptions An exception occurred while synching the data :\n" + ex.Message);
                            }
                        }
                        currentRecord++;
                    }
                }
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("A network-related or instance-specific error occurred while estab") || ex.Message.Contains("but then an error occurred during the pre-login handshake"))
                {
                    ;
                }
                else
                {
                    WriteLog(" SyncHazelPrintOptions An error occured while running printoption sync to cloud :  " + ex.Message);
                }
            }
        }

        /// <summary>
        /// Uploads local expense rows flagged UP to the cloud one at a time. Returns "" when no
        /// client ID is available and "done" otherwise, even when rows failed.
        /// </summary>
        private string SyncHazelExpenses()
        {
            string cloudHazelConnection = HazelWebAccessService.Properties.Settings.Default.AmaliCloudConnection;
            string lvClientID = "";
            string localHazelConnection = "";
            try
            {
                localHazelConnection = HazelWebAccessService.Properties.Settings.Default.LocalHazelDBConnection;
                lvClientID = GetClientID(localHazelConnection);
                if (lvClientID == null) return "";
                if (lvClientID == "") return "";
                DataServer AmaliDs = new DataServer();
                // Besides filling ClientID, this turns empty or NULL SyncDirection values into UP,
                // so expenses saved with no flag are uploaded by the query below.
                string sqlUpdate = @"UPDATE Expenses SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID IS NULL;
                                    UPDATE Expenses SET SyncDirection = 'UP' WHERE SyncDirection = '';
                                    UPDATE Expenses SET SyncDirection = 'UP' WHERE SyncDirection IS NULL;
                                    UPDATE Expenses SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID = '';";
                ExcecuteSQLQuery(sqlUpdate, false, "Chess", localHazelConnection);

                string MyCurrentDate = DateTime.Now.ToString("yyyy/MM/dd");
                // int.Parse throws on an empty or non-numeric setting. The outer catch then logs
                // the error and no expense is synced that run. A setting of "30" gives -30.
                int itemsdaysbackDay = -int.Parse(HazelWebAccessService.Properties.Settings.Default.ExpensesDaysToSynch);
                DateTime ActualDateDebug = DateTime.Now;
                // With -30, AddedTimeItem is 30 days before now, and AddedDateItem holds that day
                // in yyyy/MM/dd form.
                DateTime AddedTimeItem = ActualDateDebug.AddDays(itemsdaysbackDay);
                string AddedDateItem = AddedTimeItem.ToString("yyyy/MM/dd");

                // This query has no ClientID filter, so every local UP row is sent. CONVERT style
                // 111 gives DateFormatted as year/month/day text with no time part. If ExDate
                // cannot be cast on any row, the whole SELECT fails and the outer catch ends the
                // run.
                string sql = "SELECT *, (CONVERT(VARCHAR(11),Cast(ExDate as DateTime),111)) as DateFormatted FROM Expenses with(nolock) WHERE  SyncDirection  = 'UP' ORDER BY ID Asc";

                DataTable dtExpenseData = AmaliDs.FillDataTable(sql, localHazelConnection);
                int currentRecord = 0;
                int RecordCount = dtExpenseData.Rows.Count;

                if (dtExpenseData.Rows.Count > 0)
                {
                    string query = "";
                    
                    foreach (DataRow row in dtExpenseData.Rows)
                    {
                        // The local ID is sent as the cloud row's ID, and no cloud delete comes
                        // before this insert, unlike the other upward syncs.
                        query = "INSERT INTO [Expenses](ID,[ExDate],[Person],[Description],[Category],[Authorizer],[Recipient],[VATPAID],[Amount],[Cashier],[PaymentType],[CategoryCode],[ChequeNumber],[VATAmount],[ShiftDate],[ClientID],SyncDirection)" +
                        "VALUES(@ID,@ExDate,@Person,@Description,@Category,@Authorizer,@Recipient,@VATPAID,@Amount,@Cashier,@PaymentType,@CategoryCode,@ChequeNumber,@VATAmount,@ShiftDate,@ClientID,@SyncDirection)";

                        SqlCommand cmd = new SqlCommand(query);
                        // The ID is also the key used below to clear the local flag after a
                        // successful insert.
                        cmd.Parameters.AddWithValue("@ID", row["ID"].ToString());
                        try
                        {
                            // ExDate uses "MMM", the English month abbreviation such as
                            // 2024/Mar/05 00:00:00, whatever the service's culture. If parsing
                            // fails, the fallback writes the current time instead of dropping the
                            // row.
                            DateTime DT1 = DateTime.Parse(row["DateFormatted"].ToString());
                            cmd.Parameters.AddWithValue("@ExDate", DT1.ToString("yyyy/MMM/dd HH:mm:ss", CultureInfo.InvariantCulture));
                        }
                        catch(Exception)
                        {
                            cmd.Parameters.AddWithValue("@ExDate", DateTime.Now.ToString("yyyy/MMM/dd HH:mm:ss", CultureInfo.InvariantCulture));
                        }
                        cmd.Parameters.AddWithValue("@Person", row["Person"].ToString());
                        cmd.Parameters.AddWithValue("@Description", row["Description"].ToString());
                        cmd.Parameters.AddWithValue("@Category", row["Category"].ToString());
                        cmd.Parameters.AddWithValue("@Authorizer", row["Authorizer"].ToString());
                        cmd.Parameters.AddWithValue("@Recipient", row["Recipient"].ToString());
                        cmd.Parameters.AddWithValue("@VATPAID", row["VATPAID"].ToString());
                        cmd.Parameters.AddWithValue("@Amount", row["Amount"].ToString());
                        cmd.Parameters.AddWithValue("@Cashier", row["Cashier"].ToString());
                        cmd.Parameters.AddWithValue("@PaymentType", row["PaymentType"].ToString());
                        cmd.Parameters.AddWithValue("@CategoryCode", row["CategoryCode"].ToString());
                        cmd.Parameters.AddWithValue("@ChequeNumber", row["ChequeNumber"].ToString());
                        cmd.Parameters.AddWithValue("@VATAmount", row["VATAmount"].ToString());
                        try
                        {
                            // ShiftDate is parsed and formatted with the current culture, because
                            // no culture is passed here. The "/" and ":" in the pattern become
                            // that culture's date and time separators, unlike ExDate, which uses
                            // the invariant culture.
                            DateTime DT1 = DateTime.Parse(row["ShiftDate"].ToString());
                            cmd.Parameters.AddWithValue("@ShiftDate", DT1.ToString("yyyy/MM/dd HH:mm:ss"));
                        }
                        catch (Exception)
                        {
                            // The fallback uses ExDate's day at midnight. This parse sits outside
                            // the inner try, so if it also throws, the outer catch ends the loop
                            // for all remaining rows.
                            DateTime DT2 = DateTime.Parse(row["DateFormatted"].ToString());
                            cmd.Parameters.AddWithValue("@ShiftDate", DT2.ToString("yyyy/MM/dd HH:mm:ss"));
                        }
                        cmd.Parameters.AddWithValue("@CategoryCode", row["CategoryCode"].ToString());
                        cmd.Parameters.AddWithValue("@ClientID", row["ClientID"].ToString());
                        // The cloud copy is stored with SyncDirection "None".
                        cmd.Parameters.AddWithValue("@SyncDirection", "None");
                        cmd.CommandType = CommandType.Text;
                        try
                        {
                            // The same literal conversion and replacement as in the other syncs.
                            string execStr = ConvertCommandParamatersToLiteralValues(cmd).Replace("'Sig,", "',");
                            var res = "";
                            for (int tries = 1; ; tries++)
                            {
                                res = ExcecuteSQLQuery(execStr, false, "Hazel", cloudHazelConnection);
                                // As in the print options sync, a pre-login handshake failure is
                                // not retried. At most five attempts are made.
                                if (tries < 5 && ((res.Contains("timeout") || res.Contains("This may have occured because all pooled connections were in use and max pool size was reached"))))
                                {
                                    WriteLog(" Retrying...\n" + res);
                                    System.Threading.Thread.Sleep(2000);
                                }
                                else
                                {
                                    break;
                                }
                            }
                            // A failed insert keeps the local row flagged UP, so it is sent again
                            // next run with the same ID.
                            if (res != "Success")
                            {
                                WriteLog(" The sql error that caused the exception is \n" + execStr);
                            }
                            else
                            {
                                // Only the row just inserted is cleared, matched by its ID.
                                var sqlupd1 = "Update expenses set SyncDirection  = 'None' where [ID] = '" + row["ID"].ToString().Replace("'", "''") + "'";
                                var res4 = ExcecuteSQLQuery(sqlupd1, false, "Chess", localHazelConnection);
                                WriteLog(" SyncHazelExpenses : sqlupd1 result " + res4);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Connection failures are dropped without logging. The row keeps UP
                            // and is retried on a later run.
                            if (ex.Message.Contains("A network-related or instance-specific error occurred while estab") || ex.Message.Contains("but then an error occurred during the pre-login handshake"))
                            {
                                ;
                            }
                            else
                            {
                                WriteLog(" SyncHazelExpenses An exception occurred while synching the data :\n" + ex.Message);
                            }
                        }
                        currentRecord++;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors from the setting parse, the back-fill, the SELECT or a failed ShiftDate
                // fallback arrive here. The method still returns "done".
                if (ex.Message.Contains("A network-related or instance-specific error occurred while estab") || ex.Message.Contains("but then an error occurred during the pre-login handshake"))
                {
                    ;
                }
                else
                {
                    WriteLog(" SyncHazelExpenses An error occured while running the sync to cloud :  " + ex.Message);
                }
            }
            return "done";
        }
    }
}
