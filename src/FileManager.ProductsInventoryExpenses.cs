/*
 * Copies records between the local database and the cloud database for the one client ID that
 * GetClientID returns: products go up, and inventory receipts and expenses come down. A
 * SyncDirection column carries the sync state. Rows marked 'UP' locally, or 'Down'/'DOWN' in the
 * cloud, are sent, and each is set to 'None' on the side it came from once its write succeeds, so
 * a row that fails is picked up again on the next pass. Before reading, each method fills blank
 * ClientID values in its local table from Options. Errors go to WriteLog, except messages about
 * network or pre-login handshake failures. ExecuteLocalCommand runs a prepared command on a new
 * connection and gives back "Success" or the error text for the expense retry loop.
 */
using System;
using System.Data;
using System.ServiceProcess;
using System.IO;
using System.Data.SqlClient;
using System.Drawing;
using System.Globalization;
using Priberex.DataServer;
using System.Timers;
using System.Security.Cryptography;
using System.ComponentModel;
using Priberex.Core;

namespace HazelWebAccessService
{
    public partial class FileManager : ServiceBase
    {
        /// <summary>
        /// Pushes local products marked 'UP' for this client to the cloud. One batch first deletes
        /// their cloud copies by ProductID and ClientID. Each product is then inserted again with
        /// its picture and marked 'None' locally once its insert has run. The body has no await, so
        /// the caller continues only after the whole pass is over.
        /// </summary>
        async void SyncHazelProductsAsync()
        {
            string lvserialToSave = "";
            string lvSortCodeToSave = "";
            string lvAmountToSave = "";
            string lvAccountNoToSave = "";
            string lvVTToSave = "";
            string lvID = "";
            string cloudHazelConnection = Properties.Settings.Default.AmaliCloudSqlConnection;
            string lvClientID = "";
            string localHazelConnection = "";
            try
            {
                localHazelConnection = Properties.Settings.Default.LocalHazelDBConnection;
                // Without a client ID there is nothing to scope the queries by, so the method ends
                // before touching either database.
                lvClientID = GetClientID(localHazelConnection);
                if (lvClientID == null || lvClientID == "")
                {
                    return;
                }

                DataServer AmaliDs = new DataServer();
                // Ensure that ClientIDS are updated for the server
                string sqlUpdate = @"UPDATE product SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID IS NULL;
                                    UPDATE product SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID = '';";
                // Products with a null or empty ClientID take the Options value here, so they
                // match the ClientID filter of the query below; this has to run first or such
                // products would never be read.
                ExcecuteSQLQuery(sqlUpdate, false, "Chess", localHazelConnection);
                sqlUpdate = "";

                // Only products still marked 'UP' for this client are read, ordered by ProductID;
                // a product leaves this set only through the update that follows its successful
                // insert.
                string sql = "SELECT * FROM Product " + " with(nolock) WHERE ClientID = '" + lvClientID + "' and SyncDirection " +
                                      " = 'UP' order by ProductID";

                DataTable dtProductData = AmaliDs.FillDataTable(sql, localHazelConnection);
                int currentRecord = 0;
                int RecordCount = dtProductData.Rows.Count;
                if (RecordCount > 0)
                    WriteLog(" SyncHazelProductsAsync Found " + RecordCount.ToString() + " records...");
                if (dtProductData.Rows.Count > 0)
                {
                    string strQuery = "";
                    // All deletes are joined into one script, one statement per line, and sent in
                    // a single call; single quotes in ProductID are doubled so they stay inside
                    // the literal.
                    foreach (DataRow row in dtProductData.Rows)
                    {
                        strQuery += @"delete from [product] where ProductID = '" + row["ProductId"].ToString().Replace("'", "''") + "' and ClientID = '" + lvClientID + "'; " + Environment.NewLine;
                    }
                    // Every delete runs before any insert, so the inserts below act as a replace;
                    // until a product's insert runs, it is absent from the cloud.
                    ExcecuteSQLQuery(strQuery, false, "Hazel", cloudHazelConnection);

                    foreach (DataRow row in dtProductData.Rows)
                    {
                        // Parameters are matched by name, so the order they are added below need
                        // not follow this column list; every value is sent as text from
                        // DataRow.ToString, where DBNull becomes an empty string, except Pic,
                        // which is sent as bytes.
                        strQuery = @"INSERT INTO [Product](ProductId,Name,Description,Dosage,Treatment,CategoryId,Brand,SupplierID,Quantify,Quantity,UnitPrice,SellingPrice,ReorderPt,Expires,ManfDate,ExpiryDate,EntryDate,VAT,ServiceCharge,TrainingLevy,UserName,PicSize,WholeSalePrice,Location,OwnerID,QuantityBought,Hide,MasterQtyToReduce,KitchenOrder,BarCode,StockSheetQty,StockSheetDate,StockSheetUserName,MasterProductID,Pic,MSRCOde,StockSheetDiff,Commission,FandFSellingPrice,HazelBarcode,ClientID,StoreQuantity,Specify,DiscountedUnitPrice,DateSynched) VALUES (@ProductId,@Name,@Description,@Dosage,@Treatment,@CategoryId,@Brand,@SupplierID,@Quantify,@Quantity,@UnitPrice,@SellingPrice,@ReorderPt,@Expires,@ManfDate,@ExpiryDate,@EntryDate,@VAT,@ServiceCharge,@TrainingLevy,@UserName,@PicSize,@WholeSalePrice,@Location,@OwnerID,@QuantityBought,@Hide,@MasterQtyToReduce,@KitchenOrder,@BarCode,@StockSheetQty,@StockSheetDate,@StockSheetUserName,@MasterProductID,@Pic,@MSRCOde,@StockSheetDiff,@Commission,@FandFSellingPrice,@HazelBarcode,@ClientID,@StoreQuantity,@Specify,@DiscountedUnitPrice,@DateSynched)";
                        
                        SqlCommand cmd = new SqlCommand(strQuery);
                        cmd.Parameters.AddWithValue("@ProductId", row["ProductId"].ToString());
                        cmd.Parameters.AddWithValue("@Name", row["Name"].ToString());
                        cmd.Parameters.AddWithValue("@Description", row["Description"].ToString());
                        cmd.Parameters.AddWithValue("@Dosage", row["Dosage"].ToString());
                        cmd.Parameters.AddWithValue("@Treatment", row["Treatment"].ToString());
                        cmd.Parameters.AddWithValue("@CategoryId", row["CategoryId"].ToString());
                        cmd.Parameters.AddWithValue("@Brand", row["Brand"].ToString());
                        cmd.Parameters.AddWithValue("@SupplierID", row["SupplierID"].ToString());
                        cmd.Parameters.AddWithValue("@Quantify", row["Quantify"].ToString());
                        cmd.Parameters.AddWithValue("@Quantity", row["Quantity"].ToString());
                        cmd.Parameters.AddWithValue("@UnitPrice", row["UnitPrice"].ToString());
                        cmd.Parameters.AddWithValue("@SellingPrice", row["SellingPrice"].ToString());
                        cmd.Parameters.AddWithValue("@ReorderPt", row["ReorderPt"].ToString());
                        cmd.Parameters.AddWithValue("@Expires", row["Expires"].ToString());
                        
                        

                        // A DBNull date turns into an empty string here, so a missing manufacture
                        // date takes the else branch and is sent as an empty string, while a
                        // stored one is reformatted by DateText.
                        if (row["ManfDate"].ToString() != null && row["ManfDate"].ToString().Length != 0)
                        {
                            cmd.Parameters.AddWithValue("@ManfDate", DateText(row["ManfDate"].ToString()));
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue("@ManfDate", row["ManfDate"].ToString());

                        }
                        // Same rule as ManfDate: a missing expiry date is sent as an empty string
                        // and is not passed to DateText.
                        if (row["ExpiryDate"].ToString() != null && row["ExpiryDate"].ToString().Length != 0)
                        {
                            cmd.Parameters.AddWithValue("@ExpiryDate", DateText(row["ExpiryDate"].ToString()));
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue("@ExpiryDate", row["ExpiryDate"].ToString());

                        }
                        // A date that does not parse is passed on as it is, so that one product
                        // cannot end the loop after the cloud copies were all deleted.
                        cmd.Parameters.AddWithValue("@EntryDate", DateText(row["EntryDate"].ToString()));
                        cmd.Parameters.AddWithValue("@VAT", row["VAT"].ToString());
                        cmd.Parameters.AddWithValue("@ServiceCharge", row["ServiceCharge"].ToString());
                        cmd.Parameters.AddWithValue("@TrainingLevy", row["TrainingLevy"].ToString());
                        cmd.Parameters.AddWithValue("@UserName", row["UserName"].ToString());
                        cmd.Parameters.AddWithValue("@PicSize", row["PicSize"].ToString());
                        cmd.Parameters.AddWithValue("@WholeSalePrice", row["WholeSalePrice"].ToString());
                        cmd.Parameters.AddWithValue("@Location", row["Location"].ToString());
                        cmd.Parameters.AddWithValue("@OwnerID", row["OwnerID"].ToString());
                        cmd.Parameters.AddWithValue("@QuantityBought", row["QuantityBought"].ToString());
                        cmd.Parameters.AddWithValue("@Hide", row["Hide"].ToString());
                        cmd.Parameters.AddWithValue("@MasterQtyToReduce", row["MasterQtyToReduce"].ToString());
                        cmd.Parameters.AddWithValue("@KitchenOrder", row["KitchenOrder"].ToString());
                        cmd.Parameters.AddWithValue("@BarCode", row["BarCode"].ToString());
                        cmd.Parameters.AddWithValue("@StockSheetQty", row["StockSheetQty"].ToString());
                        cmd.Parameters.AddWithValue("@StockSheetDate", row["StockSheetDate"].ToString());
                        cmd.Parameters.AddWithValue("@StockSheetUserName", row["StockSheetUserName"].ToString());
                        cmd.Parameters.AddWithValue("@MasterProductID", row["MasterProductID"].ToString());

                        // 21/02/2017 - pic was not saved for the record in cloud server
                        SqlConnection conn = new SqlConnection(localHazelConnection);
                        // The picture is read from the local table by ProductID, not from the row
                        // above, on its own connection that is closed once the reader is finished.
                        conn.Open();
                        SqlCommand cmd1 = new SqlCommand("select Pic from Product where ProductID  = '" + row["ProductId"].ToString().Replace("'", "''") + "'", conn);
                        // A new GUID file name is used for each product, so no two products share
                        // a temporary image; the file is deleted at the end of the iteration.
                        string imagePath = @"C:\Hazel\" + Guid.NewGuid().ToString() + ".jpg";
                        WriteLog(" imagePath \n" + imagePath);
                        Bitmap bmp = null;
                        using (SqlDataReader reader = cmd1.ExecuteReader())
                        {
                            if (reader.Read())
                            {
                                // The as cast yields null for DBNull, so a product without a
                                // picture writes no file.
                                byte[] picData = reader["Pic"] as byte[];
                                if (picData != null)
                                {
                                    using (var ms = new MemoryStream(picData))
                                    {
                                        // The stored bytes are decoded into a Bitmap and saved to
                                        // disk, so what reaches the cloud is the saved file read
                                        // back, not the original bytes.
                                        bmp = new Bitmap(ms);
                                        bmp.Save(imagePath);
                                        bmp.Dispose();
                                    }
                                }
                            }
                        }
                        conn.Close();
                        try
                        {
                            // When no file was written, or it can't be read, ReadAllBytes throws
                            // and the catch sends the blank picture instead.
                            byte[] buffer = File.ReadAllBytes(imagePath);
                            cmd.Parameters.Add("@Pic", buffer);
                            
                        }
                        catch (Exception)
                        {
                            // Looks for the blank image under Program Files (x86) first, then
                            // under Program Files.
                            string blankImagePath = @"C:\Program Files (x86)\Hazel\Images\ProductID\Blank.jpg";
                            if (File.Exists(blankImagePath) == false)
                            {
                                blankImagePath = @"C:\Program Files\Hazel\Images\ProductID\Blank.jpg";
                            }
                            // If Blank.jpg is in neither folder, this read throws outside the
                            // per-product try, so the outer catch ends the whole pass and the
                            // remaining products stay 'UP'.
                            byte[] buffer = File.ReadAllBytes(blankImagePath);
                            cmd.Parameters.Add("@Pic", buffer);

                        }
                        
                        cmd.Parameters.AddWithValue("@MSRCOde", row["MSRCOde"].ToString());
                        cmd.Parameters.AddWithValue("@StockSheetDiff", row["StockSheetDiff"].ToString());
                        cmd.Parameters.AddWithValue("@Commission", row["Commission"].ToString());
                        cmd.Parameters.AddWithValue("@FandFSellingPrice", row["FandFSellingPrice"].ToString());
                        cmd.Parameters.AddWithValue("@HazelBarcode", row["HazelBarcode"].ToString());
                        cmd.Parameters.AddWithValue("@ClientID", row["ClientID"].ToString());
                        cmd.Parameters.AddWithValue("@StoreQuantity", row["StoreQuantity"].ToString());
                        cmd.Parameters.AddWithValue("@Specify", row["Specify"].ToString());
                        cmd.Parameters.AddWithValue("@DiscountedUnitPrice", row["DiscountedUnitPrice"].ToString());


                        // The sync time comes from the local clock, formatted with the invariant
                        // culture, so the month is always an English three-letter abbreviation
                        // such as Mar, whatever the machine's culture.
                        cmd.Parameters.AddWithValue("@DateSynched", DateTime.Now.ToString("yyyy/MMM/dd HH:mm:ss", CultureInfo.InvariantCulture));
                        cmd.CommandType = CommandType.Text;
                        try
                        {
                            // execStr renders the command with literal values, through
                            // ConvertCommandParamatersToLiteralValues and one Replace on its text,
                            // for use in the error log.
                            string execStr = ConvertCommandParamatersToLiteralValues(cmd).Replace("'Sig,", "',");
                            string res;
                            while (true)
                            {
                                // A new cloud connection is opened and the prepared command is
                                // bound to it; any rows the insert returns are logged one by one.
                                // A failing insert throws to the catch below and skips the 'None'
                                // update, so the product stays 'UP' and is deleted and inserted
                                // again on the next run.
                                SqlConnection connUp = new SqlConnection(cloudHazelConnection);
                                connUp.Open();
                                cmd.Connection = connUp;
                                SqlDataReader reader = cmd.ExecuteReader();
                                while (reader.Read())
                                {
                                    WriteLog(" Command insert result " + (string.Format("{0}", reader[0])));
                                }
                                reader.Close();
                                connUp.Close();
                                res = "Success";
                                if (!(res.Contains("timeout") || res.Contains("This may have occured because all pooled connections were in use and max pool size was reached") || res.Contains("but then an error occurred during the pre-login handshake")))
                                {
                                    break;
                                }
                                WriteLog(" Retrying...\n" + res);
                            }
                            if (res != "Success")
                            {
                                WriteLog(" The sql error that caused the exception is \n" + execStr);
                                continue;
                            }
                            // The local product is marked 'None' only after its cloud insert has
                            // returned; this update matches on ProductID alone, with no ClientID
                            // filter.
                            string sqlupd1 = "Update Product set SyncDirection  = 'None' where ProductID = '" + row["ProductId"].ToString().Replace("'", "''") + "'";
                            ExcecuteSQLQuery(sqlupd1, false, "Chess", localHazelConnection);

                            currentRecord++;
                            // Worked example: the third of eight products gives 100*3/8 = 37.5,
                            // and Math.Round rounds halves to even, so the result is 38.
                            int percentComplete = (int)Math.Round((double)(100 * currentRecord) / RecordCount);
                        }
                        catch (Exception ex)
                        {
                            // Errors whose message holds the network-related or pre-login
                            // handshake text are not logged; any other error is logged, and the
                            // loop goes on to the next product.
                            if (!ex.Message.Contains("A network-related or instance-specific error occurred while estab") && !ex.Message.Contains("but then an error occurred during the pre-login handshake"))
                            {
                                WriteLog(" SyncHazelProductsAsync An exception occurred while synching the data :\n" + ex.Message);
                            }
                        }
                        try
                        {
                            // The temporary image is deleted whether or not the insert worked; a
                            // file that is locked or was never written is left as it is.
                            System.IO.File.Delete(imagePath);
                        }
                        catch (Exception)
                        {
                            //Ignore this file still in use
                        }

                    }
                }
            }
            catch (Exception ex)
            {
                // Reaching this catch stops the pass for all remaining products; they keep 'UP'
                // and are tried again on the next run.
                if (!ex.Message.Contains("A network-related or instance-specific error occurred while estab") && !ex.Message.Contains("but then an error occurred during the pre-login handshake"))
                {
                    WriteLog(" SyncHazelProductsAsync An error occured while running the sync to cloud :  " + ex.Message);
                }

            }

        }

        /// <summary>
        /// Pulls cloud Inventory rows marked 'Down' for this client into the local database. Each
        /// row is inserted locally, its quantity is added to the local Product, and only then is
        /// the cloud row marked 'None'. Only the insert itself has a per-row try, so a value that
        /// fails to parse ends the whole pass through the outer catch.
        /// </summary>
        async void SyncHazelInventoryAsyncDown()
        {
            string lvserialToSave = "";
            string lvSortCodeToSave = "";
            string lvAmountToSave = "";
            string lvAccountNoToSave = "";
            string lvVTToSave = "";
            string lvID = "";
            string cloudHazelConnection = Properties.Settings.Default.AmaliCloudSqlConnection;
            string lvClientID = "";
            string localHazelConnection = "";

            try
            {
                localHazelConnection = Properties.Settings.Default.LocalHazelDBConnection;
                lvClientID = GetClientID(localHazelConnection);
                if (lvClientID == null || lvClientID == "")
                {
                    return;
                }

                DataServer AmaliDs = new DataServer();
                // Ensure that ClientIDS are updated for the server
                string sqlUpdate = @"UPDATE Inventory SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID IS NULL;
                                    UPDATE Inventory SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID = '';
                                    ";

                // Try using the direct connection
                SqlConnection con = new SqlConnection(localHazelConnection);
                // Open throws when the local server can't be reached, which ends the method
                // through the outer catch before the cloud is queried.
                con.Open();
                if (!(con.State == ConnectionState.Open))
                {
                    WriteLog(" Failed to connect to local hazel server, please ensure the server is running and SQL server service is also running.");
                    return;
                }
                SqlCommand cmd = new SqlCommand(sqlUpdate, con);
                try
                {
                    // A failure of the ClientID fill is logged but does not stop the download;
                    // local rows with a blank ClientID simply stay blank.
                    cmd.ExecuteNonQuery();
                    con.Close();
                }
                catch (Exception exp)
                {
                    WriteLog(" SyncHazelInventoryAsyncDown  exception " + exp.Message);
                    con.Close();
                }


                // Retrieve Items for download
                string sql = "SELECT * FROM Inventory where ClientID = '" + lvClientID + "' and SyncDirection = 'Down' ORDER BY ProductID";


                // Rows are read from the cloud, filtered by client and 'Down', and ordered by
                // ProductID.
                DataTable dtInventoryData = AmaliDs.FillDataTable(sql, cloudHazelConnection);

                int RecordCount = dtInventoryData.Rows.Count;
                if (dtInventoryData.Rows.Count > 0)
                {
                    WriteLog(" SyncHazelInventoryAsyncDown Found Records To Download : " + dtInventoryData.Rows.Count.ToString());
                    string ProductID = "";
                    string CurrentDate = "";
                    string SupplierName = "";
                    string UserName = "";


                    foreach (DataRow row in dtInventoryData.Rows)
                    {

                        string sqlInsert = @"INSERT INTO [dbo].[Inventory]([ProductId],[TransactionDate],[QtyReceived],[QtySold],[Supplier],[EntryMethod],[ReceivedBy],[Comments],[UserName],[Complete],[InvoiceNo],[UnitPrice],[ComputerName],[ClientID],[DiscountedUnitPrice],[PercentageDiscount],[VAT],[SyncDirection])
                                                Values (@ProductId,@TransactionDate,@QtyReceived,@QtySold,@Supplier,@EntryMethod,@ReceivedBy,@Comments,@UserName,@Complete,@InvoiceNo,@UnitPrice,@ComputerName,@ClientID,@DiscountedUnitPrice,@PercentageDiscount,@VAT,@SyncDirection)";
                        // Each cloud row gets its own local connection, opened outside the per-row
                        // try; the insert copies the row with SyncDirection fixed to 'None'.
                        SqlConnection sqlConn = new SqlConnection(localHazelConnection);
                        sqlConn.Open();
                        SqlCommand cmd1 = new SqlCommand(sqlInsert, sqlConn);
                        string ProductId = row["ProductID"].ToString();
                        cmd1.Parameters.AddWithValue("@ProductId", row["ProductID"].ToString());
                        // DateTime.Parse reads the text with the current culture, and the value is
                        // then written in the invariant yyyy/MMM/dd HH:mm:ss form; text that
                        // doesn't parse throws to the outer catch.
                        DateTime DTDate = DateTime.Parse(row["TransactionDate"].ToString());
                        cmd1.Parameters.AddWithValue("@TransactionDate", DTDate.ToString("yyyy/MMM/dd HH:mm:ss", CultureInfo.InvariantCulture));
                        // Thousands separators are removed and an empty value counts as zero, so
                        // "1,250.50" becomes 1250.50; decimal.Parse uses the current culture, and
                        // any other text throws to the outer catch.
                        string qtyReceivedstr = row["QtyReceived"].ToString().Replace(",", "");
                        if (qtyReceivedstr == "")
                        {
                            qtyReceivedstr = "0";
                        }
                        cmd1.Parameters.AddWithValue("QtyReceived", decimal.Parse(qtyReceivedstr));
                        // qtyReceived is kept so it can be added to Product.Quantity after the
                        // insert succeeds.
                        decimal qtyReceived = decimal.Parse(qtyReceivedstr);
                        ProductID = row["ProductID"].ToString();

                        string QtySold = row["QtySold"].ToString().Replace(",", "");
                        if (QtySold == "")
                        {
                            QtySold = "0";
                        }
                        cmd1.Parameters.AddWithValue("QtySold", decimal.Parse(QtySold));
                        SupplierName = row["Supplier"].ToString();
                        cmd1.Parameters.AddWithValue("Supplier", row["Supplier"].ToString());
                        cmd1.Parameters.AddWithValue("EntryMethod", row["EntryMethod"].ToString());
                        // ReceivedBy gets a "-Web" suffix in the inventory row; UserName is
                        // inserted as it came, and only the Product update below uses the suffixed
                        // name.
                        cmd1.Parameters.AddWithValue("ReceivedBy", row["ReceivedBy"].ToString() + "-Web");
                        cmd1.Parameters.AddWithValue("Comments", row["Comments"].ToString());
                        cmd1.Parameters.AddWithValue("ClientID", row["ClientID"].ToString());
                        UserName = row["UserName"].ToString() + "-Web";
                        cmd1.Parameters.AddWithValue("UserName", row["UserName"].ToString());
                        cmd1.Parameters.AddWithValue("Complete", row["Complete"].ToString());
                        cmd1.Parameters.AddWithValue("InvoiceNo", row["InvoiceNo"].ToString());
                        // UnitPrice, DiscountedUnitPrice and PercentageDiscount follow the
                        // quantity rule: empty means 0, and commas are removed before parsing.
                        string unitPrice = row["UnitPrice"].ToString();
                        if (unitPrice == "")
                        {
                            unitPrice = "0";
                        }
                        decimal unitPriceValue = decimal.Parse(unitPrice.Replace(",",""));
                        cmd1.Parameters.AddWithValue("UnitPrice", unitPriceValue);
                        cmd1.Parameters.AddWithValue("ComputerName", row["ComputerName"].ToString());

                        string discountedunitPrice = row["DiscountedUnitPrice"].ToString();
                        if (discountedunitPrice == "")
                        {
                            discountedunitPrice = "0";
                        }
                        decimal discountedUnitPriceValue = decimal.Parse(discountedunitPrice.Replace(",",""));
                        cmd1.Parameters.AddWithValue("DiscountedUnitPrice", discountedUnitPriceValue);
                        string PercentageDiscount = row["PercentageDiscount"].ToString();
                        if (PercentageDiscount == "")
                        {
                            PercentageDiscount = "0";
                        }
                        cmd1.Parameters.AddWithValue("PercentageDiscount", decimal.Parse(PercentageDiscount.Replace(",","")));

                        cmd1.Parameters.AddWithValue("VAT", row["VAT"].ToString());
                        cmd1.Parameters.AddWithValue("SyncDirection", "None");
                        
                        // execSQL is used only to log the insert if it fails.
                        string execSQL = ConvertCommandParamatersToLiteralValues(cmd1);
                        try
                        {
                            cmd1.ExecuteNonQuery();
                            sqlConn.Close();

                            // Update the Product table
                            ProductID = row["ProductID"].ToString();
                            // Adds the received quantity to the product's stock and overwrites its
                            // prices, its SupplierID (with the supplier name), its UserName and
                            // its EntryDate; for example, stock 10 with 5 received becomes 15. The
                            // numbers are sent as quoted text for SQL Server to convert, and the
                            // decimals are rendered with the current culture.
                            string sqlupd = "Update Product set Quantity = Quantity + '" + qtyReceived.ToString()+ "',UnitPrice = '" + unitPriceValue.ToString() + "', DiscountedUnitPrice = '"+discountedUnitPriceValue.ToString()+"', SupplierID = '" + SupplierName.Replace("'", "''") + "',UserName = '" + UserName.Replace("'", "''") + "', EntryDate = '" + DateTime.Now.ToString("yyyy/MMM/dd HH:mm:ss", CultureInfo.InvariantCulture) + "' where ProductID = '" + ProductID.Replace("'", "''") + "'";
                            string updRes = ExcecuteSQLQuery(sqlupd, false, "Chess", localHazelConnection);
                            // The cloud row is marked 'None' only when the Product update reports
                            // "Success". Otherwise it stays 'Down' and is read again on the next
                            // pass, even though its local Inventory row is already inserted.
                            if (updRes == "Success")
                            {
                                WriteLog(" SyncHazelInventoryAsyncDown Successfully updated the received stock for ProductID " + ProductId);
                                // The match uses the cloud row's ID together with ProductID and
                                // ClientID; the result is not checked, so if this update fails the
                                // row is downloaded again next time.
                                sqlupd = "Update Inventory set SyncDirection  = 'None' where ID = '" + row["ID"].ToString().Replace("'", "''") + "' and ProductID = '" + ProductID.Replace("'", "''") + "' and ClientID ='" + lvClientID + "'";
                                updRes = ExcecuteSQLQuery(sqlupd, false, "Chess", cloudHazelConnection);
                            }
                            else
                            {


                                WriteLog(" SyncHazelInventoryAsyncDown SQL Update Exception " + updRes + "SQL Causing exception\n" + sqlupd);
                            }

                        }
                        catch (Exception ex)
                        {
                            // A failed insert is logged with its literal SQL unless the message
                            // holds the network or pre-login text; the product is not changed, and
                            // the cloud row stays 'Down'.
                            if (!ex.Message.Contains("A network-related or instance-specific error occurred while estab") && !ex.Message.Contains("but then an error occurred during the pre-login handshake"))
                            {
                                WriteLog(" SyncHazelInventoryAsyncDown Exception adding new inventory record : " + ex.Message + "\n" + execSQL);
                            }

                        }
                    }

                }
            }
            catch (Exception ex)
            {
                if (!ex.Message.Contains("A network-related or instance-specific error occurred while estab") && !ex.Message.Contains("but then an error occurred during the pre-login handshake"))
                {
                    WriteLog(" SyncHazelInventoryAsyncDown An error occured while running the sync to cloud :  " + ex.Message);
                }
            }
             
        }


        /// <summary>
        /// Pulls cloud expenses marked 'DOWN' for this client into local Expenses and then marks
        /// each cloud row 'None'. A local row that matches on person, description, day, cashier,
        /// category and amount is updated; otherwise a new row is inserted. Returns "" when there
        /// is no client ID and "done" in every other case, including after errors.
        /// </summary>
        string SyncHazelExpensesDown()
        {

            string cloudHazelConnection = Properties.Settings.Default.AmaliCloudSqlConnection;
            string lvClientID = "";
            string localHazelConnection = "";
            try
            {
                localHazelConnection = Properties.Settings.Default.LocalHazelDBConnection;
                lvClientID = GetClientID(localHazelConnection);
                if (lvClientID == null)
                {
                    return "";
                }
                if (lvClientID == "")
                {
                    return "";
                }

                DataServer AmaliDs = new DataServer();
                // Ensure that ClientIDS are updated for the Local records
                string sqlUpdate = @"UPDATE Expenses SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID IS NULL;
                                    UPDATE Expenses SET SyncDirection = 'UP' WHERE SyncDirection = '';
                                    UPDATE Expenses SET SyncDirection = 'UP' WHERE SyncDirection IS NULL;
                                    UPDATE Expenses SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID = '';";

                // Besides filling ClientID, this sets blank or null local SyncDirection values to
                // 'UP' before anything is read.
                ExcecuteSQLQuery(sqlUpdate, false, "Chess", localHazelConnection);
                sqlUpdate = "";
                string currDate = DateTime.Now.ToString("yyyy/MM/dd");
                // A setting that is not an integer makes int.Parse throw, which skips the whole
                // pass through the outer catch; a setting of "30" gives -30, a date thirty days
                // back.
                int DaysToGetFor = -int.Parse(Properties.Settings.Default.ExpensesDaysToSynch);
                DateTime dtMinDate = DateTime.Now.AddDays(DaysToGetFor);
                string dtMinDate1 = dtMinDate.ToString("yyyy/MM/dd");

                // CONVERT with style 111 gives yyyy/mm/dd, so DateFormatted holds only the day of
                // ExDate; it is used to match local rows and as the date for inserts.
                string sql = "SELECT *, (CONVERT(VARCHAR(11),Cast(ExDate as DateTime),111)) as DateFormatted" +
                                      " FROM Expenses with(nolock) WHERE ClientID " + " = '" + lvClientID + "' and " +
                                      " SyncDirection " + " = 'DOWN' ORDER BY ID Asc";


                DataTable dtExpenseData = AmaliDs.FillDataTable(sql, cloudHazelConnection);

                int currentRecord = 0;
                int RecordCount = dtExpenseData.Rows.Count;
                if (dtExpenseData.Rows.Count > 0)
                {
                    string sqltoExecute = "";
                    WriteLog(" SyncHazelExpensesDown found records using SQL :\n" + sql);
                    foreach (DataRow row in dtExpenseData.Rows)
                    {
                        // A local expense counts as the same one when all six fields match, with
                        // dates compared by day and values inlined with single quotes doubled. Two
                        // cloud expenses that agree on all six fields map to the same local row.
                        string sql2 = @"SELECT top 1 *, (CONVERT(VARCHAR(11),Cast(ExDate as DateTime),111)) as DateFormatted" +
                              " FROM Expenses with(nolock) WHERE " + 
                              "  Person = '" + row["person"].ToString().Replace("'", "''") + "' and Description = '" + row["Description"].ToString().Replace("'", "''") + "' and " +
                              " (CONVERT(VARCHAR(11),Cast(ExDate as DateTime),111)) = '" + row["DateFormatted"].ToString().Replace("'", "''") + "' and Cashier =" +
                              " '" + row["Cashier"].ToString().Replace("'", "''") + "'  and Category =  '" + row["Category"].ToString().Replace("'", "''") + "' and Amount = '" + row["Amount"].ToString().Replace("'", "''") + "'  ";
                        WriteLog(" Checking if the item exists, SQL " + sql2);
                        DataTable dtLocalExpenseData = AmaliDs.FillDataTable(sql2, localHazelConnection);
                        if (dtLocalExpenseData.Rows.Count > 0)
                        {
                            // TOP 1 returns at most one row, so the UPDATE is set once; it targets
                            // the local row's own ID and leaves ExDate unchanged.
                            foreach (DataRow row1 in dtLocalExpenseData.Rows)
                            {
                                sqltoExecute = "Update [Expenses] set [Person] = @Person,[Description]=@Description,[Category]=@Category,[Authorizer]=@Authorizer,[Recipient]=@Recipient,[VATPAID]=@VATPAID,[Amount]=@Amount,[Cashier]=@Cashier,[PaymentType]=@PaymentType,[CategoryCode]=@CategoryCode,[ChequeNumber]=@ChequeNumber,[VATAmount]=@VATAmount,[ShiftDate]=@ShiftDate,[ClientID]=@ClientID,SyncDirection = 'None' where ID ='" + row1["ID"].ToString()+"'";
                            }
                        }
                        else
                        {
                            // SQL to update now instead of inserting and then updating again
                            sqltoExecute = "INSERT INTO [Expenses]([ExDate],[Person],[Description],[Category],[Authorizer],[Recipient],[VATPAID],[Amount],[Cashier],[PaymentType],[CategoryCode],[ChequeNumber],[VATAmount],[ShiftDate],[ClientID],SyncDirection)" +
                                "VALUES(@ExDate,@Person,@Description,@Category,@Authorizer,@Recipient,@VATPAID,@Amount,@Cashier,@PaymentType,@CategoryCode,@ChequeNumber,@VATAmount,@ShiftDate,@ClientID,@SyncDirection)";


                        }


                        // The command text depends on whether a local match was found, and the
                        // same test decides which extra parameter is added.
                        SqlCommand cmd = new SqlCommand(sqltoExecute);
                        if (dtLocalExpenseData.Rows.Count == 0)
                        {
                            try
                            {
                                // Only the INSERT sets ExDate. DateFormatted has no time part, so
                                // the stored time is midnight; if it fails to parse, the current
                                // time is used instead.
                                DateTime InvoiceTime = DateTime.Parse(row["DateFormatted"].ToString());
                                cmd.Parameters.AddWithValue("@ExDate", InvoiceTime.ToString("yyyy/MMM/dd HH:mm:ss", CultureInfo.InvariantCulture));
                            }
                            catch (Exception)
                            {
                                cmd.Parameters.AddWithValue("@ExDate", DateTime.Now.ToString("yyyy/MMM/dd HH:mm:ss", CultureInfo.InvariantCulture));
                            }
                            
                        }
                        else
                        {
                            cmd.Parameters.AddWithValue("@ID", row["ID"].ToString());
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
                            // ShiftDate falls back to the expense's day when it doesn't parse. If
                            // that also fails, the exception escapes, because this block sits
                            // before the per-row try, and the outer catch skips the rest of the
                            // pass.
                            DateTime shiftDate = DateTime.Parse(row["ShiftDate"].ToString());
                            cmd.Parameters.AddWithValue("@ShiftDate", shiftDate.ToString("yyyy/MM/dd HH:mm:ss"));
                        }
                        catch (Exception)
                        {
                            DateTime shiftDate = DateTime.Parse(row["DateFormatted"].ToString());
                            cmd.Parameters.AddWithValue("@ShiftDate", shiftDate.ToString("yyyy/MM/dd HH:mm:ss"));
                        }
                        
                        cmd.Parameters.AddWithValue("@ClientID", row["ClientID"].ToString());
                        
                        // @SyncDirection is used only by the INSERT; the UPDATE text writes 'None'
                        // itself.
                        cmd.Parameters.AddWithValue("@SyncDirection", "None");

                        cmd.CommandType = CommandType.Text;
                        try
                        {
                            string execStr = ConvertCommandParamatersToLiteralValues(cmd).Replace("'Sig,", "',");
                            string res;
                            // Makes up to five attempts and retries only on timeout or
                            // pool-exhaustion messages, pausing two seconds between tries. If
                            // every attempt times out, attempts one to four each wait, 8 seconds
                            // in all, and the fifth result is kept. Success or any other error
                            // ends the loop at once.
                            for (int tries = 1; ; tries++)
                            {
                                res = ExecuteLocalCommand(cmd, localHazelConnection);
                                if (tries == 5 || !(res.Contains("timeout") || res.Contains("This may have occured because all pooled connections were in use and max pool size was reached")))
                                {
                                    break;
                                }
                                WriteLog(" SyncHazelExpensesDown Retrying...\n" + res);
                                System.Threading.Thread.Sleep(2000);
                            }

                            // A failed write is logged with its literal SQL, and the cloud row
                            // stays 'DOWN' for the next run.
                            if (res != "Success")
                            {
                                WriteLog(" SyncHazelExpensesDown The sql error that caused the exception is \n" + execStr);
                                continue;
                            }

                            // The ID here is the cloud row's ID, so this update marks the
                            // downloaded row, limited to this client.
                            string sqlupd1 = "Update expenses set SyncDirection  = 'None' where [ID] = '" + row["ID"].ToString() + "' and ClientID  = '" + lvClientID + "'";
                            string sqlResult = ExcecuteSQLQuery(sqlupd1, false, "Chess", cloudHazelConnection);
                            WriteLog(" SyncHazelExpensesDown : sqlupd1 result " + sqlResult);
                        }
                        catch (Exception ex)
                        {
                            if (!ex.Message.Contains("A network-related or instance-specific error occurred while estab") && !ex.Message.Contains("but then an error occurred during the pre-login handshake"))
                            {
                                WriteLog(" SyncHazelExpensesDown An exception occurred while synching the data :\n" + ex.Message);
                            }

                        }
                        currentRecord++;
                    }
                }

            }
            catch (Exception ex)
            {
                if (!ex.Message.Contains("A network-related or instance-specific error occurred while estab") && !ex.Message.Contains("but then an error occurred during the pre-login handshake"))
                {
                    WriteLog(" SyncHazelExpensesDown An error occured while running the sync to cloud :  " + ex.Message);
                }

            }

            // Reached on every path that got past the client ID checks, whether the pass finished
            // or an error was caught.
            return "done";
        }

        /// <summary>
        /// Runs cmd on a new connection to connectionString and returns "Success" or the exception
        /// message instead of throwing. The command is rebound on each call, so the retry loop can
        /// pass the same SqlCommand again; the connection is disposed when the using block ends.
        /// </summary>
        private string ExecuteLocalCommand(SqlCommand cmd, string connectionString)
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(connectionString))
                {
                    conn.Open();
                    cmd.Connection = conn;
                    cmd.ExecuteNonQuery();
                }
                return "Success";
            }
            catch (Exception ex)
            {
                return ex.Message;
            }
        }
    }
}
