/*
 * Copies sales invoices and their SIDetails line rows between a local database and a cloud
 * database, scoped to the ClientID read from the local Options table. RunProcesses runs a fixed
 * sequence of sync steps, starting with RunSQLUpdates, which fills in blank SyncDirection and
 * ClientID values so later selections can filter on them alone. SyncHazelInvoices pushes local
 * rows flagged 'UP': it deletes matching cloud invoices in batches, then reinserts each invoice
 * and its details. SyncHazelInvoicesDown pulls cloud rows flagged 'DOWN' and gives an invoice a
 * new number when its number already exists locally. In both directions, copies are written with
 * SyncDirection 'None', and source rows are set to 'None' once every step succeeds, so a row is
 * not picked up again or sent back the other way.
 */
using System;
using System.Linq;
using System.Text;
using System.ServiceProcess;
using Priberex.Core;
using System.Data.SqlClient;
using System.Data;
using Priberex.DataServer;
using System.Net.Mail;
using Hazel;

namespace HazelWebAccessService
{
    public partial class FileManager : ServiceBase
    {
        /// <summary>
        /// Runs on every cycle before any sync step and normalizes the sync columns of the local
        /// database. Each statement is sent through clsData against the local connection, and the
        /// ALTER TABLE is issued again on every call. Later steps select rows with SyncDirection =
        /// 'UP' and a matching ClientID, so rows left blank here would never be picked up.
        /// </summary>
        private void RunSQLUpdates()
        {
            clsData Cdata = new clsData();
            // In SQL Server, adding a nullable column with a default gives existing rows NULL;
            // only rows inserted afterwards receive 'UP' automatically.
            Cdata.ExcecuteQuery("Alter table ExpenseCategory add SyncDirection nvarchar(10) default ('UP')", Properties.Settings.Default.LocalHazelDBConnection);
            // Fills the NULLs left by the ALTER on existing rows, so every existing category is
            // treated as pending upload.
            Cdata.ExcecuteQuery("Update ExpenseCategory set syncdirection = 'UP' where SyncDirection is null", Properties.Settings.Default.LocalHazelDBConnection);
            // Empty strings and NULLs both mean "never synced". Collapsing them to 'UP' lets the
            // sync steps filter on a single value.
            Cdata.ExcecuteQuery(@"update Inventory set SyncDirection = 'UP' where SyncDirection = '';
                                 update Inventory set SyncDirection = 'UP' where SyncDirection is null; ", Properties.Settings.Default.LocalHazelDBConnection);
            Cdata.ExcecuteQuery(@"update expenses set SyncDirection = 'UP' where SyncDirection = '';
                                 update expenses set SyncDirection = 'UP' where SyncDirection is null; ", Properties.Settings.Default.LocalHazelDBConnection);
            // The subquery takes the ClientID from the Options row whose ClientID is not empty. If
            // no such row exists, the subquery yields NULL, and rows with NULL or '' ClientID stay
            // unassigned. The same pair of updates is repeated for expenses below.
            string sql = @"UPDATE Inventory SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID IS NULL;
                                    UPDATE Inventory SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID = '';";
            Cdata.ExcecuteQuery(sql, Properties.Settings.Default.LocalHazelDBConnection);
            sql = @"UPDATE expenses SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID IS NULL;
                                    UPDATE expenses SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID = '';";
            Cdata.ExcecuteQuery(sql, Properties.Settings.Default.LocalHazelDBConnection);
        }
        #region Misc code
        /// <summary>
        /// Runs the steps one after another on the calling thread and ignores every returned
        /// string. SyncHazelInvoicesDown runs before SyncHazelInvoices. The pulled invoices are
        /// stored locally with SyncDirection 'None', so the upload step that follows does not send
        /// them back. timerIsRunning is cleared only after the last step returns.
        /// </summary>
        private void RunProcesses()
        {
            RunSQLUpdates();
            SendEmails();
            SyncHazelCustomers();
            SyncHazelOptions();
            SyncHazelUsers();
            SyncHazelDisplayLayoutOptions();
            SyncHazelExpenses();
            SyncHazelPrintOptions();
            SyncHazelVoids();            
            SyncHazelProductsAsyncDown();
            SyncHazelAsyncDown();
            SyncHazelDeletedProductsAsync();
            SyncHazelUsersDown();
            SyncHazelDeletedUsersAsync();
            SyncHazelInvoicesDown();
            SyncHazelInvoices();
            SyncHazelProductsAsync();
            SyncHazelInventoryAsyncUp();
            SyncHazelInventoryAsyncDown();
            SyncHazelExpensesDown();
            timerIsRunning = false;
        }
        #endregion
        
        #region invoice synch
        /// <summary>
        /// Makes a value usable inside a single-quoted SQL literal by doubling each quote; null
        /// becomes an empty string. Example: O'Neil becomes O''Neil, which SQL reads back as
        /// O'Neil.
        /// </summary>
        private string SqlSafe(string value)
        {
            if (value == null) return "";
            return value.Replace("'", "''");
        }

        /// <summary>
        /// Returns the ClientID of the first Options row, read with nolock. There is no ORDER BY,
        /// so with several rows the first row returned is not guaranteed. An empty Options table,
        /// or any exception (which is logged), yields "". Both sync methods treat "" as "nothing to
        /// sync" and return immediately.
        /// </summary>
        private string GetClientID(string ConnectionString)
        {
            string sql = "Select ClientID from Options with(nolock)";
            try
            {
                DataServer objDataServer = new DataServer();
                DataTable dtblOptions = objDataServer.FillDataTable(sql, ConnectionString);

                if (dtblOptions.Rows.Count > 0)
                {
                    return dtblOptions.Rows[0]["ClientID"].ToString();
                }

                return "";
            }
            catch (Exception ex)
            {
                WriteLog(" GetClientID Exception " + ex.Message);
                return "";
            }
        }

        /// <summary>
        /// Pushes locally pending invoices and their detail rows to the cloud database. The method
        /// returns "" when there is no ClientID and "done" otherwise, even after errors. An invoice
        /// that fails to copy keeps SyncDirection 'UP' locally, so the next cycle selects it again.
        /// </summary>
        private string SyncHazelInvoices()
        {
            string HazelConnectionString = Properties.Settings.Default.HazelCloudConnection;

            string ClientID = "";
            string ConnectionString = "";

            try
            {
                ConnectionString = Properties.Settings.Default.LocalHazelDBConnection;
                ClientID = GetClientID(ConnectionString);

                // Both guards stop the sync before any write when the local database has no usable
                // ClientID.
                if (ClientID == null) { return ""; }
                if (ClientID == "") { return ""; }
                DataServer objDataServer = new DataServer();

                // Repeats the backfill for Invoice and SIDetails. Invoices saved since the last
                // cycle with a blank ClientID or SyncDirection are then matched by the selection
                // below.
                string sql = @"UPDATE INVOICE SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID IS NULL;
                                    UPDATE INVOICE SET SyncDirection = 'UP' WHERE SyncDirection = '';
                                    UPDATE INVOICE SET SyncDirection = 'UP' WHERE SyncDirection IS NULL;
                                    UPDATE INVOICE SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID = '';
                                    UPDATE sidetails SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID IS NULL;
                                    UPDATE sidetails SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID = ''";
                ExcecuteSQLQuery(sql, false, "Chess", ConnectionString);

                string CurrentDate = DateTime.Now.ToString("yyyy/MM/dd");
                // The setting is parsed as an integer. A non-numeric value throws here, and the
                // outer catch ends the whole run before any invoice is read.
                Int32 nDaysOk = -Int32.Parse(Properties.Settings.Default.InvoicesDaysToSynch);
                DateTime DateBeyondOk = System.DateTime.Now;
                DateBeyondOk = DateBeyondOk.AddDays(nDaysOk);
                string InvoiceOkDate = DateBeyondOk.ToString("yyyy/MM/dd");
                // Selects only this client's invoices still marked 'UP', in InvoiceNo order, from
                // the local database.
                sql = @"SELECT * FROM invoice with(nolock) WHERE (ClientID = '" + SqlSafe(ClientID) + @"' and SyncDirection = 'UP') ORDER BY InvoiceNo";
                DataTable dtblInvoice = objDataServer.FillDataTable(sql, ConnectionString);
                int nCounter = 0;
                int nCount = dtblInvoice.Rows.Count;
                if (nCount > 0) WriteLog(" SynchazelInvoices records found " + nCount.ToString());
                #region cloud section
                // First pass: removes any existing cloud copy of each selected invoice so the
                // inserts below cannot collide with it. A batch is sent once rec passes 200,
                // meaning every 201 statements. For example, 450 invoices go out as 201, 201, and
                // a final 48 sent after the loop.
                if (dtblInvoice.Rows.Count > 0)
                {
                    int rec = 0;
                    StringBuilder sb = new StringBuilder();
                    foreach (DataRow dr in dtblInvoice.Rows)
                    {
                        rec++;
                        sb.Append(@"delete from [Invoice] where InvoiceNo = '" +
                                      dr["InvoiceNo"].ToString() + "' and ClientID = '" + ClientID + "';" + Environment.NewLine);
                        if (rec > 200) { ExcecuteSQLQuery(sb.ToString(), false, "Hazel", HazelConnectionString); sb.Clear(); rec = 0; }
                    }
                    ExcecuteSQLQuery(sb.ToString(), false, "Hazel", HazelConnectionString);
                    // Second pass: inserts each invoice in the cloud. Every failure path uses
                    // continue, so one bad invoice does not stop the others.
                    foreach (DataRow dr in dtblInvoice.Rows)
                    {
                        sql = "INSERT INTO [dbo].[invoice](InvoiceNo,Amount,Discount,Payments,Balance,InvoiceDate,CustomerID,CustomerName,CustomerAddress,Paid,UserName,Delivered,PaymentMode,WholeSale,IsComplete,PaymentReference,TableNumber,BusinessDate,AutoID,TotalBillBeforeDiscount,Section,PriceMode,ComputerName,BranchName,CurrentUser,Comments,ClientID, SyncDirection) VALUES (@InvoiceNo,@Amount,@Discount,@Payments,@Balance,@InvoiceDate,@CustomerID,@CustomerName,@CustomerAddress,@Paid,@UserName,@Delivered,@PaymentMode,@WholeSale,@IsComplete,@PaymentReference,@TableNumber,@BusinessDate,@AutoID,@TotalBillBeforeDiscount,@Section,@PriceMode,@ComputerName,@BranchName,@CurrentUser,@Comments,@ClientID,@SyncDirection)";

                        // The command is never executed directly. Its parameters are collected
                        // only so that ConvertCommandParamatersToLiteralValues can render them
                        // into SQL text at the try block below.
                        SqlCommand InsertCmd = new SqlCommand(sql);
                        
                        WriteLog(" writing Invoice db entries... for invoice number " + dr["InvoiceNo"].ToString());
                        InsertCmd.Parameters.AddWithValue("@InvoiceNo", dr["InvoiceNo"].ToString());
                        InsertCmd.Parameters.AddWithValue("@Amount", dr["Amount"].ToString());
                        InsertCmd.Parameters.AddWithValue("@Discount", dr["Discount"].ToString());
                        InsertCmd.Parameters.AddWithValue("@Amount", dr["Amount"].ToString());
                        InsertCmd.Parameters.AddWithValue("@Payments", dr["Payments"].ToString());
                        InsertCmd.Parameters.AddWithValue("@Balance", dr["Balance"].ToString());
                        // DateTime.Parse uses the current culture. An unreadable InvoiceDate
                        // throws outside the inner try blocks, so the outer catch ends the run and
                        // the remaining invoices wait for the next cycle.
                        DateTime InvoiceDate = DateTime.Parse(dr["InvoiceDate"].ToString());
                        // Dates are re-emitted in the fixed yyyy/MM/dd HH:mm:ss text form,
                        // regardless of how the source value was formatted.
                        InsertCmd.Parameters.AddWithValue("@InvoiceDate", InvoiceDate.ToString("yyyy/MM/dd HH:mm:ss"));
                        InsertCmd.Parameters.AddWithValue("@CustomerID", dr["CustomerID"].ToString());
                        InsertCmd.Parameters.AddWithValue("@CustomerName", dr["CustomerName"].ToString());
                        InsertCmd.Parameters.AddWithValue("@CustomerAddress", dr["CustomerAddress"].ToString());
                        InsertCmd.Parameters.AddWithValue("@Paid", dr["Paid"].ToString());
                        InsertCmd.Parameters.AddWithValue("@UserName", dr["UserName"].ToString());
                        InsertCmd.Parameters.AddWithValue("@Delivered", dr["Delivered"].ToString());
                        InsertCmd.Parameters.AddWithValue("@PaymentMode", dr["PaymentMode"].ToString());
                        InsertCmd.Parameters.AddWithValue("@WholeSale", dr["WholeSale"].ToString());
                        InsertCmd.Parameters.AddWithValue("@IsComplete", dr["IsComplete"].ToString());
                        InsertCmd.Parameters.AddWithValue("@PaymentReference", dr["PaymentReference"].ToString());
                        InsertCmd.Parameters.AddWithValue("@TableNumber", dr["TableNumber"].ToString());
                        // An empty or unparsable BusinessDate (a DBNull column's ToString gives
                        // "") falls back to the already parsed InvoiceDate, so the column is never
                        // left without a value.
                        try
                        {
                            DateTime BusinessDate = DateTime.Parse(dr["BusinessDate"].ToString());
                            InsertCmd.Parameters.AddWithValue("@BusinessDate", BusinessDate.ToString("yyyy/MM/dd HH:mm:ss"));
                        }
                        catch (Exception Ex)
                        {
                            InsertCmd.Parameters.AddWithValue("@BusinessDate", InvoiceDate.ToString("yyyy/MM/dd HH:mm:ss"));
                        }
                        InsertCmd.Parameters.AddWithValue("@AutoID", dr["AutoID"].ToString());
                        InsertCmd.Parameters.AddWithValue("@TotalBillBeforeDiscount", dr["TotalBillBeforeDiscount"].ToString());
                        InsertCmd.Parameters.AddWithValue("@Section", dr["Section"].ToString());
                        InsertCmd.Parameters.AddWithValue("@PriceMode", dr["PriceMode"].ToString());
                        InsertCmd.Parameters.AddWithValue("@ComputerName", dr["ComputerName"].ToString());
                        InsertCmd.Parameters.AddWithValue("@BranchName", dr["BranchName"].ToString());
                        InsertCmd.Parameters.AddWithValue("@CurrentUser", dr["CurrentUser"].ToString());
                        InsertCmd.Parameters.AddWithValue("@Comments", dr["Comments"].ToString());
                        InsertCmd.Parameters.AddWithValue("@ClientID", dr["ClientID"].ToString());
                        // The cloud copy is stored as 'None', not 'DOWN', so SyncHazelInvoicesDown
                        // will not pull this invoice back into the local database.
                        InsertCmd.Parameters.AddWithValue("@SyncDirection", "None");

                        InsertCmd.CommandType = CommandType.Text;
                        string sqlError = "";
                        try
                        {
                            // The rendered SQL text is what actually runs. It is kept in sqlError
                            // so the exact statement can be written to the log if it fails.
                            sqlError = ConvertCommandParamatersToLiteralValues(InsertCmd).Replace("'Sig,", "',");
                            InsertCmd.Dispose();
                            string result = "";
                            // Retries up to five times, two seconds apart, but only when the
                            // result text contains one of three transient connection messages. Any
                            // other result ends the loop at once. With five timeouts in a row,
                            // tries 1 to 4 sleep, and try 5 breaks with the timeout text still in
                            // result.
                            for (int tries = 1; ; tries++)
                            {
                                result = ExcecuteSQLQuery(sqlError, false, "Hazel", HazelConnectionString);
                                if (tries < 5 && (result.Contains("timeout") || result.Contains("This may have occured because all pooled connections were in use and max pool size was reached") || result.Contains("but then an error occurred during the pre-login handshake"))) { WriteLog(" SynchazelInvoices Retrying...\n" + result); System.Threading.Thread.Sleep(2000); }
                                else break;
                            }
                            
                            // Only the exact string "Success" counts as success. Any other result
                            // skips this invoice's details and its local 'None' marking, so the
                            // invoice stays 'UP' for the next cycle.
                            if (result != "Success")
                            {
                                WriteLog(" SynchazelInvoices The sql error that caused the exception is \n" + sqlError);
                                continue;
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteLog(" SynchazelInvoices An exception occurred while synching the data :\n" + ex.Message + "\n" + sqlError);
                            continue;
                        }

                        // Clears this invoice's cloud detail rows before they are reinserted, so
                        // repeated pushes of the same invoice do not duplicate lines.
                        sql = "delete from SIDetails where InvoiceNo = '" + SqlSafe(dr["InvoiceNo"].ToString()) + "'  and ClientID = '" + SqlSafe(ClientID) + "'";
                        ExcecuteSQLQuery(sql, false, "Chess", HazelConnectionString);
                        nCounter++;

                        int percent = (int)(Math.Round((double)(100 * nCounter) / nCount));

                        // Reads the local detail rows using the same InvoiceNo and ClientID that
                        // were used to clear the cloud copies.
                        sql = @"SELECT * FROM SIDetails  with(nolock) WHERE InvoiceNo =  '" + SqlSafe(dr["InvoiceNo"].ToString()) + "' and ClientID = '" + SqlSafe(ClientID) + "'";
                        DataTable dtblSiDetails = objDataServer.FillDataTable(sql, ConnectionString);

                        if (dtblSiDetails.Rows.Count > 0)
                        {
                            // Records whether any detail insert returned something other than
                            // "Success". In that case the remaining lines are abandoned and the
                            // invoice is not marked synced. An exception on a single line is only
                            // logged, and the loop continues with the next line.
                            bool detailsFailed = false;
                            foreach (DataRow drSiDestails in dtblSiDetails.Rows)
                            {
                                sql = "INSERT INTO [SIDetails]([InvoiceNo],[ProductId],[QtySold],[TAmount],[VATAmount],[SChargeAmount],[TrainingLevy],[TransactionDate],[TransactionTime],[Category],[Void],[VoidReason],[BusinessDate],[TimeOfOrder],[ShiftDate],[Specification],[UnitPrice],[CurrentUser],[ClientID],ID) VALUES (@InvoiceNo,@ProductId,@QtySold,@TAmount,@VATAmount,@SChargeAmount,@TrainingLevy,@TransactionDate,@TransactionTime,@Category,@Void,@VoidReason,@BusinessDate,@TimeOfOrder,@ShiftDate,@Specification,@UnitPrice,@CurrentUser,@ClientID,@ID)";

                                // The same render-then-execute pattern as the invoice header. Each
                                // detail row's own ID is sent so the cloud line keeps the local
                                // identifier.
                                InsertCmd = new SqlCommand(sql);

                                InsertCmd.Parameters.AddWithValue("@InvoiceNo", drSiDestails["InvoiceNo"].ToString());
                                InsertCmd.Parameters.AddWithValue("@ProductId", drSiDestails["ProductId"].ToString());
                                InsertCmd.Parameters.AddWithValue("@QtySold", drSiDestails["QtySold"].ToString());
                                InsertCmd.Parameters.AddWithValue("@TAmount", drSiDestails["TAmount"].ToString());
                                InsertCmd.Parameters.AddWithValue("@VATAmount", drSiDestails["VATAmount"].ToString());
                                InsertCmd.Parameters.AddWithValue("@SChargeAmount", drSiDestails["SChargeAmount"].ToString());
                                InsertCmd.Parameters.AddWithValue("@TrainingLevy", drSiDestails["TrainingLevy"].ToString());
                                DateTime TransactionDate = DateTime.Parse(drSiDestails["TransactionDate"].ToString());
                                InsertCmd.Parameters.AddWithValue("@TransactionDate", TransactionDate.ToString("yyyy/MM/dd HH:mm:ss"));
                                DateTime TransactionTime = DateTime.Parse(drSiDestails["TransactionTime"].ToString());
                                InsertCmd.Parameters.AddWithValue("@TransactionTime", TransactionTime.ToString("yyyy/MM/dd HH:mm:ss"));
                                InsertCmd.Parameters.AddWithValue("@Category", drSiDestails["Category"].ToString());
                                InsertCmd.Parameters.AddWithValue("@Void", drSiDestails["Void"].ToString());
                                InsertCmd.Parameters.AddWithValue("@VoidReason", drSiDestails["VoidReason"].ToString());
                                InsertCmd.Parameters.AddWithValue("@BusinessDate", drSiDestails["BusinessDate"].ToString());
                                InsertCmd.Parameters.AddWithValue("@TimeOfOrder", drSiDestails["TimeOfOrder"].ToString());
                                InsertCmd.Parameters.AddWithValue("@ShiftDate", drSiDestails["ShiftDate"].ToString());
                                InsertCmd.Parameters.AddWithValue("@Specification", drSiDestails["Specification"].ToString());
                                InsertCmd.Parameters.AddWithValue("@UnitPrice", drSiDestails["UnitPrice"].ToString());
                                InsertCmd.Parameters.AddWithValue("@CurrentUser", drSiDestails["CurrentUser"].ToString());
                                InsertCmd.Parameters.AddWithValue("@ID", drSiDestails["ID"].ToString());
                                InsertCmd.Parameters.AddWithValue("@ClientID", drSiDestails["ClientID"].ToString());

                                InsertCmd.CommandType = CommandType.Text;
                                try
                                {
                                    sqlError = ConvertCommandParamatersToLiteralValues(InsertCmd).Replace("'Sig,", "',");
                                    InsertCmd.Dispose();
                                    string result = "";
                                    for (int tries = 1; ; tries++)
                                    {
                                        result = ExcecuteSQLQuery(sqlError, false, "Hazel", HazelConnectionString);
                                        WriteLog(" SynchazelInvoices Cloud SIDetails SLQ result " + result);
                                        if (tries < 5 && (result.Contains("timeout") || result.Contains("This may have occured because all pooled connections were in use and max pool size was reached") || result.Contains("but then an error occurred during the pre-login handshake"))) { WriteLog(" Retrying...\n" + result); System.Threading.Thread.Sleep(2000); }
                                        else break;
                                    }

                                    if (result != "Success")
                                    {
                                        WriteLog(" SynchazelInvoices Cloud SIDetails SLQ  The sql error that caused the exception is \n" + sqlError);
                                        detailsFailed = true;
                                        break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    WriteLog(" SynchazelInvoices Cloud SIDetails SLQ  An exception occurred while synching the data :\n" + ex.Message + "\n" + sqlError);
                                }
                            }
                            // Skipping here leaves the local invoice and its details at 'UP', so
                            // the whole invoice, header included, is pushed again on the next
                            // cycle.
                            if (detailsFailed) continue;
                        }
                        // Marks the local invoice and its details as synced, matched by InvoiceNo
                        // alone. Invoices with no detail rows also reach this point and are
                        // marked.
                        ExcecuteSQLQuery("Update invoice set SyncDirection  = 'None' where InvoiceNo = '" + SqlSafe(dr["InvoiceNo"].ToString()) + "'", false, "Chess", ConnectionString);
                        ExcecuteSQLQuery("Update SIDetails set SyncDirection  = 'None' where InvoiceNo = '" + SqlSafe(dr["InvoiceNo"].ToString()) + "'", false, "Chess", ConnectionString);
                    }
                }
                #endregion
            }
            catch (Exception ex) {
                // Connection failures where the server cannot be reached, or where the pre-login
                // handshake fails, are not logged. Any other error is written to the log. In every
                // case the method still returns "done".
                if (!ex.Message.Contains("A network-related or instance-specific error occurred while estab") && !ex.Message.Contains("but then an error occurred during the pre-login handshake")) 
                {
                    WriteLog(" SynchazelInvoices An error occured while running the sync to cloud :  " + ex.Message);
                }
            }
            return "done";
        }

        /// <summary>
        /// Pulls invoices flagged 'DOWN' for this client from the cloud into the local database,
        /// along with their detail rows. CloudInvoiceNo keeps the cloud number, used to read the
        /// details. invoiceNo holds the number used locally, which changes when the cloud number is
        /// already taken. Return values follow the same rules as SyncHazelInvoices.
        /// </summary>
        private string SyncHazelInvoicesDown()
        {
            string HazelConnectionString = Properties.Settings.Default.HazelCloudConnection;

            string ClientID = "";
            string ConnectionString = "";

            try
            {
                ConnectionString = Properties.Settings.Default.LocalHazelDBConnection;
                ClientID = GetClientID(ConnectionString);

                if (ClientID == null) { return ""; }
                if (ClientID == "") { return ""; }
                DataServer objDataServer = new DataServer();

                // Applies the same local backfill as the upload step before anything is read from
                // the cloud.
                string sql = @"UPDATE INVOICE SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID IS NULL;
                                    UPDATE INVOICE SET SyncDirection = 'UP' WHERE SyncDirection = '';
                                    UPDATE INVOICE SET SyncDirection = 'UP' WHERE SyncDirection IS NULL;
                                    UPDATE INVOICE SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID = '';
                                    UPDATE sidetails SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID IS NULL;
                                    UPDATE sidetails SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID = ''";
                ExcecuteSQLQuery(sql, false, "Chess", ConnectionString);

                string CurrentDate = DateTime.Now.ToString("yyyy/MM/dd");
                // Reads from the cloud connection. DISTINCT drops fully identical rows, so an
                // invoice duplicated column for column in the cloud is inserted only once.
                sql = @"SELECT distinct * FROM invoice with(nolock) WHERE (ClientID = '" + SqlSafe(ClientID) + @"' and SyncDirection = 'DOWN') ORDER BY InvoiceNo";
                DataTable dtblInvoice = objDataServer.FillDataTable(sql, HazelConnectionString);
                int nCounter = 0;
                int nCount = dtblInvoice.Rows.Count;
                if (nCount > 0) WriteLog(" SynchazelInvoicesDown records found " + nCount.ToString());
                #region cloud section
                if (dtblInvoice.Rows.Count > 0)
                {
                    int rec = 0;
                    StringBuilder sb = new StringBuilder();

                    string CloudInvoiceNo = "";
                    string invoiceNo = "";
                    foreach (DataRow dr in dtblInvoice.Rows)
                    {
                        CloudInvoiceNo = dr["InvoiceNo"].ToString();
                        invoiceNo = CloudInvoiceNo;
                        WriteLog(" SyncHazelInvoicesDown InvoiceNo = " + CloudInvoiceNo);
                        //Check for the Invoice No
                        sql = @"Select * from [Invoice] where InvoiceNo = '" + SqlSafe(CloudInvoiceNo) + "'";
                        // Looks up the number in the local Invoice table across all clients. Any
                        // existing row with that number forces a new local number.
                        DataTable ExistingInvoiceTable = objDataServer.FillDataTable(sql, ConnectionString);
                        if (ExistingInvoiceTable.Rows.Count > 0)
                        {
                            WriteLog(" SynchazelInvoicesDown Getting MaxInvoiceNo from Invoice");
                            //Get New Invoice No
                            SqlCommand MaxInvoiceNoCmd = new SqlCommand {
                                CommandType = CommandType.Text,
                                CommandText = "SELECT Max(invoiceNo) Max from Invoice "
                            };
                            // The new number is the local maximum plus one; for example, a highest
                            // local InvoiceNo of 1045 gives 1046. MAX over an empty table returns
                            // one NULL row, whose empty text makes decimal.Parse throw, so the
                            // catch falls back to "1".
                            DataTable dtblMaxInvoiceNo = GetDataTableFromCommand(MaxInvoiceNoCmd, Properties.Settings.Default.LocalHazelDBConnection);
                            if (dtblMaxInvoiceNo.Rows.Count == 0)
                            {
                                invoiceNo = "1";
                            }
                            else
                            {
                                try
                                {
                                    invoiceNo = (decimal.Parse(dtblMaxInvoiceNo.Rows[0]["Max"].ToString()) + 1).ToString();
                                }
                                catch (Exception ex)
                                {
                                    invoiceNo = "1";
                                }
                            }
                        }

                        sql = "INSERT INTO [dbo].[invoice](InvoiceNo,Amount,Discount,Payments,Balance,InvoiceDate,CustomerID,CustomerName,CustomerAddress,Paid,UserName,Delivered,PaymentMode,WholeSale,IsComplete,PaymentReference,TableNumber,BusinessDate,AutoID,TotalBillBeforeDiscount,Section,PriceMode,ComputerName,BranchName,CurrentUser,Comments,ClientID,SyncDirection) VALUES (@InvoiceNo,@Amount,@Discount,@Payments,@Balance,@InvoiceDate,@CustomerID,@CustomerName,@CustomerAddress,@Paid,@UserName,@Delivered,@PaymentMode,@WholeSale,@IsComplete,@PaymentReference,@TableNumber,@BusinessDate,@AutoID,@TotalBillBeforeDiscount,@Section,@PriceMode,@ComputerName,@BranchName,@CurrentUser,@Comments,@ClientID,@SyncDirection)";
                        SqlCommand InsertCmd = new SqlCommand(sql);

                        WriteLog(" SynchazelInvoicesDown writing Invoice db entries... for invoice number " + dr["InvoiceNo"].ToString());
                        // The insert uses the local number, which is either the cloud number
                        // unchanged or the renumbered value from above.
                        InsertCmd.Parameters.AddWithValue("@InvoiceNo", invoiceNo);
                        InsertCmd.Parameters.AddWithValue("@Amount", dr["Amount"].ToString());
                        InsertCmd.Parameters.AddWithValue("@Discount", dr["Discount"].ToString());
                        InsertCmd.Parameters.AddWithValue("@Amount", dr["Amount"].ToString());
                        InsertCmd.Parameters.AddWithValue("@Payments", dr["Payments"].ToString());
                        InsertCmd.Parameters.AddWithValue("@Balance", dr["Balance"].ToString());
                        DateTime InvoiceDate = DateTime.Parse(dr["InvoiceDate"].ToString());
                        InsertCmd.Parameters.AddWithValue("@InvoiceDate", InvoiceDate.ToString("yyyy/MM/dd HH:mm:ss"));
                        InsertCmd.Parameters.AddWithValue("@CustomerID", dr["CustomerID"].ToString());
                        InsertCmd.Parameters.AddWithValue("@CustomerName", dr["CustomerName"].ToString());
                        InsertCmd.Parameters.AddWithValue("@CustomerAddress", dr["CustomerAddress"].ToString());
                        InsertCmd.Parameters.AddWithValue("@Paid", dr["Paid"].ToString());
                        InsertCmd.Parameters.AddWithValue("@UserName", dr["UserName"].ToString());
                        InsertCmd.Parameters.AddWithValue("@Delivered", dr["Delivered"].ToString());
                        InsertCmd.Parameters.AddWithValue("@PaymentMode", dr["PaymentMode"].ToString());
                        InsertCmd.Parameters.AddWithValue("@WholeSale", dr["WholeSale"].ToString());
                        InsertCmd.Parameters.AddWithValue("@IsComplete", dr["IsComplete"].ToString());
                        InsertCmd.Parameters.AddWithValue("@PaymentReference", dr["PaymentReference"].ToString());
                        InsertCmd.Parameters.AddWithValue("@TableNumber", dr["TableNumber"].ToString());
                        try
                        {
                            DateTime BusinessDate = DateTime.Parse(dr["BusinessDate"].ToString());
                            InsertCmd.Parameters.AddWithValue("@BusinessDate", BusinessDate.ToString("yyyy/MM/dd HH:mm:ss"));
                        }
                        catch (Exception Ex)
                        {
                            InsertCmd.Parameters.AddWithValue("@BusinessDate", InvoiceDate.ToString("yyyy/MM/dd HH:mm:ss"));
                        }
                        InsertCmd.Parameters.AddWithValue("@AutoID", dr["AutoID"].ToString());
                        InsertCmd.Parameters.AddWithValue("@TotalBillBeforeDiscount", dr["TotalBillBeforeDiscount"].ToString());
                        InsertCmd.Parameters.AddWithValue("@Section", dr["Section"].ToString());
                        InsertCmd.Parameters.AddWithValue("@PriceMode", dr["PriceMode"].ToString());
                        InsertCmd.Parameters.AddWithValue("@ComputerName", dr["ComputerName"].ToString());
                        InsertCmd.Parameters.AddWithValue("@BranchName", dr["BranchName"].ToString());
                        InsertCmd.Parameters.AddWithValue("@CurrentUser", dr["CurrentUser"].ToString());
                        InsertCmd.Parameters.AddWithValue("@Comments", dr["Comments"].ToString());
                        InsertCmd.Parameters.AddWithValue("@ClientID", dr["ClientID"].ToString());
                        // The local copy is stored as 'None', so the upload step that runs after
                        // this one does not push it back to the cloud.
                        InsertCmd.Parameters.AddWithValue("@SyncDirection", "None");

                        InsertCmd.CommandType = CommandType.Text;
                        string sqlError = "";
                        try
                        {
                            // SET IDENTITY_INSERT is prefixed to the same batch because it applies
                            // per session. This lets the insert supply explicit values for the
                            // table's identity column. The batch runs on the local connection.
                            sqlError = "SET IDENTITY_INSERT Invoice ON;" + ConvertCommandParamatersToLiteralValues(InsertCmd).Replace("'Sig,", "',");
                            InsertCmd.Dispose();
                            string result = "";
                            for (int tries = 1; ; tries++)
                            {
                                result = ExcecuteSQLQuery(sqlError, false, "Hazel", ConnectionString);
                                if (tries < 5 && (result.Contains("timeout") || result.Contains("This may have occured because all pooled connections were in use and max pool size was reached") || result.Contains("but then an error occurred during the pre-login handshake"))) { WriteLog(" SynchazelInvoicesDown Retrying...\n" + result); System.Threading.Thread.Sleep(2000); }
                                else break;
                            }

                            // A failed header insert skips the details and leaves the cloud row at
                            // 'DOWN', so the invoice is tried again on the next cycle.
                            if (result != "Success")
                            {
                                WriteLog(" SynchazelInvoicesDown The sql error that caused the exception is \n" + sqlError);
                                continue;
                            }
                            else
                            {
                                WriteLog("Successfully synched InvoiceNo. " + dr["InvoiceNo"].ToString());
                            }
                        }
                        catch (Exception ex)
                        {
                            WriteLog(" SynchazelInvoicesDown An exception occurred while synching the data :\n" + ex.Message + "\n" + sqlError);
                            continue;
                        }

                        // Clears local detail rows under the local number so the insert loop does
                        // not duplicate lines when an invoice is pulled again.
                        sql = "delete from SIDetails where InvoiceNo = '" + SqlSafe(invoiceNo) + "'  and ClientID = '" + SqlSafe(ClientID) + "'";
                        ExcecuteSQLQuery(sql, false, "Chess", ConnectionString);
                        nCounter++;

                        int percent = (int)(Math.Round((double)(100 * nCounter) / nCount));

                        // Reads the cloud details by the cloud number, because the cloud rows were
                        // never renumbered.
                        sql = @"SELECT distinct * FROM SIDetails  with(nolock) WHERE ClientID = '" + SqlSafe(ClientID) + "' and  InvoiceNo =  '" + SqlSafe(dr["InvoiceNo"].ToString()) + "'";
                        DataTable dtblSiDetails = objDataServer.FillDataTable(sql, HazelConnectionString);

                        if (dtblSiDetails.Rows.Count > 0)
                        {
                            bool detailsFailed = false;
                            foreach (DataRow drSiDestails in dtblSiDetails.Rows)
                            {
                                sql = "INSERT INTO [SIDetails]([InvoiceNo],[ProductId],[QtySold],[TAmount],[VATAmount],[SChargeAmount],[TrainingLevy],[TransactionDate],[TransactionTime],[Category],[Void],[VoidReason],[BusinessDate],[TimeOfOrder],[ShiftDate],[Specification],[UnitPrice],[CurrentUser],[ClientID],ID) VALUES (@InvoiceNo,@ProductId,@QtySold,@TAmount,@VATAmount,@SChargeAmount,@TrainingLevy,@TransactionDate,@TransactionTime,@Category,@Void,@VoidReason,@BusinessDate,@TimeOfOrder,@ShiftDate,@Specification,@UnitPrice,@CurrentUser,@ClientID,@ID)";

                                InsertCmd = new SqlCommand(sql);

                                // Each detail row is re-keyed to the local invoice number so it
                                // attaches to the header that was just inserted, even after
                                // renumbering.
                                InsertCmd.Parameters.AddWithValue("@InvoiceNo", invoiceNo);
                                InsertCmd.Parameters.AddWithValue("@ProductId", drSiDestails["ProductId"].ToString());
                                InsertCmd.Parameters.AddWithValue("@QtySold", drSiDestails["QtySold"].ToString());
                                InsertCmd.Parameters.AddWithValue("@TAmount", drSiDestails["TAmount"].ToString());
                                InsertCmd.Parameters.AddWithValue("@VATAmount", drSiDestails["VATAmount"].ToString());
                                InsertCmd.Parameters.AddWithValue("@SChargeAmount", drSiDestails["SChargeAmount"].ToString());
                                InsertCmd.Parameters.AddWithValue("@TrainingLevy", drSiDestails["TrainingLevy"].ToString());
                                DateTime TransactionDate = DateTime.Parse(drSiDestails["TransactionDate"].ToString());
                                InsertCmd.Parameters.AddWithValue("@TransactionDate", TransactionDate.ToString("yyyy/MM/dd HH:mm:ss"));
                                DateTime TransactionTime = DateTime.Parse(drSiDestails["TransactionTime"].ToString());
                                InsertCmd.Parameters.AddWithValue("@TransactionTime", TransactionTime.ToString("yyyy/MM/dd HH:mm:ss"));
                                InsertCmd.Parameters.AddWithValue("@Category", drSiDestails["Category"].ToString());
                                InsertCmd.Parameters.AddWithValue("@Void", drSiDestails["Void"].ToString());
                                InsertCmd.Parameters.AddWithValue("@VoidReason", drSiDestails["VoidReason"].ToString());
                                InsertCmd.Parameters.AddWithValue("@BusinessDate", drSiDestails["BusinessDate"].ToString());
                                InsertCmd.Parameters.AddWithValue("@TimeOfOrder", drSiDestails["TimeOfOrder"].ToString());
                                InsertCmd.Parameters.AddWithValue("@ShiftDate", drSiDestails["ShiftDate"].ToString());
                                InsertCmd.Parameters.AddWithValue("@Specification", drSiDestails["Specification"].ToString());
                                InsertCmd.Parameters.AddWithValue("@UnitPrice", drSiDestails["UnitPrice"].ToString());
                                InsertCmd.Parameters.AddWithValue("@CurrentUser", drSiDestails["CurrentUser"].ToString());
                                InsertCmd.Parameters.AddWithValue("@ID", drSiDestails["ID"].ToString());
                                InsertCmd.Parameters.AddWithValue("@ClientID", drSiDestails["ClientID"].ToString());

                                InsertCmd.CommandType = CommandType.Text;
                                try
                                {
                                    // IDENTITY_INSERT is turned on for SIDetails so the cloud ID
                                    // is kept as the local row's ID.
                                    sqlError = "SET IDENTITY_INSERT SIDetails ON;" + ConvertCommandParamatersToLiteralValues(InsertCmd).Replace("'Sig,", "',");
                                    InsertCmd.Dispose();
                                    string result = "";
                                    for (int tries = 1; ; tries++)
                                    {
                                        result = ExcecuteSQLQuery(sqlError, false, "Hazel", ConnectionString);
                                        WriteLog(" SynchazelInvoicesDown Cloud SIDetails SLQ result " + result);
                                        if (tries < 5 && (result.Contains("timeout") || result.Contains("This may have occured because all pooled connections were in use and max pool size was reached") || result.Contains("but then an error occurred during the pre-login handshake"))) { WriteLog(" Retrying...\n" + result); System.Threading.Thread.Sleep(2000); }
                                        else break;
                                    }

                                    if (result != "Success")
                                    {
                                        WriteLog(" SynchazelInvoicesDown Cloud SIDetails SLQ  The sql error that caused the exception is \n" + sqlError);
                                        detailsFailed = true;
                                        break;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    WriteLog(" SynchazelInvoicesDown Cloud SIDetails SLQ  An exception occurred while synching the data :\n" + ex.Message + "\n" + sqlError);
                                }
                            }
                            // Skipping here leaves the cloud invoice at 'DOWN', so it is pulled
                            // again next cycle. The header is then found locally and renumbered
                            // again.
                            if (detailsFailed) continue;
                        }
                        // Marks the cloud invoice and its details as synced, using the cloud
                        // number and this ClientID, so later runs do not select them.
                        ExcecuteSQLQuery("Update invoice set SyncDirection  = 'None' where InvoiceNo = '" + SqlSafe(dr["InvoiceNo"].ToString()) + "' and ClientID  = '"+ SqlSafe(ClientID) + "'", false, "Chess", HazelConnectionString);
                        ExcecuteSQLQuery("Update SIDetails set SyncDirection  = 'None' where InvoiceNo = '" + SqlSafe(dr["InvoiceNo"].ToString()) + "' and ClientID  = '" + SqlSafe(ClientID) + "'", false, "Chess", HazelConnectionString);
                    }
                }
                #endregion
            }
            catch (Exception ex)
            {
                // The same filtering as the upload step: unreachable-server and handshake failures
                // are not logged, other errors are, and "done" is returned either way.
                if (!ex.Message.Contains("A network-related or instance-specific error occurred while estab") && !ex.Message.Contains("but then an error occurred during the pre-login handshake"))
                {
                    WriteLog(" SynchazelInvoicesDown An error occured while running the sync to cloud :  " + ex.Message);
                }
            }
            return "done";
        }

        #endregion
    }
}
