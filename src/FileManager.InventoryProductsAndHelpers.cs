/*
 * Copies inventory and product records between a local SQL Server database and a cloud database,
 * inside a Windows service class. On upload, local Inventory rows flagged 'UP' are inserted into
 * the cloud and then flagged 'None' locally. On download, cloud Product rows flagged 'Down' are
 * inserted or updated locally and then flagged 'None' in the cloud. The SyncDirection column is
 * the state both directions share, and a flag is cleared only after the copy has been written. The
 * helpers open a new connection per call from connection strings in the settings; ExcecuteSQLQuery
 * and ExcecuteSQLCommand report failures as strings, while GetDataTableFromCommand lets exceptions
 * reach its caller.
 */
using Priberex.Core;
using System;
using System.IO;
using System.Text;
using System.Data.SqlClient;
using System.Globalization;
using System.Drawing.Printing;
using System.ServiceProcess;
using System.Timers;
using System.Data;
using System.ComponentModel;
using Microsoft.Win32;
using System.Data.SqlTypes;
using Priberex.DataServer;
using System.Text.RegularExpressions;

namespace HazelWebAccessService
{
    public partial class FileManager : ServiceBase
    {
        /// <summary>
        /// Runs a caller-built query on a new connection and returns all of its rows. The command
        /// must arrive without a connection, because this method attaches one. It also forces
        /// CommandType.Text and a 180-second timeout, so a stored-procedure command would be sent
        /// as plain text. Open and query errors are not caught here; they go to the caller, whose
        /// own try block decides whether they are logged.
        /// </summary>
        private DataTable GetDataTableFromCommand(SqlCommand cmd, string ConnectionString)
        {
            DataTable ResultTable = new DataTable();
            SqlConnection myConnection = new SqlConnection(ConnectionString);
            SqlDataAdapter dataAdapter = new SqlDataAdapter();

            cmd.CommandType = CommandType.Text;
            cmd.CommandTimeout = 180;
            // The connection is opened before Fill, so the adapter finds it already open and
            // leaves it that way; the Close below releases it.
            myConnection.Open();
            cmd.Connection = myConnection;
            dataAdapter.SelectCommand = cmd;
            dataAdapter.Fill(ResultTable);
            myConnection.Close();
            return ResultTable;
        }
        /// <summary>
        /// True when at least one row of TableName has ColumnName equal to ValueToCheck. Only the
        /// value is bound as a parameter. The table and column names are placed into the SQL text
        /// exactly as given, so they must be valid identifiers. TOP 1 keeps the read to a single
        /// row, since only presence matters.
        /// </summary>
        private bool RecordExists(string TableName, string ColumnName, string ValueToCheck, string ConnectionString)
        {
            SqlCommand oCmd = new SqlCommand();
            oCmd.CommandType = CommandType.Text;
            oCmd.CommandText = "Select top 1 " + ColumnName + " from " + TableName + " where " + ColumnName + "=@ValueToCheck";
            oCmd.Parameters.AddWithValue("@ValueToCheck", ValueToCheck);
            var DTResult = GetDataTableFromCommand(oCmd, ConnectionString);

            if (DTResult.Rows.Count > 0)
            {
                return true;
            }
            else
                return false;
        }
        /// <summary>
        /// Uploads local Inventory rows marked 'UP' to the cloud Inventory table with one insert
        /// per row, then marks each uploaded row 'None' locally. Nothing is touched in either
        /// database when GetClientID returns null or an empty string. Each row has its own try
        /// block, so a failed row is handled and the loop moves on. Errors outside the loop end the
        /// run. The method contains no await, so it runs to completion on the calling thread.
        /// </summary>
        private async void SyncHazelInventoryAsyncUp()
        {
            string cloudHazelConnection = Properties.Settings.Default.PriberexHazelCloudConnection;
            string lvClientID = "";
            string localHazelConnection = "";
            {
                try
                {

                    localHazelConnection = Properties.Settings.Default.LocalHazelDBConnection;

                    lvClientID = GetClientID(localHazelConnection);
                    if (lvClientID == null) return;
                    if (lvClientID == "") return;
                    Priberex.DataServer.DataServer PriberexDs = new Priberex.DataServer.DataServer();
                    
                    // Gives local Inventory rows the first non-empty ClientID from Options when
                    // their ClientID is null, empty, or absent from Options. This lets orphaned
                    // rows match the ClientID filter in the select below. If Options holds a NULL
                    // ClientID, SQL's NOT IN test is never true, and the third statement changes
                    // nothing.
                    string sqlUpdate = @"UPDATE Inventory SET ClientID = (SELECT top 1 ClientID FROM Options WHERE ClientID <> '') WHERE ClientID IS NULL;
                                    UPDATE Inventory SET ClientID = (SELECT top 1 ClientID FROM Options WHERE ClientID <> '') WHERE ClientID = '';
UPDATE Inventory SET ClientID = (SELECT top 1 ClientID FROM Options WHERE ClientID <> '') WHERE ClientID NOT IN (SELECT ClientID FROM Options);
                                    ";
                    SqlConnection con = new SqlConnection(localHazelConnection);
                    con.Open();
                    if (con.State != ConnectionState.Open)
                    {
                        WriteLog(" Failed to connect to local hazel server, please ensure the server is running and SQL server service is also running.");
                        return;
                    }
                    SqlCommand cmd = new SqlCommand(sqlUpdate, con);
                    try
                    {
                        // If this update fails, the error is only logged and the upload goes on
                        // with whatever ClientIDs are already there.
                        cmd.ExecuteNonQuery();
                        con.Close();
                    }
                    catch (Exception ex)
                    {
                        WriteLog(" SyncHazelInventoryAsyncUp  exception " + ex.Message + " SQL \n" + sqlUpdate);
                        con.Close();
                    }
                    //Get  inventory records which are created for this client 
                    string sql = "SELECT * FROM Inventory where ClientID = @ClientID and SyncDirection = 'UP' ORDER BY ProductID";
                    // No connection is set here, because GetDataTableFromCommand opens one on the
                    // local database. Ordering by ProductID makes the upload and its log lines
                    // proceed product by product.
                    SqlCommand selectCmd = new SqlCommand(sql);
                    selectCmd.Parameters.AddWithValue("@ClientID", lvClientID);
                    DataTable dtInventoryData = GetDataTableFromCommand(selectCmd, localHazelConnection);
                    int RecordCount = dtInventoryData.Rows.Count;
                    if (dtInventoryData.Rows.Count > 0)
                    {
                        string ProductID = "";
                        string CurrentID = "";
                        string CurrentDate = "";

                        foreach (DataRow row in dtInventoryData.Rows)
                        {
                            //insert an ID while syncing to cloud
                            string sqlInsert = @"INSERT INTO [dbo].[Inventory](ID,[ProductId],[TransactionDate],[QtyReceived],[QtySold],[Supplier],[EntryMethod],[ReceivedBy],[Comments],[UserName],[Complete],[InvoiceNo],[UnitPrice],[ComputerName],[ClientID],[DiscountedUnitPrice],[PercentageDiscount],[VAT],[SyncDirection])
                                                values (@ID,@ProductId,@TransactionDate,@QtyReceived,@QtySold,@Supplier,@EntryMethod,@ReceivedBy,@Comments,@UserName,@Complete,@InvoiceNo,@UnitPrice,@ComputerName,@ClientID,@DiscountedUnitPrice,@PercentageDiscount,@VAT,@SyncDirection)";
                            // A new cloud connection is opened for each row and tied to that row's
                            // insert command.
                            SqlConnection sqlConn = new SqlConnection(cloudHazelConnection);
                            sqlConn.Open();
                            SqlCommand cmd1 = new SqlCommand(sqlInsert, sqlConn);
                            string ProductId = row["ProductID"].ToString();
                            cmd1.Parameters.AddWithValue("@ProductId", row["ProductID"].ToString());
                            DateTime DTDate = DateTime.Parse(row["TransactionDate"].ToString());
                            // The date is sent as text with an English month abbreviation, for
                            // example "2024/Mar/05 14:30:00", whatever the service's culture.
                            cmd1.Parameters.AddWithValue("@TransactionDate", DTDate.ToString("yyyy/MMM/dd HH:mm:ss", CultureInfo.InvariantCulture));
                            // Numeric columns pass through text. Thousands separators are stripped
                            // and an empty value becomes 0, so "1,250.50" is sent as 1250.50 and a
                            // NULL quantity is sent as 0. decimal.Parse follows the service's
                            // current culture.
                            string qtyReceivedstr = row["QtyReceived"].ToString().Replace(",", "");
                            if (qtyReceivedstr == "") qtyReceivedstr = "0";
                            cmd1.Parameters.AddWithValue("QtyReceived", decimal.Parse(qtyReceivedstr));
                            decimal qtyReceived = decimal.Parse(qtyReceivedstr);
                            // The local ID is copied into the cloud row, and the same ID later
                            // identifies the local row to mark as done.
                            cmd1.Parameters.AddWithValue("ID", row["ID"].ToString()); 
                            ProductID = row["ProductID"].ToString();
                            CurrentID = row["ID"].ToString();
                            string QtySold = row["QtySold"].ToString().Replace(",", "");
                            if (QtySold == "") QtySold = "0";
                            cmd1.Parameters.AddWithValue("QtySold", decimal.Parse(QtySold));
                            cmd1.Parameters.AddWithValue("Supplier", row["Supplier"].ToString());
                            cmd1.Parameters.AddWithValue("EntryMethod", row["EntryMethod"].ToString());
                            cmd1.Parameters.AddWithValue("ReceivedBy", row["ReceivedBy"].ToString());
                            cmd1.Parameters.AddWithValue("Comments", row["Comments"].ToString());
                            //Ensure the client ID in the record is that of the Hazel Instance the data was downloaded from
                            cmd1.Parameters.AddWithValue("ClientID", row["ClientID"].ToString());
                            cmd1.Parameters.AddWithValue("UserName", row["UserName"].ToString());
                            cmd1.Parameters.AddWithValue("Complete", row["Complete"].ToString());
                            cmd1.Parameters.AddWithValue("InvoiceNo", row["InvoiceNo"].ToString());

                            string unitPrice = row["UnitPrice"].ToString();
                            if (unitPrice == "") unitPrice = "0";

                            cmd1.Parameters.AddWithValue("UnitPrice", decimal.Parse(unitPrice.Replace(",", "")));
                            cmd1.Parameters.AddWithValue("ComputerName", row["ComputerName"].ToString());
                            string discountedunitPrice = row["DiscountedUnitPrice"].ToString();
                            if (discountedunitPrice == "") discountedunitPrice = "0";
                            cmd1.Parameters.AddWithValue("DiscountedUnitPrice", decimal.Parse(discountedunitPrice.Replace(",", "")));
                            string PercentageDiscount = row["PercentageDiscount"].ToString();
                            if (PercentageDiscount == "") PercentageDiscount = "0";
                            cmd1.Parameters.AddWithValue("PercentageDiscount", decimal.Parse(PercentageDiscount.Replace(",", "")));
                            cmd1.Parameters.AddWithValue("VAT", row["VAT"].ToString());
                            cmd1.Parameters.AddWithValue("SyncDirection", "None");
                            // Builds a copy of the INSERT with the parameter values written in,
                            // using the DataServer object. The copy is used only for the log line
                            // below; the command itself still runs with its parameters.
                            string insertSQL = PriberexDs.ConvertCommandParamatersToLiteralValues(cmd1);

                            //add the stock to the cloud stock...
                            WriteLog(" SQL " + insertSQL);
                            string sqlupd = "";
                            try
                            {
                                // The local row is marked 'None' only after this cloud insert
                                // returns without an exception. A row whose insert throws keeps
                                // 'UP' and is tried again on the next run.
                                cmd1.ExecuteNonQuery();
                                sqlConn.Close();


                                //if all goes well without exception mark as done...
                                sqlupd = "Update Inventory set SyncDirection  = 'None' where ID = @ID";
                                SqlCommand updCmd = new SqlCommand(sqlupd);
                                updCmd.Parameters.AddWithValue("@ID", row["ID"].ToString());
                                string updres = ExcecuteSQLCommand(updCmd, localHazelConnection);
                                // ExcecuteSQLCommand returns "Success" on success, "" on a
                                // connection error, and the error message otherwise. So anything
                                // other than "Success" means the row stays 'UP' locally while it
                                // already exists in the cloud.
                                if (updres == "Success")
                                {

                                    WriteLog(" SyncHazelInventoryAsyncUp Successfully updated the received stock for " + ProductId + " @ ID" + row["ID"].ToString());
                                }
                                else
                                {
                                    WriteLog(" SyncHazelInventoryAsyncUp Exception updating Inventory for " + ProductId + " @ ID" + row["ID"].ToString() + "SQL Causing Exception \n" + sqlupd);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Connection failures, recognised by these two message fragments,
                                // are not logged; any other error is logged. In both cases the
                                // loop continues with the next row. sqlupd is still empty here
                                // when the insert itself failed, so the logged SQL is blank.
                                if (!ex.Message.Contains("A network-related or instance-specific error occurred while estab") && !ex.Message.Contains("but then an error occurred during the pre-login handshake"))
                                {

                                    WriteLog(" SyncHazelInventoryAsyncUp Exception adding new inventory record : " + ex.Message + " SQL \n" + sqlupd);

                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached by errors outside the row loop, such as a failed ClientID lookup,
                    // connection or select, and the run ends. The same two connection-failure
                    // fragments are kept out of the log.
                    if (!ex.Message.Contains("A network-related or instance-specific error occurred while estab") && !ex.Message.Contains("but then an error occurred during the pre-login handshake"))
                    {
                        WriteLog(" SyncHazelInventoryAsyncUp An error occured while running the sync to cloud :  " + ex.Message);
                    }
                }



            }

        }

        /// <summary>
        /// Pulls this client's cloud Product rows marked 'Down' and writes each one into the local
        /// Product table. It inserts the row when the ProductID is new locally and updates it
        /// otherwise. After each local write succeeds, the cloud row is set to 'None' so it is not
        /// pulled again; a failed write leaves the cloud flag for the next run. A non-connection
        /// error on an insert ends the whole run, while a failed update is only logged and the loop
        /// goes on.
        /// </summary>
        private void SyncHazelProductsAsyncDown()
        {
            string sqlupd = "";
            string supdateStatus = "";
            string InvoiceNo = "";
            string ProductID = "";
            string cloudHazelConnection = Properties.Settings.Default.PriberexHazelCloudConnection;
            string lvClientID = "";
            string localHazelConnection = "";
            {
                try
                {


                    localHazelConnection = Properties.Settings.Default.LocalHazelDBConnection;

                    lvClientID = GetClientID(localHazelConnection);
                    if (lvClientID == null) return;
                    if (lvClientID == "") return;
                    Priberex.DataServer.DataServer PriberexDs = new Priberex.DataServer.DataServer();
                    // Fills missing ClientIDs in the local INVOICE and sidetails tables from
                    // Options. Each subquery must yield at most one value. With two or more
                    // non-empty ClientIDs in Options, SQL Server raises an error, which
                    // ExcecuteSQLQuery logs and returns. That result is not checked, so the
                    // product sync still goes ahead.
                    string sqlUpdate = @"UPDATE INVOICE SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID IS NULL;
                                    UPDATE INVOICE SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID = '';
                                    UPDATE sidetails SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID IS NULL;
                                    UPDATE sidetails SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID = ''";
                    ExcecuteSQLQuery(sqlUpdate, false, "Chess", localHazelConnection);

                    string toDate = DateTime.Now.ToString("yyyy/MM/dd");
                    DateTime FromDate = DateTime.Now;
                    FromDate = FromDate.AddDays(-65);
                    string fromdt = FromDate.ToString("yyyy/MM/dd");
                    // This query runs against the cloud database and is filtered to this client's
                    // ClientID, so only that client's queued products are pulled.
                    string sql = "SELECT * FROM Product where ClientID = @ClientID and SyncDirection = 'Down' ORDER BY ProductID";
                    SqlCommand selectCmd = new SqlCommand(sql);
                    selectCmd.Parameters.AddWithValue("@ClientID", lvClientID);
                    DataTable dtProductData = GetDataTableFromCommand(selectCmd, cloudHazelConnection);
                    int PendingCount = dtProductData.Rows.Count;
                    if (dtProductData.Rows.Count > 0)
                    {
                        foreach (System.Data.DataRow row in dtProductData.Rows)
                        {
                            // Existence is checked locally by ProductID alone, so a local product
                            // with the same ID is updated whatever its ClientID.
                            string sqlCheckExists = "Select * from [PRODUCT] where ProductID = @ProductID";
                            SqlCommand checkCmd = new SqlCommand(sqlCheckExists);
                            checkCmd.Parameters.AddWithValue("@ProductID", row["ProductID"].ToString());
                            string strProducteDescription = "";
                            DataTable DTExists = GetDataTableFromCommand(checkCmd, localHazelConnection);
                            if (DTExists.Rows.Count == 0)
                            {

                                string sqlnew = "INSERT INTO [Product]([ProductId],[Name],[Description],[Dosage],[Treatment],[CategoryId],[Brand],[SupplierID],[Quantify],[Quantity],[UnitPrice],[SellingPrice],[ReorderPt],[Expires],[ManfDate],[ExpiryDate],[EntryDate],[VAT],[ServiceCharge],[TrainingLevy],[UserName],[WholeSalePrice],[Location],[OwnerID],[QuantityBought],[Hide],[BarCode],[MSRCOde],[MasterProductID],[MasterQtyToReduce],[KitchenOrder],[Commission],[FandFSellingPrice],[HazelBarcode],[ClientID],[StoreQuantity],[Specify],SyncDirection)\r\n                                        VALUES(@ProductId,@Name,@Description,@Dosage,@Treatment,@CategoryId,@Brand,@SupplierID,@Quantify,@Quantity,@UnitPrice,@SellingPrice,@ReorderPt,@Expires,@ManfDate,@ExpiryDate,@EntryDate,@VAT,@ServiceCharge,@TrainingLevy,@UserName,@WholeSalePrice,@Location,@OwnerID,@QuantityBought,@Hide,@BarCode,@MSRCOde,@MasterProductID,@MasterQtyToReduce,@KitchenOrder,@Commission,@FandFSellingPrice,@HazelBarcode,@ClientID,@StoreQuantity,@Specify,@SyncDirection)";
                                SqlConnection sqlCon = new SqlConnection(localHazelConnection);
                                sqlCon.Open();
                                SqlCommand cmd = new SqlCommand(sqlnew, sqlCon);


                                // Every value is passed as text via ToString(), so a NULL cloud
                                // value becomes an empty string. SQL Server then converts each
                                // string to its column's type on insert, and a value it cannot
                                // convert makes the whole insert fail.
                                cmd.Parameters.AddWithValue("@ProductId", row["ProductID"].ToString());
                                cmd.Parameters.AddWithValue("@Name", row["Name"].ToString());
                                strProducteDescription = row["Description"].ToString();
                                cmd.Parameters.AddWithValue("Description", row["Description"].ToString());
                                cmd.Parameters.AddWithValue("Dosage", row["Dosage"].ToString());
                                cmd.Parameters.AddWithValue("Treatment", row["Treatment"].ToString());
                                cmd.Parameters.AddWithValue("CategoryId", row["CategoryId"].ToString());
                                cmd.Parameters.AddWithValue("Brand", row["Brand"].ToString());
                                cmd.Parameters.AddWithValue("SupplierID", row["SupplierID"].ToString());
                                cmd.Parameters.AddWithValue("Quantify", row["Quantify"].ToString());
                                cmd.Parameters.AddWithValue("Quantity", row["Quantity"].ToString());
                                cmd.Parameters.AddWithValue("UnitPrice", row["UnitPrice"].ToString());
                                cmd.Parameters.AddWithValue("SellingPrice", row["SellingPrice"].ToString());
                                cmd.Parameters.AddWithValue("ReorderPt", row["ReorderPt"].ToString());
                                cmd.Parameters.AddWithValue("Expires", row["Expires"].ToString());
                                cmd.Parameters.AddWithValue("ManfDate", row["ManfDate"].ToString());
                                cmd.Parameters.AddWithValue("ExpiryDate", row["ExpiryDate"].ToString());
                                // EntryDate is the local time of this download, not the cloud
                                // value. It is written in the same invariant yyyy/MMM/dd HH:mm:ss
                                // form that the upload uses for TransactionDate.
                                cmd.Parameters.AddWithValue("EntryDate", DateTime.Now.ToString("yyyy/MMM/dd HH:mm:ss", CultureInfo.InvariantCulture));
                                cmd.Parameters.AddWithValue("VAT", row["VAT"].ToString());
                                cmd.Parameters.AddWithValue("ServiceCharge", row["ServiceCharge"].ToString());
                                cmd.Parameters.AddWithValue("TrainingLevy", row["TrainingLevy"].ToString());
                                // The suffix tags the user on downloaded products; for example
                                // "admin" becomes "admin-Web".
                                cmd.Parameters.AddWithValue("UserName", row["UserName"].ToString() + "-Web");
                                cmd.Parameters.AddWithValue("WholeSalePrice", row["WholeSalePrice"].ToString());
                                cmd.Parameters.AddWithValue("Location", row["Location"].ToString());
                                cmd.Parameters.AddWithValue("OwnerID", row["OwnerID"].ToString());
                                cmd.Parameters.AddWithValue("QuantityBought", row["QuantityBought"].ToString());
                                cmd.Parameters.AddWithValue("Hide", row["Hide"].ToString());
                                cmd.Parameters.AddWithValue("BarCode", row["BarCode"].ToString());
                                cmd.Parameters.AddWithValue("MSRCOde", row["MSRCOde"].ToString());
                                cmd.Parameters.AddWithValue("MasterProductID", row["MasterProductID"].ToString());
                                cmd.Parameters.AddWithValue("MasterQtyToReduce", row["MasterQtyToReduce"].ToString());
                                cmd.Parameters.AddWithValue("KitchenOrder", row["KitchenOrder"].ToString());
                                cmd.Parameters.AddWithValue("Commission", row["Commission"].ToString());
                                cmd.Parameters.AddWithValue("FandFSellingPrice", row["FandFSellingPrice"].ToString());
                                cmd.Parameters.AddWithValue("HazelBarcode", row["HazelBarcode"].ToString());
                                cmd.Parameters.AddWithValue("ClientID", row["ClientID"].ToString());
                                cmd.Parameters.AddWithValue("StoreQuantity", row["StoreQuantity"].ToString());
                                cmd.Parameters.AddWithValue("Specify", row["Specify"].ToString());
                                cmd.Parameters.AddWithValue("SyncDirection", "None");

                                //Save to Local Server...
                                try
                                {
                                    // The cloud flag is cleared only after this insert succeeds.
                                    // It is keyed on both ProductID and ClientID, so another
                                    // client's row with the same ProductID stays queued.
                                    cmd.ExecuteNonQuery();
                                    sqlCon.Close();
                                    WriteLog(" SyncHazelProductsAsyncDown Successfully added the new Product " + strProducteDescription);
                                    //if all goes well without exception mark as done in the cloud...
                                    string sqlweb = "Update product set SyncDirection = 'None' where ProductID = @ProductID and ClientID = @ClientID";
                                    SqlCommand webCmd = new SqlCommand(sqlweb);
                                    webCmd.Parameters.AddWithValue("@ProductID", row["ProductID"].ToString());
                                    webCmd.Parameters.AddWithValue("@ClientID", lvClientID);
                                    string supdate = ExcecuteSQLCommand(webCmd, cloudHazelConnection);
                                    if (supdate != "Success")
                                        WriteLog(" SyncHazelProductsAsyncDown SQL exception SQL " + sqlweb);
                                }
                                catch (Exception ex)
                                {
                                    // Connection-failure messages are passed over and the loop
                                    // moves on. Any other insert error is logged and returns from
                                    // the method, which leaves the remaining products flagged
                                    // 'Down' in the cloud for the next run.
                                    if (!ex.Message.Contains("A network-related or instance-specific error occurred while estab") && !ex.Message.Contains("but then an error occurred during the pre-login handshake"))
                                    {

                                        WriteLog(" SyncHazelProductsAsyncDown Exception adding new inventory record : " + ex.Message);
                                        return;
                                    }
                                }

                            }
                            else
                            {
                                //EntryDate is having issue becauase some of the dates have been saved in the wrong format from the cloud so need to reformat them using try catch to handle exceptions when there are no dates
                                string EntryDateStr = "";
                                // DateTime.Parse reads the cloud text in the service's current
                                // culture, and the result is then rewritten in the invariant
                                // yyyy/MMM/dd HH:mm:ss form. The fallback stamps the current local
                                // time instead.
                                try
                                {
                                    EntryDateStr = DateTime.Parse(row["EntryDate"].ToString()).ToString("yyyy/MMM/dd HH:mm:ss", CultureInfo.InvariantCulture);
                                }
                                catch (Exception)
                                {
                                   EntryDateStr = DateTime.Now.ToString("yyyy/MMM/dd HH:mm:ss", CultureInfo.InvariantCulture);
                                }
                                // This update leaves columns such as UserName, OwnerID, ClientID
                                // and StoreQuantity unchanged locally. It also sets StockSheetQty,
                                // which the insert branch never writes.
                                supdateStatus = "Update product set SyncDirection = 'None', Name = @Name, Description= @Description,	Dosage	= @Dosage, Treatment = @Treatment, CategoryId = @CategoryId, 	Brand = @Brand, 	SupplierID = @SupplierID, Quantify = @Quantify,	Quantity = @Quantity, 	UnitPrice = @UnitPrice,	SellingPrice = @SellingPrice,	ReorderPt = @ReorderPt,	Expires = @Expires,	ManfDate = @ManfDate,	ExpiryDate = @ExpiryDate, EntryDate = @EntryDate, VAT = @VAT,	ServiceCharge = @ServiceCharge, 	TrainingLevy = @TrainingLevy, WholeSalePrice = @WholeSalePrice, Location = @Location,	 	Hide = @Hide, 	MasterProductID = @MasterProductID, MasterQtyToReduce = @MasterQtyToReduce,	KitchenOrder = @KitchenOrder, BarCode = @BarCode, StockSheetQty = @StockSheetQty where ProductID = @ProductID";
                                SqlCommand updateCmd = new SqlCommand(supdateStatus);
                                // Each name serves both as the cloud column read from the row and
                                // as the @parameter in the UPDATE text, so adding a column means
                                // adding it in both places. EntryDate is bound separately because
                                // its value was reformatted above.
                                string[] updateColumns = { "Name", "Description", "Dosage", "Treatment", "CategoryId", "Brand", "SupplierID", "Quantify", "Quantity", "UnitPrice", "SellingPrice", "ReorderPt", "Expires", "ManfDate", "ExpiryDate", "VAT", "ServiceCharge", "TrainingLevy", "WholeSalePrice", "Location", "Hide", "MasterProductID", "MasterQtyToReduce", "KitchenOrder", "BarCode", "StockSheetQty", "ProductID" };
                                foreach (string column in updateColumns)
                                    updateCmd.Parameters.AddWithValue("@" + column, row[column].ToString());
                                updateCmd.Parameters.AddWithValue("@EntryDate", EntryDateStr);
                                string supdate = ExcecuteSQLCommand(updateCmd, localHazelConnection);
                                // Only a "Success" result goes on to clear the cloud flag; any
                                // other result leaves the product flagged 'Down'. The loop
                                // continues either way.
                                if (supdate != "Success")
                                {
                                    WriteLog(" SyncHazelProductsAsyncDown SQL exception SQL " + supdateStatus);
                                }
                                else
                                {
                                    //if all goes well without exception mark as done in the cloud..
                                    string sqlweb = "Update product set SyncDirection = 'None' where ProductID = @ProductID and ClientID = @ClientID";
                                    SqlCommand webCmd = new SqlCommand(sqlweb);
                                    webCmd.Parameters.AddWithValue("@ProductID", row["ProductID"].ToString());
                                    webCmd.Parameters.AddWithValue("@ClientID", lvClientID);
                                    supdate = ExcecuteSQLCommand(webCmd, cloudHazelConnection);
                                    if (supdate != "Success")
                                        WriteLog(" SyncHazelProductsAsyncDown SQL exception SQL " + sqlweb);
                                }

                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Reached by errors outside the product loop, such as a failed ClientID lookup
                    // or cloud select, and the run ends without logging the two connection-failure
                    // fragments.
                    if (!ex.Message.Contains("A network-related or instance-specific error occurred while estab") && !ex.Message.Contains("but then an error occurred during the pre-login handshake"))
                    {
                        WriteLog(" SyncHazelProductsAsyncDown An error occured while running the sync to cloud :  " + ex.Message);
                    }
                }



            }

        }

        /// <summary>
        /// Runs a statement that returns no rows on its own connection with a 360-second timeout.
        /// An empty query returns "" at once without connecting. It returns "Success" when the
        /// statement runs. It returns "" with nothing logged when the message holds the
        /// network-related fragment but not the pre-login handshake fragment. Otherwise it logs the
        /// message and the SQL and returns the message.
        /// </summary>
        public string ExcecuteSQLQuery(string SQLQuery, bool IsOracle, string UserName, string ConnectionString)
        {
            if (SQLQuery == "") return "";
            try
            {
                var sqlConnection = new System.Data.SqlClient.SqlConnection(ConnectionString);

                sqlConnection.Open();

                var Cmd = new System.Data.SqlClient.SqlCommand(SQLQuery, sqlConnection) { CommandTimeout = 360 };

                Cmd.ExecuteNonQuery();
                sqlConnection.Close();
                GC.Collect();
                return "Success";
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("A network-related or instance-specific error occurred while estab") && !ex.Message.Contains("but then an error occurred during the pre-login handshake"))
                {
                    return "";
                }
                WriteLog(" ExcecuteQuery Error " + ex.Message);
                WriteLog(" ExcecuteQuery SQL : " + SQLQuery);
                return ex.Message;

            }

        }
        /// <summary>
        /// Gives the same result strings as ExcecuteSQLQuery, with the same 360-second timeout, but
        /// runs a caller-built parameterised command. The command's Connection is replaced by a new
        /// one, so any connection the caller set is ignored. The logged SQL is the command text
        /// with its parameter names, not their values.
        /// </summary>
        private string ExcecuteSQLCommand(SqlCommand Cmd, string ConnectionString)
        {
            try
            {
                var sqlConnection = new System.Data.SqlClient.SqlConnection(ConnectionString);

                sqlConnection.Open();

                Cmd.Connection = sqlConnection;
                Cmd.CommandTimeout = 360;
                Cmd.ExecuteNonQuery();
                sqlConnection.Close();
                GC.Collect();
                return "Success";
            }
            catch (Exception ex)
            {
                if (ex.Message.Contains("A network-related or instance-specific error occurred while estab") && !ex.Message.Contains("but then an error occurred during the pre-login handshake"))
                {
                    return "";
                }
                WriteLog(" ExcecuteQuery Error " + ex.Message);
                WriteLog(" ExcecuteQuery SQL : " + Cmd.CommandText);
                return ex.Message;
            }
        }
        /// <summary>
        /// A date as "yyyy/MM/dd HH:mm:ss" text, parsed with the current culture, or the value as
        /// it is when it does not parse, so that one bad date cannot end a sync loop.
        /// </summary>
        private static string DateText(string value)
        {
            DateTime date;
            // With no culture given, the '/' in the format is replaced by the current culture's
            // date separator. A culture that uses '.' would therefore produce "yyyy.MM.dd" text.
            return DateTime.TryParse(value, out date) ? date.ToString("yyyy/MM/dd HH:mm:ss") : value;
        }
        /// <summary>
        /// Hands the work to a new Functions instance. The inventory upload calls the DataServer
        /// method of the same name instead.
        /// </summary>
        private string ConvertCommandParamatersToLiteralValues(SqlCommand cmd)
        {
            Functions fu = new Functions();
            return fu.ConvertCommandParamatersToLiteralValues(cmd);
        }
        /// <summary>
        /// Stopping the service only writes a log line here.
        /// </summary>
        protected override void OnStop()
        {
            WriteLog(" Priberex HazelWebAccessService Stopped.");
        }

        protected void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
        }

        private void BuildReport()
        {
        }

        /// <summary>
        /// Appends one timestamped line to an hourly text file. Any failure, such as a missing
        /// folder or a locked file, is swallowed by the empty catch, so logging never throws into
        /// the sync code.
        /// </summary>
        private void WriteLog(string Message)
        {
            try
            {
                int ThisYear = DateTime.Now.Year;
                int ThisMonth = DateTime.Now.Month;
                int ThisDay = DateTime.Now.Day;
                int thisHour = DateTime.Now.Hour;
                StringBuilder sb = new StringBuilder(80);
                // The timestamp is followed directly by the message, which is why callers begin
                // their messages with a space.
                sb.Append(DateTime.Now.ToString("yyyyMMMdd HH:mm:ss")).Append(Message).Append(Environment.NewLine);
                StringBuilder lc_log = new StringBuilder(80);
                // There is one file per hour, because the name holds the year, the short month
                // name, the day and the hour. For example, messages written between 14:00 and
                // 14:59 on day 5 share a file ending "5 14Hrs Log.txt". The month name follows the
                // current culture.
                string Filename = @"C:\Hazel\Logs\HazelWebAccessService Service V1117 " + ThisYear.ToString() + " " + DateTime.Now.ToString("MMM") + " " + ThisDay.ToString() + " " + thisHour.ToString() + "Hrs Log.txt";
                System.IO.File.AppendAllText(Filename, sb.ToString());

                sb.Clear();
            }
            catch (Exception)
            {
            }

        }
        private void OnTimedEvent(Object source, ElapsedEventArgs e)
        {

        }
        /// <summary>
        /// Matches characters that are not allowed in XML text. These are a low surrogate with no
        /// high surrogate before it, a high surrogate with no low surrogate after it, control
        /// characters other than tab, line feed and carriage return, DEL and the C1 range, the
        /// byte-order mark, and U+FFFE and U+FFFF. The pattern is static and compiled once for all
        /// instances.
        /// </summary>
        private static readonly Regex _invalidXMLChars = new Regex(
            @"(?<![\uD800-\uDBFF])[\uDC00-\uDFFF]|[\uD800-\uDBFF](?![\uDC00-\uDFFF])|[\x00-\x08\x0B\x0C\x0E-\x1F\x7F-\x9F\uFEFF\uFFFE\uFFFF]",
            RegexOptions.Compiled);
        #region Component Designer generated code

        /// <summary>
        /// This is the standard designer dispose pattern. It releases the components container only
        /// on an explicit Dispose, then lets ServiceBase release its own resources.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Creates the components container and a Windows Forms timer that registers itself in it,
        /// so Dispose also releases the timer. It sets ServiceName, which is the name the service
        /// is registered and controlled under.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.timer1 = new System.Windows.Forms.Timer(this.components);
            this.ServiceName = "HazelWebAccessService";
        }

        #endregion
    }
}
