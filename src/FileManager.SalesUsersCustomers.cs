/*
 * Copies data both ways between a local database and a cloud database for one client ID. Each sync
 * method looks up the client ID from the local connection and stops early if it is null or empty.
 * It then fills missing ClientID values in the local table from the Options table.
 * SyncHazelAsyncDown copies cloud invoices marked 'Down' onto matching local invoices and clears
 * the cloud flag. SyncHazelVoids, SyncHazelUsers and SyncHazelCustomers push local rows flagged
 * 'UP' by deleting their cloud copies, inserting fresh ones, then clearing the local flag. Text
 * spliced into SQL goes through EscapeSqlText, and exceptions are logged unless their message
 * matches a network or pre-login handshake failure.
 */
using HazelSMTP;
using System;
using System.Data;
using System.Linq;
using System.Net.Mail;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using HazelWebAccessService.Properties;
using System.Windows.Forms;
using System.Data.SqlClient;
using Priberex.DataServer;

namespace HazelWebAccessService
{
    public partial class FileManager : ServiceBase
    {
        #region sync Hazel Async Down
        /// <summary>
        /// Pulls invoice changes from the cloud into the local database. Only invoices that already
        /// exist locally are updated; nothing is inserted. Each cloud invoice whose local copy was
        /// reached has its SyncDirection set to 'None', so it is not fetched again on the next
        /// call.
        /// </summary>
        private void SyncHazelAsyncDown()
        {

            // This setting is read before the try block, so an exception raised here is not caught
            // by this method, unlike the local setting below.
            string ConnectionStringCloud = Settings.Default.PriberexCloudConnection;

            string CId = "";
            string local_ConnectionString = "";

            try
            {

                local_ConnectionString = Settings.Default.LocalHazelDBConnection;

                // An empty or null client ID ends the run with nothing logged and no query sent to
                // either database.
                CId = GetClientID(local_ConnectionString);
                if (CId == null)
                {
                    return;
                }
                if (CId == "")
                {
                    return;
                }

                DataServer ds = new DataServer();

                // Rows that already carry a ClientID are left alone; only NULL or empty ones take
                // the value from Options. Each subquery must return at most one row, so Options
                // must hold a single non-empty ClientID for these updates to succeed.
                string UpdateStatement = @"UPDATE INVOICE SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID IS NULL;
                                    UPDATE INVOICE SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID = '';
                                    UPDATE sidetails SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID IS NULL;
                                    UPDATE sidetails SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID = ''";

                // In this file every statement run against the local connection passes "Chess" and
                // every cloud statement passes "Hazel". The returned string is not checked here.
                ExcecuteSQLQuery(UpdateStatement, false, "Chess", local_ConnectionString);


                // with(nolock) reads the cloud rows without taking shared locks, so uncommitted
                // rows can appear. ORDER BY InvoiceNo makes the downloads run in ascending
                // invoice-number order.
                string query = "SELECT * FROM invoice with(nolock) WHERE (ClientID = '" + EscapeSqlText(CId) + "' and SyncDirection = 'Down') ORDER BY InvoiceNo";

                DataTable dt = ds.FillDataTable(query, ConnectionStringCloud);

                // With no rows flagged 'Down' for this client nothing is logged and the method
                // ends.
                if (dt.Rows.Count > 0)
                {

                    WriteLog(" SyncHazelAsyncDown Found Records To Download : " + dt.Rows.Count.ToString());
                   
                    // Download invoice data and update the local database

                    foreach (DataRow ExistingSale in dt.Rows)
                    {

                        // The local lookup matches on InvoiceNo alone, with no ClientID filter. If
                        // no local row matches, the inner loop does not run and the cloud row
                        // keeps its 'Down' flag, so it is fetched again on every later run. If two
                        // local rows share the number, both the update and the cloud reset run
                        // twice.
                        string stt = "Select * from [Invoice] where InvoiceNo = '" + EscapeSqlText(ExistingSale["InvoiceNo"].ToString()) + "'";

                        DataTable Invoices = ds.FillDataTable(stt, local_ConnectionString);

                        foreach (DataRow Invoice in Invoices.Rows)
                        {

                            // Every value is turned into quoted text with ToString, so a DBNull in
                            // the cloud becomes an empty string rather than NULL. Numbers and
                            // InvoiceDate arrive as text in the current culture's format, and SQL
                            // Server must be able to convert that text to each column's type. For
                            // example, a Comments value of it's is written as 'it''s' by
                            // EscapeSqlText.
                            string updateSD = @"Update invoice set Amount = '" + EscapeSqlText(ExistingSale["Amount"].ToString()) + "', Discount = '" + EscapeSqlText(ExistingSale["Discount"].ToString()) + "'," +
                            "\tPayments = '" + EscapeSqlText(ExistingSale["Payments"].ToString()) + "'," +
                            "\tBalance\t= '" + EscapeSqlText(ExistingSale["Balance"].ToString()) + "',InvoiceDate = '" + EscapeSqlText(ExistingSale["InvoiceDate"].ToString()) + "'," +
                            "\tCustomerID = '" + EscapeSqlText(ExistingSale["CustomerID"].ToString()) + "',\tCustomerName = '" + EscapeSqlText(ExistingSale["CustomerName"].ToString()) + "'," +
                            "\tCustomerAddress = '" + EscapeSqlText(ExistingSale["CustomerAddress"].ToString()) + "'" +
                            "\t,Paid = '" + EscapeSqlText(ExistingSale["Paid"].ToString()) + "',\tUserName = '" + EscapeSqlText(ExistingSale["UserName"].ToString()) + "'," +
                            "\tDelivered = '" + EscapeSqlText(ExistingSale["Delivered"].ToString()) + "',\tPaymentMode = '" + EscapeSqlText(ExistingSale["PaymentMode"].ToString()) + "'," +
                            "\tWholeSale = '" + EscapeSqlText(ExistingSale["WholeSale"].ToString()) + "',\tIsComplete = '" + EscapeSqlText(ExistingSale["IsComplete"].ToString()) + "'," +
                            "\tPaymentReference = '" + EscapeSqlText(ExistingSale["PaymentReference"].ToString()) + "' ,Comments = '" + EscapeSqlText(ExistingSale["Comments"].ToString()) + "' " +
                               "where InvoiceNo = '" + EscapeSqlText(ExistingSale["InvoiceNo"].ToString()) + "'";

                            // The local update runs before the cloud flag is cleared. Its result
                            // string is ignored, so the cloud reset below still runs unless this
                            // call throws.
                            ExcecuteSQLQuery(updateSD, false, "Chess", local_ConnectionString);

                            // The reset is filtered by both InvoiceNo and ClientID, so an invoice
                            // of another client with the same number keeps its flag.
                            ExcecuteSQLQuery("Update Invoice Set SyncDirection  = 'None' where InvoiceNo = '" + EscapeSqlText(ExistingSale["InvoiceNo"].ToString()) + "'  and ClientID  = '" + EscapeSqlText(CId) + "'", false, "Hazel", ConnectionStringCloud);
                        }

                    }

                }

            }
            catch (Exception ex)
            {
                // Messages containing either fragment are dropped without logging, so an
                // unreachable server leaves no trace in the log. Any invoices not yet reached keep
                // their 'Down' flag in the cloud.
                if (ex.Message.Contains("A network-related or instance-specific error occurred while estab") == false && ex.Message.Contains("but then an error occurred during the pre-login handshake") == false)
                {
                    WriteLog(" SyncHazelAsyncDown An error occured while running the sync to cloud :  " + ex.Message);
                }

            }

        }
        #endregion

        #region sync Hazel Voids to cloud
        /// <summary>
        /// Pushes the local void lines of each invoice with a line flagged 'UP' to the cloud. For
        /// each invoice number, the cloud rows are deleted first and then the local rows are
        /// inserted. After a row's insert succeeds, its local flag is set to 'None'.
        /// </summary>
        private void SyncHazelVoids()
        {
           
            string ConnectionStringCloud = Settings.Default.PriberexCloudConnection;

            string CId = "";
            string local_ConnectionString = "";

            try
            {
                local_ConnectionString = Settings.Default.LocalHazelDBConnection;

                // The same early exit as the download applies. A missing client ID stops the run
                // before any void row is read.
                CId =  GetClientID(local_ConnectionString);
                if (CId == null)
                {
                  
                    return;
                }
                if (CId == "")
                {
                   
                    return;
                }


                DataServer ds = new DataServer();

                // Only void rows with a NULL or empty ClientID are stamped from Options, just as
                // the invoice tables are in the download.
                string UpdateStatement = @"UPDATE SIVoidDetails SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID IS NULL;
                                    UPDATE SIVoidDetails SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID = '';";

                ExcecuteSQLQuery(UpdateStatement, false, "Chess", local_ConnectionString);


                // Every void line of an invoice that has a line flagged 'UP' is read, because the
                // delete below removes all of that invoice's cloud lines. Ordering by InvoiceNo
                // groups the void lines of each invoice together for the delete and insert passes.
                string query = "SELECT * FROM SIVoidDetails with(nolock) WHERE ClientID = '" + EscapeSqlText(CId) + "' and InvoiceNo in (select InvoiceNo from SIVoidDetails where SyncDirection  = 'UP') ORDER BY InvoiceNo";


                // The inner subquery selecting flagged invoice numbers has no ClientID filter, but
                // the outer ClientID filter still limits which rows are sent.
                DataTable dt = ds.FillDataTable(query, local_ConnectionString);

                if (dt.Rows.Count > 0)
                {
                    // Statement builds up one cloud batch of delete commands. The same variable is
                    // later reused for the insert text.
                    string Statement = "";

                    // clean up the data to be inserted 
                    foreach (DataRow dataRow in dt.Rows)
                    {
                        // One delete is appended per void row, not per invoice. An invoice with
                        // three void lines therefore produces three identical deletes; the first
                        // removes the cloud rows and the other two match nothing.
                        Statement = Statement +
                             "delete from [SIVoidDetails] where [InvoiceNo] = '" + EscapeSqlText(dataRow["InvoiceNo"].ToString()) +
                                  "' and ClientID = '" + EscapeSqlText(CId) + "' ;";

                    }

                    // All deletes go in one batch before any insert. The result is not checked, so
                    // the insert pass runs unless this call throws.
                    ExcecuteSQLQuery(Statement, false, "Hazel", ConnectionStringCloud);


                    // insert the new data into the cloud
                    var failedInvoices = new System.Collections.Generic.List<string>();
                    // Rows are inserted one at a time, so each has its own retry and its own flag
                    // handling.
                    foreach (DataRow dataRow in dt.Rows)
                    {
                        Statement =
                            @"INSERT INTO [dbo].[SIVoidDetails]([InvoiceNo],[ProductId],[TransactionTime],[SellingPrice],[VoidReason],[VoidedBy],[Specification],[ClientID],[ApprovedBy],[ShiftDate],[ComputerName]) VALUES (@InvoiceNo,@ProductId,@TransactionTime,@SellingPrice,@VoidReason,@VoidedBy,@Specification,@ClientID,@ApprovedBy,@ShiftDate,@ComputerName)";

                        // The command is never given a connection or executed. It only carries the
                        // parameter values that are turned into literal SQL below.
                        SqlCommand command = new SqlCommand(Statement);

                        command.Parameters.AddWithValue("@InvoiceNo", dataRow["InvoiceNo"].ToString());
                        command.Parameters.AddWithValue("@ProductId", dataRow["ProductId"].ToString());
                        // DBNull.ToString gives an empty string, and DateTime.Parse throws on it.
                        // That exception lands in the inner catch: the row is logged but not added
                        // to failedInvoices, and its flag is not changed there.
                        DateTime dtTransactionTime = DateTime.Parse(dataRow["TransactionTime"].ToString());
                        // Fractional seconds are dropped by this pattern. In .NET custom formats
                        // the '/' is the current culture's date separator, so the text matches the
                        // pattern literally only under cultures that use '/'.
                        command.Parameters.AddWithValue("@TransactionTime", dtTransactionTime.ToString("yyyy/MM/dd HH:mm:ss"));
                        command.Parameters.AddWithValue("@SellingPrice", dataRow["SellingPrice"].ToString());
                        command.Parameters.AddWithValue("@VoidReason", dataRow["VoidReason"].ToString());
                        command.Parameters.AddWithValue("@VoidedBy", dataRow["VoidedBy"].ToString());
                        command.Parameters.AddWithValue("@Specification", dataRow["Specification"].ToString());
                        command.Parameters.AddWithValue("@ClientID", dataRow["ClientID"].ToString());
                        command.Parameters.AddWithValue("@ApprovedBy", dataRow["ApprovedBy"].ToString());
                        // ShiftDate is passed as its raw ToString text, unlike TransactionTime,
                        // which is reparsed and reformatted.
                        command.Parameters.AddWithValue("@ShiftDate", dataRow["ShiftDate"].ToString());
                        command.Parameters.AddWithValue("@ComputerName", dataRow["ComputerName"].ToString());

                        command.CommandType = CommandType.Text;

                        try
                        {
                            // The SQL text produced from the command, with every 'Sig, turned into
                            // ',, is what is sent to the cloud. The same text is logged if the
                            // insert fails.
                            var insertSql = ConvertCommandParamatersToLiteralValues(command).Replace("'Sig,", "',");
                             // The result is compared with the exact string "Success" below; any
                             // other text counts as a failure.
                             string result = ExcecuteSQLQuery(insertSql, false, "Hazel", ConnectionStringCloud);
                            
                            // Transient failures are detected by matching text in the returned
                            // message: timeout, pool exhaustion, or handshake failure. The insert
                            // is tried up to five times, two seconds apart, while the message
                            // matches one of these.
                            for (int tries = 1; tries < 5 && (result.Contains("timeout") == true || result.Contains("This may have occured because all pooled connections were in use and max pool size was reached") == true || result.Contains("but then an error occurred during the pre-login handshake") == true); tries++)
                            {

                                WriteLog(" Retrying...\n" + result);
                                // Each retry blocks this thread for two seconds. With at most four
                                // retries after the first attempt, one row can wait up to 8
                                // seconds in sleeps alone.
                                System.Threading.Thread.Sleep(2000);
                                result = ExcecuteSQLQuery(insertSql, false, "Hazel", ConnectionStringCloud);
                            }

                            // Any result other than "Success" sets the invoice's lines back to
                            // 'UP', so the whole invoice is sent again on the next run. Its cloud
                            // rows were already deleted in the pass above.
                            if (result != "Success")
                            {
                                // The whole literal insert, with every column value, is written to
                                // the log.
                                WriteLog(" SyncHazelVoids The sql error that caused the exception is \n" + insertSql);
                                // Recording the invoice number stops later successful lines of the
                                // same invoice from clearing its flag during this run.
                                failedInvoices.Add(dataRow["InvoiceNo"].ToString());
                                // All local lines with this InvoiceNo, for any ClientID, are set
                                // back to 'UP'. This includes lines that were already marked
                                // 'None' by an earlier success in this loop.
                                ExcecuteSQLQuery("Update SIVoidDetails set SyncDirection  = 'UP' where [InvoiceNo] = '" + EscapeSqlText(dataRow["InvoiceNo"].ToString()) + "'", false, "Chess", local_ConnectionString);
                                continue;
                            }


                            // The flag is reset for every void line with this InvoiceNo, with no
                            // ClientID filter, each time one line's insert succeeds, unless a line
                            // of that invoice failed in this run.
                            if (failedInvoices.Contains(dataRow["InvoiceNo"].ToString())) continue;
                            // Worked order for an invoice with lines A, B, C: A succeeds and sets
                            // all three to 'None'; B fails, so all three go back to 'UP' and the
                            // invoice is recorded; C succeeds but is skipped here. The invoice
                            // therefore ends as 'UP'.
                            string theQuery = "Update SIVoidDetails set SyncDirection  = 'None' where [InvoiceNo] = '" + EscapeSqlText(dataRow["InvoiceNo"].ToString()) +"'";
                            ExcecuteSQLQuery(theQuery, false, "Chess", local_ConnectionString);

                        }

                        catch (Exception ex)
                        {
                            // The filtered network messages are dropped silently. Every other
                            // exception from building or running this row's insert is logged, and
                            // the loop moves on to the next row.
                            if (ex.Message.Contains("A network-related or instance-specific error occurred while estab") == false && ex.Message.Contains("but then an error occurred during the pre-login handshake") == false)
                            {
                                WriteLog(" SyncHazelVoids An exception occurred while synching the data :\n" + ex.Message);
                            }

                        }

                    }
                }

            }
            catch (Exception ex)
            {
                // Catches failures from the setup steps, the read and the delete batch. If it
                // fires, no further rows are handled in this run.
                if (ex.Message.Contains("A network-related or instance-specific error occurred while estab") == false && ex.Message.Contains("but then an error occurred during the pre-login handshake") == false)
                {
                    WriteLog(" SyncHazelVoids An error occured while running the sync to cloud :  " + ex.Message);
                }
            }

        }
        #endregion

        #region Sync Hazel Users to cloud
        /// <summary>
        /// Pushes user rows of the exk table flagged 'UP' to the cloud. Each user is deleted from
        /// the cloud by user name and client, then re-inserted with SyncDirection 'None'. Returns
        /// "" when no client ID is found and "done" otherwise, even when an exception was caught
        /// and logged.
        /// </summary>
        private string SyncHazelUsers()
        {
         
            string ConnectionStringCloud = Settings.Default.PriberexCloudConnection;

            string CId = "";
            string local_ConnectionString = "";

            try
            {
                local_ConnectionString = Settings.Default.LocalHazelDBConnection;


                CId =  GetClientID(local_ConnectionString);
                if (CId == null)
                {
                    return "";
                }
                if (CId == "")
                {
                    return "";
                }


                DataServer ds = new DataServer();

                // Only exk rows with a NULL or empty ClientID take the Options value before the
                // flagged rows are read.
                string UpdateStatement = @"UPDATE exk SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID IS NULL;
                                    UPDATE exk SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID = '';";

                ExcecuteSQLQuery(UpdateStatement, false, "Chess", local_ConnectionString);

                string query = "SELECT * FROM exk with(nolock) WHERE ClientID = '" + EscapeSqlText(CId) + "' and SyncDirection  = 'UP'";

                DataTable dt = ds.FillDataTable(query, local_ConnectionString);

                // This is the number of rows read for sending, logged before any insert runs, not
                // the number that succeed.
                int SyncedCount = dt.Rows.Count;


                if (SyncedCount > 0)
                {
                    WriteLog(" SyncHazelUsers Count " + SyncedCount.ToString() );
                }

                if (dt.Rows.Count > 0)
                {

                    // clean up the data to be inserted 
                    foreach (DataRow UserAccount in dt.Rows)
                    {
                        // Each user gets its own cloud delete, scoped to this ClientID. The result
                        // is not checked, and every delete finishes before the first insert.
                        string DeleteStatement =
                             "delete from [exk] where [User Name] = '" + EscapeSqlText(UserAccount["User Name"].ToString()) +
                                  "' and ClientID = '" + EscapeSqlText(CId) + "' ";

                        ExcecuteSQLQuery(DeleteStatement, false, "Hazel", ConnectionStringCloud);

                    }


                    // insert the new data into the cloud
                    foreach (DataRow UserAccount in dt.Rows)
                    {

                        // The cloud row's SyncDirection is set from a parameter fixed to 'None',
                        // not copied from the local 'UP' value.
                        var command = new SqlCommand(@"INSERT INTO [dbo].[Exk]([User Name],[Password],[User Level],[IDNumber],[Address],[Email],[MobileNo],[DateTime],[DateCreated],[TimeIn],[UpdatedBy],[LoggedIn],[Add],[Delete],[Edit],[Inventory],[Reports],[Locked],[Logs],[Users],[CanChangePwd],[MustChangePwd],[Accounts],[Void],[Backup],[Restore],[Customers],[POS],[SystemAdmin],[Orders],[CreatedBy],[WebAccess],[FullNames],[RolNotify],[BackGroundColour],[MouseOverColour],[Font],[FontColour],[FieldColour],[FocusColour],[TextColour],[StartUp],[FontSize],[FontItalic],[MouseOver],[FontName],[AccessCode],[CanCloseBill],[CategoriesAssigned],[MSRCOde],[Discount],[ClientID],[Rooms],SyncDirection)     VALUES(@UserName ,@Password ,@UserLevel,@IDNumber,@Address ,@Email,@MobileNo,@DateTime ,@DateCreated ,@TimeIn,@UpdatedBy,@LoggedIn ,@Add ,@Delete ,@Edit,@Inventory,@Reports,@Locked,@Logs,@Users,@CanChangePwd,@MustChangePwd,@Accounts,@Void,@Backup,@Restore,@Customers,@POS,@SystemAdmin,@Orders,@CreatedBy,@WebAccess ,@FullNames ,@RolNotify ,@BackGroundColour,@MouseOverColour,@Font ,@FontColour,@FieldColour,@FocusColour,@TextColour,@StartUp ,@FontSize,@FontItalic,@MouseOver,@FontName,@AccessCode ,@CanCloseBill ,@CategoriesAssigned ,@MSRCOde ,@Discount ,@ClientID ,@Rooms,@SyncDirection)");


                        command.Parameters.AddWithValue("@UserName", UserAccount["User Name"].ToString());
                        command.Parameters.AddWithValue("@Password", UserAccount["Password"].ToString());
                        command.Parameters.AddWithValue("@UserLevel", UserAccount["User Level"].ToString());
                        command.Parameters.AddWithValue("@IDNumber", UserAccount["IDNumber"].ToString());
                        command.Parameters.AddWithValue("@Address", UserAccount["Address"].ToString());
                        // Both timestamps go through DateTime.Parse, so an empty or NULL DateTime
                        // or DateCreated throws for this user. The inner catch then logs it and
                        // leaves the user flagged 'UP' locally.
                        DateTime dtDateTime = DateTime.Parse(UserAccount["DateTime"].ToString());
                        command.Parameters.AddWithValue("@DateTime", dtDateTime.ToString("yyyy/MM/dd HH:mm:ss"));
                        DateTime dtDateCreated = DateTime.Parse(UserAccount["DateCreated"].ToString());
                        command.Parameters.AddWithValue("@DateCreated", dtDateCreated.ToString("yyyy/MM/dd HH:mm:ss"));
                        command.Parameters.AddWithValue("@Email", UserAccount["Email"].ToString());
                        command.Parameters.AddWithValue("@MobileNo", UserAccount["MobileNo"].ToString());
                        // TimeIn is sent as raw text, without the reformatting applied to DateTime
                        // and DateCreated.
                        command.Parameters.AddWithValue("@TimeIn", UserAccount["TimeIn"].ToString());
                        command.Parameters.AddWithValue("@UpdatedBy", UserAccount["UpdatedBy"].ToString());
                        command.Parameters.AddWithValue("@LoggedIn", UserAccount["LoggedIn"].ToString());
                        command.Parameters.AddWithValue("@Add", UserAccount["Add"].ToString());
                        command.Parameters.AddWithValue("@Delete", UserAccount["Delete"].ToString());
                        command.Parameters.AddWithValue("@Edit", UserAccount["Edit"].ToString());
                        command.Parameters.AddWithValue("@Inventory", UserAccount["Inventory"].ToString());
                        command.Parameters.AddWithValue("@Reports", UserAccount["Reports"].ToString());
                        command.Parameters.AddWithValue("@Locked", UserAccount["Locked"].ToString());
                        command.Parameters.AddWithValue("@Logs", UserAccount["Logs"].ToString());
                        command.Parameters.AddWithValue("@Users", UserAccount["Users"].ToString());
                        command.Parameters.AddWithValue("@CanChangePwd", UserAccount["CanChangePwd"].ToString());
                        command.Parameters.AddWithValue("@MustChangePwd", UserAccount["MustChangePwd"].ToString());
                        command.Parameters.AddWithValue("@Accounts", UserAccount["Accounts"].ToString());
                        command.Parameters.AddWithValue("@Void", UserAccount["Void"].ToString());
                        command.Parameters.AddWithValue("@Backup", UserAccount["Backup"].ToString());
                        command.Parameters.AddWithValue("@Restore", UserAccount["Restore"].ToString());
                        command.Parameters.AddWithValue("@Customers", UserAccount["Customers"].ToString());
                        command.Parameters.AddWithValue("@POS", UserAccount["POS"].ToString());
                        command.Parameters.AddWithValue("@SystemAdmin", UserAccount["SystemAdmin"].ToString());
                        command.Parameters.AddWithValue("@Orders", UserAccount["Orders"].ToString());
                        command.Parameters.AddWithValue("@CreatedBy", UserAccount["CreatedBy"].ToString());
                        command.Parameters.AddWithValue("@WebAccess", UserAccount["WebAccess"].ToString());
                        command.Parameters.AddWithValue("@FullNames", UserAccount["FullNames"].ToString());
                        command.Parameters.AddWithValue("@RolNotify", UserAccount["RolNotify"].ToString());
                        command.Parameters.AddWithValue("@BackGroundColour", UserAccount["BackGroundColour"].ToString());
                        command.Parameters.AddWithValue("@MouseOverColour", UserAccount["MouseOverColour"].ToString());
                        command.Parameters.AddWithValue("@Font", UserAccount["Font"].ToString());
                        command.Parameters.AddWithValue("@FontColour", UserAccount["FontColour"].ToString());
                        command.Parameters.AddWithValue("@FieldColour", UserAccount["FieldColour"].ToString());
                        command.Parameters.AddWithValue("@FocusColour", UserAccount["FocusColour"].ToString());
                        command.Parameters.AddWithValue("@TextColour", UserAccount["TextColour"].ToString());
                        command.Parameters.AddWithValue("@StartUp", UserAccount["StartUp"].ToString());
                        command.Parameters.AddWithValue("@FontSize", UserAccount["FontSize"].ToString());
                        command.Parameters.AddWithValue("@FontItalic", UserAccount["FontItalic"].ToString());
                        command.Parameters.AddWithValue("@MouseOver", UserAccount["MouseOver"].ToString());
                        command.Parameters.AddWithValue("@FontName", UserAccount["FontName"].ToString());
                        command.Parameters.AddWithValue("@AccessCode", UserAccount["AccessCode"].ToString());
                        command.Parameters.AddWithValue("@CanCloseBill", UserAccount["CanCloseBill"].ToString());
                        command.Parameters.AddWithValue("@CategoriesAssigned", UserAccount["CategoriesAssigned"].ToString());
                        command.Parameters.AddWithValue("@MSRCOde", UserAccount["MSRCOde"].ToString());
                        command.Parameters.AddWithValue("@Discount", UserAccount["Discount"].ToString());
                        command.Parameters.AddWithValue("@Rooms", UserAccount["Rooms"].ToString());
                        command.Parameters.AddWithValue("@SyncDirection", "None");
                        command.Parameters.AddWithValue("@ClientID", UserAccount["ClientID"].ToString());

                        command.CommandType = CommandType.Text;

                        try
                        {
                            var insertSql = ConvertCommandParamatersToLiteralValues(command).Replace("'Sig,", "',");

                            // Unlike the void sync, this command is run directly with its
                            // parameters on a new cloud connection, which the using block closes.
                            // If the insert throws, the local flag is not cleared, so the user is
                            // sent again next run. Its cloud row was already deleted above.
                            using (SqlConnection conn = new SqlConnection(ConnectionStringCloud))
                            {
                                conn.Open();
                                command.Connection = conn;
                                SqlDataReader myReader;
                                myReader = command.ExecuteReader();
                                myReader.Close();
                            }

                            // Reaching this line means ExecuteReader did not throw. The result is
                            // then set directly to "Success", so the checks that follow always
                            // lead to the flag reset.
                            string result = "Success";
                            
                            WriteLog(" SyncHazelUsers update done, result =" + result);
                            while (result.Contains("timeout") == true || result.Contains("This may have occured because all pooled connections were in use and max pool size was reached") == true || result.Contains("but then an error occurred during the pre-login handshake") == true)
                            {
                                WriteLog(" SyncHazelUsers Retrying...\n" + result);

                            }

                            if (result != "Success")
                            {
                                WriteLog(" SyncHazelUsers The sql error that caused the exception is for user " + UserAccount["User Name"].ToString());
                                continue;
                            }


                            // The local reset matches on User Name alone, with no ClientID filter.
                            ExcecuteSQLQuery("Update exk set SyncDirection  = 'None' where [User Name] = '" + EscapeSqlText(UserAccount["User Name"].ToString()) + "'", false, "Chess", local_ConnectionString);
                            WriteLog(" SyncHazelUsers Successfully synched User" + UserAccount["User Name"].ToString());



                        }

                        catch (Exception ex)
                        {
                            // A failed user is logged here unless the message matches a network
                            // failure. The loop then continues with the next user.
                            if (ex.Message.Contains("A network-related or instance-specific error occurred while estab") == false  && ex.Message.Contains("but then an error occurred during the pre-login handshake") == false)
                            {
                                WriteLog(" An exception occurred while synching the data :\n" + ex.Message);
                            }

                        }

                    }

                }

            }
            catch (Exception ex)
            {
                // This catches failures from the setup update, the read, or a cloud delete. Users
                // after the failure point are not sent in this run.
                if (ex.Message.Contains("A network-related or instance-specific error occurred while estab") == false && ex.Message.Contains("but then an error occurred during the pre-login handshake") == false)
                {
                    WriteLog(" An error occured while running printoption sync to cloud :  " + ex.Message);
                }
            }

            // Callers receive "done" whether or not any user was sent.
            return "done";
        }

        #endregion

        #region Sync Hazel Customers to cloud
        /// <summary>
        /// Pushes customer rows flagged 'UP' to the cloud in the same delete-then-insert pattern as
        /// the users sync. The local CustomerId is kept so that later deletes and flag resets match
        /// the same row. Returns "" for a missing client ID and "done" otherwise.
        /// </summary>
        private string SyncHazelCustomers()
        {
            string ConnectionStringCloud = Settings.Default.PriberexCloudConnection;
            string CId = "";
            string local_ConnectionString = "";

            try
            {

                local_ConnectionString = Settings.Default.LocalHazelDBConnection;

                CId = GetClientID(local_ConnectionString);
                

                if (CId == null)
                {
                    return "";
                }
                if (CId == "")
                {
                    return "";
                }
                DataServer ds = new DataServer();
                // Only NULL or empty ClientID values in Customers are filled from Options.
                string UpdateStatement = @"UPDATE Customers SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID IS NULL;
                                    UPDATE Customers SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID = '';";

                ExcecuteSQLQuery(UpdateStatement, false, "Chess", local_ConnectionString);

                string query = "SELECT * FROM Customers with(nolock) WHERE ClientID = '" + EscapeSqlText(CId) + "' and SyncDirection  = 'UP'";

                DataTable dt = ds.FillDataTable(query, local_ConnectionString);

                int SyncedCount = dt.Rows.Count;


                if (SyncedCount > 0)
                {
                    WriteLog(" SyncHazelCustomers Count " + SyncedCount.ToString() );
                }

                if (dt.Rows.Count > 0)
                {

                    // clean up the data to be inserted 
                    foreach (DataRow Customer in dt.Rows)
                    {
                        // The cloud delete is keyed by CustomerId and ClientID, so another
                        // client's customer with the same id is untouched.
                        string DeleteStatement =
                             "delete from [Customers] where [CustomerId] = '" + EscapeSqlText(Customer["CustomerId"].ToString()) +
                                  "' and ClientID = '" + EscapeSqlText(CId) + "' ";

                        ExcecuteSQLQuery(DeleteStatement, false, "Hazel", ConnectionStringCloud);

                    }


                    // insert the new data into the cloud
                    foreach (DataRow Customer in dt.Rows)
                    {

                        // IDENTITY_INSERT is switched on in the same batch, so the explicit
                        // CustomerId is accepted. This requires the cloud Customers table to have
                        // an identity column. The setting lasts for that one connection, which is
                        // closed right after the insert.
                        SqlCommand command = new SqlCommand(@"SET IDENTITY_INSERT Customers ON;INSERT INTO [dbo].[Customers](CustomerId, [CustomerName],[CustomerAddress],[Balance],[Mobile],[Email],[DateBroughtFwd],[BalBroughtFwd],[Nationality],[IdentificationNumber],[Company],[Profession],[BillingInstructions],[ArrivalDate],[DepartureDate],[Destination],[Comments],[SalesPerson],[UserName],[DateOfEntry],[CreditLimit],[PostalCode],[Town],[BirthDay],[Anniversary],[AdvanceCredit],[FirstName],[ClientID],[SyncDirection],[BranchDetails],[UseWholeSalePrice])     VALUES(@CustomerId, @CustomerName,@CustomerAddress,@Balance,@Mobile,@Email,@DateBroughtFwd,@BalBroughtFwd,@Nationality,@IdentificationNumber,@Company,@Profession,@BillingInstructions,@ArrivalDate,@DepartureDate,@Destination,@Comments,@SalesPerson,@UserName,@DateOfEntry,@CreditLimit,@PostalCode,@Town,@BirthDay,@Anniversary,@AdvanceCredit,@FirstName,@ClientID,@SyncDirection,@BranchDetails,@UseWholeSalePrice)");


                        // Every value, including dates and numbers, is passed as the text returned
                        // by ToString. A DBNull therefore becomes an empty string, which the cloud
                        // must convert to the column's type.
                        command.Parameters.AddWithValue("@CustomerId", Customer["CustomerId"].ToString());
                        command.Parameters.AddWithValue("@CustomerName", Customer["CustomerName"].ToString());
                        command.Parameters.AddWithValue("@CustomerAddress", Customer["CustomerAddress"].ToString());
                        command.Parameters.AddWithValue("@Balance", Customer["Balance"].ToString());
                        command.Parameters.AddWithValue("@Mobile", Customer["Mobile"].ToString());
                        command.Parameters.AddWithValue("@PostalCode", Customer["PostalCode"].ToString());
                        command.Parameters.AddWithValue("@Email", Customer["Email"].ToString());
                        command.Parameters.AddWithValue("@DateBroughtFwd", Customer["DateBroughtFwd"].ToString());
                        command.Parameters.AddWithValue("@BalBroughtFwd", Customer["BalBroughtFwd"].ToString());
                        command.Parameters.AddWithValue("@Nationality", Customer["Nationality"].ToString());
                        command.Parameters.AddWithValue("@IdentificationNumber", Customer["IdentificationNumber"].ToString());
                        command.Parameters.AddWithValue("@Company", Customer["Company"].ToString());
                        command.Parameters.AddWithValue("@Profession", Customer["Profession"].ToString());
                        command.Parameters.AddWithValue("@BillingInstructions", Customer["BillingInstructions"].ToString());
                        command.Parameters.AddWithValue("@ArrivalDate", Customer["ArrivalDate"].ToString());
                        command.Parameters.AddWithValue("@DepartureDate", Customer["DepartureDate"].ToString());
                        command.Parameters.AddWithValue("@Destination", Customer["Destination"].ToString());
                        command.Parameters.AddWithValue("@Comments", Customer["Comments"].ToString());
                        command.Parameters.AddWithValue("@SalesPerson", Customer["SalesPerson"].ToString());
                        command.Parameters.AddWithValue("@UserName", Customer["UserName"].ToString());
                        command.Parameters.AddWithValue("@DateOfEntry", Customer["DateOfEntry"].ToString());
                        command.Parameters.AddWithValue("@CreditLimit", Customer["CreditLimit"].ToString());
                        command.Parameters.AddWithValue("@Town", Customer["Town"].ToString());
                        command.Parameters.AddWithValue("@BirthDay", Customer["BirthDay"].ToString());
                        command.Parameters.AddWithValue("@Anniversary", Customer["Anniversary"].ToString());
                        command.Parameters.AddWithValue("@AdvanceCredit", Customer["AdvanceCredit"].ToString());
                        command.Parameters.AddWithValue("@FirstName", Customer["FirstName"].ToString());
                        command.Parameters.AddWithValue("@ClientID", Customer["ClientID"].ToString());
                        // As with users, the cloud copy is stored with SyncDirection 'None'.
                        command.Parameters.AddWithValue("@SyncDirection", "None");
                        command.Parameters.AddWithValue("@BranchDetails", Customer["BranchDetails"].ToString());
                        command.Parameters.AddWithValue("@UseWholeSalePrice", Customer["UseWholeSalePrice"].ToString());


                        command.CommandType = CommandType.Text;

                        try
                        {
                            var insertSql = ConvertCommandParamatersToLiteralValues(command).Replace("'Sig,", "',");

                            // The command runs with its parameters on its own connection. An
                            // exception skips the flag reset, leaving the customer 'UP' for the
                            // next run.
                            using (SqlConnection conn = new SqlConnection(ConnectionStringCloud))
                            {
                                conn.Open();
                                command.Connection = conn;
                                SqlDataReader myReader;
                                myReader = command.ExecuteReader();
                                myReader.Close();
                            }

                            // Reaching this line means the insert did not throw, and result is set
                            // to "Success" directly.
                            string result = "Success";
                            while (result.Contains("timeout") == true || result.Contains("This may have occured because all pooled connections were in use and max pool size was reached") == true || result.Contains("but then an error occurred during the pre-login handshake") == true)
                            {
                                
                                WriteLog(" SyncHazelCustomers Retrying...\n" + result);
                                
                            }

                            if (result != "Success")
                            {
                                WriteLog(" SyncHazelCustomers The sql error that caused the exception is \n" + insertSql);
                                continue;
                            }


                            // The local reset matches on CustomerID alone, with no ClientID
                            // filter.
                            ExcecuteSQLQuery("Update Customers set SyncDirection  = 'None' where [CustomerID] = '" + EscapeSqlText(Customer["CustomerID"].ToString()) + "'", false, "Chess", local_ConnectionString);
                            WriteLog(" SyncHazelCustomers Successfully synched Customer " + Customer["CustomerName"].ToString());



                        }

                        catch (Exception ex)
                        {
                            // Per-customer failures are logged, except filtered network messages,
                            // and the loop continues with the next customer.
                            if (ex.Message.Contains("A network-related or instance-specific error occurred while estab") == false && ex.Message.Contains("but then an error occurred during the pre-login handshake") == false)
                            {
                                WriteLog(" An exception occurred while synching the data :\n" + ex.Message);
                            }

                        }

                    }

                }

            }
            catch (Exception ex)
            {
                // This catches failures in the setup update, the read or the delete pass. The
                // remaining customers wait for the next run.
                if (ex.Message.Contains("A network-related or instance-specific error occurred while estab") == false && ex.Message.Contains("but then an error occurred during the pre-login handshake") == false)
                {
                    WriteLog(" An error occured while running printoption sync to cloud :  " + ex.Message);
                }
            }

            return "done";
        }

        #endregion

        /// <summary>
        /// Doubles each single quote so a value can sit inside a quoted SQL literal, for example
        /// it's becomes it''s. A null input returns an empty string. Values taken from
        /// DataRow.ToString are never null, since DBNull already gives "".
        /// </summary>
        private static string EscapeSqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }


    }
}
