/*
 * Three background jobs work against a local SQL Server database and a cloud one, both reached
 * through connection strings in Settings.Default. SendEmails sends each queued row of the local
 * Email table using the SMTP settings in the local Options table, then marks that row Sent.
 * SyncHazelOptions replaces the cloud Options rows of the local client with the local rows flagged
 * 'UP', copies the picture through a temporary file, and then sets SyncDirection to 'None'
 * locally. SyncHazelDeletedProductsAsync takes the products flagged 'DELETE' in the cloud and
 * deletes each one locally and then in the cloud. The two sync methods first look up the client ID
 * with GetClientID and stop when it is null or empty; the outer catch blocks write errors through
 * WriteLog, and the sync methods leave out network and pre-login handshake errors.
 */
using System;
using System.Data;
using System.Data.SqlClient;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Mail;
using System.ServiceProcess;
using System.Threading;
using Priberex.DataServer;
using HazelSMTP;
using HazelWebAccessService.Properties;

namespace HazelWebAccessService
{
    // Sync the edited local amaliorders and locations DB to the cloud amaliorders and locations DB
    public partial class FileManager : ServiceBase
    {
        /// <summary>
        /// Works through the local e-mail queue in ID order, sending one MailMessage per row over a
        /// single SmtpClient. A row is marked Sent only after smtp.Send returns, so any row that is
        /// not sent stays queued for the next call.
        /// </summary>
        private void SendEmails()
        {
            // This one connection string is used to read the queue, read the SMTP settings and
            // write each row's Sent status.
            var localHazelConnection = Settings.Default.LocalHazelDBConnection;
            // The SMTP settings stay empty when Options has no rows; int.Parse("") for the port
            // then throws a FormatException, which the outer catch logs, and no e-mail is sent on
            // that call.
            var SMTPServer = "";
            var SMTPPort = "";
            var SMTPOptions = "";
            var SMTPDefaultRecipientName = "";
            var SMTPEmailAddress = "";
            var SMTPAddressName = "";
            var SMTPPassword = "";
            var SMTPSignature = "";

            // These per-e-mail values are declared once and overwritten from each queue row, so
            // nothing from one e-mail carries over to the next except values the next row does not
            // set.
            var emailID = "";
            var ToMail = "";
            var ToName = "";
            var ToCC = "";
            var Subject = "";
            var Body = "";
            // Each AttachmentN holds a file path taken from the matching column, not file
            // contents.
            var Attachment1 = "";
            var Attachment2 = "";
            var Attachment3 = "";
            var Attachment4 = "";
            var Attachment5 = "";
            var Attachment6 = "";
            var Attachment7 = "";
            var Attachment8 = "";
            var Attachment9 = "";
            var Attachment10 = "";
            var Attachment11 = "";
            var Attachment12 = "";
            var FromMail = "";

            // Only rows still in the 'Wait4Service' state are taken, lowest ID first; a sent row
            // is moved to 'Sent' below, so it is not picked up again on the next call.
            var sql = "select ID, ToMail, ToName, ToCC, Subject, Body, Attachment1, Attachment2,Attachment3, Attachment4,Attachment5, Attachment6, Attachment7, Attachment8, Attachment9, Attachment10, Attachment11, Attachment12,  FromMail from Email where Status ='Wait4Service' order by ID";

            try
            {
                // The same DataServer instance reads the queue and the options and later writes
                // the status updates.
                var PriberexDs = new DataServer();
                var dt = PriberexDs.FillDataTable(sql, localHazelConnection);
                // With an empty queue the options are not read and no SMTP client is built.
                if (dt.Rows.Count > 0)
                {
                    // SMTP Details
                    DataTable dtoptions = null;
                    // Only the first Options row is used, whatever the number of rows returned;
                    // with(nolock) lets the read go ahead without waiting for locks held by other
                    // sessions.
                    var sqlOptions = "select SMTPServer, SMTPPort, SMTPOptions, SMTPDefaultRecipientName, SMTPEmailAddress,SMTPAddressName,  SMTPPassword, SMTPSignature from Options with(nolock)";
                    try
                    {
                        // A failure to read Options logs and returns straight away, so the outer
                        // catch and its SMTP log lines are not reached in that case.
                        dtoptions = PriberexDs.FillDataTable(sqlOptions, localHazelConnection);
                        if (dtoptions.Rows.Count > 0)
                        {
                            SMTPServer = dtoptions.Rows[0]["SMTPServer"].ToString();
                            SMTPPort = dtoptions.Rows[0]["SMTPPort"].ToString();
                            SMTPOptions = dtoptions.Rows[0]["SMTPOptions"].ToString();
                            SMTPDefaultRecipientName = dtoptions.Rows[0]["SMTPDefaultRecipientName"].ToString();
                            SMTPEmailAddress = dtoptions.Rows[0]["SMTPEmailAddress"].ToString();
                            SMTPAddressName = dtoptions.Rows[0]["SMTPAddressName"].ToString();
                            // The Email object from HazelSMTP is only used here to turn the stored
                            // password back into plain text.
                            var HE = new Email();
                            SMTPSignature = dtoptions.Rows[0]["SMTPSignature"].ToString();
                            // The stored value is decrypted before it becomes the SMTP credential,
                            // so the Options column must hold text that Email.Decrypt accepts.
                            SMTPPassword = HE.Decrypt(dtoptions.Rows[0]["SMTPPassword"].ToString(), "<encryption-key>");
                        }
                    }
                    catch (Exception ex)
                    {
                        // no such table. exit
                        WriteLog(" " + ex.Message);
                        return;
                    }

                    // One client is built for the whole batch with SSL on and the configured
                    // address and password as credentials, never the service account's own
                    // credentials.
                    var smtp = new SmtpClient(SMTPServer)
                    {
                        Port = int.Parse(SMTPPort),
                        DeliveryMethod = SmtpDeliveryMethod.Network,
                        UseDefaultCredentials = false,
                        Credentials = new NetworkCredential(SMTPEmailAddress, SMTPPassword),
                        EnableSsl = true
                    };

                    var i = 0;
                    // Each pass builds, sends and records exactly one e-mail; an exception
                    // anywhere in the pass not caught locally leaves the foreach and ends the
                    // whole batch.
                    foreach (DataRow dr in dt.Rows)
                    {
                        // The row is read through the counter i rather than dr. Both step through
                        // the same table together, so i must go up once per row, skipped or sent.
                        emailID = dt.Rows[i]["ID"].ToString();
                        // ToMail is a semicolon-separated list of addresses.
                        ToMail = dt.Rows[i]["ToMail"].ToString();
                        ToName = dt.Rows[i]["ToName"].ToString();
                        ToCC = dt.Rows[i]["ToCC"].ToString();
                        Body = dt.Rows[i]["Body"].ToString();
                        FromMail = dt.Rows[i]["FromMail"].ToString();
                        Subject = dt.Rows[i]["Subject"].ToString();

                        var recipient = ToMail.Split(';')[0];
                        MailAddress to;
                        try
                        {
                            // ToName is shown as the display name of the first recipient only.
                            to = new MailAddress(recipient, ToName);
                        }
                        catch (Exception exception)
                        {
                            // An e-mail whose first recipient is empty or malformed stays queued
                            // and the later e-mails are still sent.
                            WriteLog(" Email " + emailID + " not sent: " + exception.Message);
                            i = i + 1;
                            continue;
                        }
                        // The sender is the configured SMTP address and name, so the mail comes
                        // from the account used to log in to the server.
                        var from = new MailAddress(SMTPEmailAddress, SMTPAddressName);
                        var message = new MailMessage(from, to);
                        if (ToMail.Contains(";"))
                        {
                            var emails = ToMail.Split(';');
                            var ii = 0;
                            foreach (var e in emails)
                            {
                                if (ii > 0)
                                {
                                    // A malformed entry here makes MailAddress throw outside any
                                    // local try, so the exception reaches the outer catch and this
                                    // and all later e-mails stay queued.
                                    var email = ToMail.Split(';')[ii];

                                    if (email != "")
                                    {
                                        // Each extra address is used as its own display name.
                                        var ToAddress = new MailAddress(email, email);
                                        message.To.Add(ToAddress);
                                    }
                                }
                                ii = ii + 1;
                            }
                        }
                        if (ToCC != "")
                        {
                            // CC entries are split the same way; empty segments, such as the one
                            // after a trailing ";", are skipped, and a malformed one throws to the
                            // outer catch as with the To entries.
                            foreach (var cc in ToCC.Split(';'))
                            {
                                if (cc != "")
                                {
                                    var CCAddress = new MailAddress(cc, cc);
                                    message.CC.Add(CCAddress);
                                }
                            }
                        }
                        // Each attachment is added only when File.Exists finds the path, so an
                        // empty column or a missing file just leaves that attachment out. An error
                        // while opening an existing file is logged and the e-mail is still sent
                        // without it. The same pattern repeats for all twelve columns.
                        Attachment1 = dt.Rows[i]["Attachment1"].ToString();
                        try
                        {
                            if (File.Exists(Attachment1))
                                message.Attachments.Add(new Attachment(Attachment1));

                        }
                        catch (Exception exception)
                        {
                            WriteLog(" Exception in attachments..." + exception.Message);
                        }

                        Attachment2 = dt.Rows[i]["Attachment2"].ToString();
                        try
                        {
                            if (File.Exists(Attachment2))
                                message.Attachments.Add(new Attachment(Attachment2));

                        }
                        catch (Exception exception)
                        {
                            WriteLog(" Exception in attachments..." + exception.Message);
                        }

                        Attachment3 = dt.Rows[i]["Attachment3"].ToString();
                        try
                        {
                            if (File.Exists(Attachment3))
                                message.Attachments.Add(new Attachment(Attachment3));

                        }
                        catch (Exception exception)
                        {
                            WriteLog(" Exception in attachments..." + exception.Message);
                        }

                        Attachment4 = dt.Rows[i]["Attachment4"].ToString();
                        try
                        {
                            if (File.Exists(Attachment4))
                                message.Attachments.Add(new Attachment(Attachment4));

                        }
                        catch (Exception exception)
                        {
                            WriteLog(" Exception in attachments..." + exception.Message);
                        }

                        Attachment5 = dt.Rows[i]["Attachment5"].ToString();
                        try
                        {
                            if (File.Exists(Attachment5))
                                message.Attachments.Add(new Attachment(Attachment5));

                        }
                        catch (Exception exception)
                        {
                            WriteLog(" Exception in attachments..." + exception.Message);
                        }

                        Attachment6 = dt.Rows[i]["Attachment6"].ToString();
                        try
                        {
                            if (File.Exists(Attachment6))
                                message.Attachments.Add(new Attachment(Attachment6));

                        }
                        catch (Exception exception)
                        {
                            WriteLog(" Exception in attachments..." + exception.Message);
                        }

                        Attachment7 = dt.Rows[i]["Attachment7"].ToString();
                        try
                        {
                            if (File.Exists(Attachment7))
                                message.Attachments.Add(new Attachment(Attachment7));

                        }
                        catch (Exception exception)
                        {
                            WriteLog(" Exception in attachments..." + exception.Message);
                        }

                        Attachment8 = dt.Rows[i]["Attachment8"].ToString();
                        try
                        {
                            if (File.Exists(Attachment8))
                                message.Attachments.Add(new Attachment(Attachment8));

                        }
                        catch (Exception exception)
                        {
                            WriteLog(" Exception in attachments..." + exception.Message);
                        }

                        Attachment9 = dt.Rows[i]["Attachment9"].ToString();
                        try
                        {
                            if (File.Exists(Attachment9))
                                message.Attachments.Add(new Attachment(Attachment9));

                        }
                        catch (Exception exception)
                        {
                            WriteLog(" Exception in attachments..." + exception.Message);
                        }

                        Attachment10 = dt.Rows[i]["Attachment10"].ToString();
                        try
                        {
                            if (File.Exists(Attachment10))
                                message.Attachments.Add(new Attachment(Attachment10));

                        }
                        catch (Exception exception)
                        {
                            WriteLog(" Exception in attachments..." + exception.Message);
                        }

                        Attachment11 = dt.Rows[i]["Attachment11"].ToString();
                        try
                        {
                            if (File.Exists(Attachment11))
                                message.Attachments.Add(new Attachment(Attachment11));

                        }
                        catch (Exception exception)
                        {
                            WriteLog(" Exception in attachments..." + exception.Message);
                        }

                        // Attachment12 is the last attachment column read, matching the twelve
                        // attachment columns in the SELECT above.
                        Attachment12 = dt.Rows[i]["Attachment12"].ToString();
                        try
                        {
                            if (File.Exists(Attachment12))
                                message.Attachments.Add(new Attachment(Attachment12));

                        }
                        catch (Exception exception)
                        {
                            WriteLog(" Exception in attachments..." + exception.Message);
                        }

                        message.Subject = Subject;
                        message.IsBodyHtml = true; //to make message body as html  
                        // Every literal "<br>" in the stored body becomes a CR LF pair; other
                        // forms such as "<br/>" or "<BR>" are left as they are.
                        message.Body = Body.Replace("<br>", "\r\n");

                        // Send throws when the server refuses the message or cannot be reached;
                        // the row is then not updated and stays 'Wait4Service', and the outer
                        // catch ends the batch.
                        smtp.Send(message);
                        // DateSent is written as text with a month abbreviation, for example
                        // "2024/Mar/05 14:30:00", in English whatever the current culture. Quotes
                        // in the ID are doubled because it is joined straight into the SQL.
                        PriberexDs.ExcecuteQuery(
                            "Update Email set Status  = 'Sent',DateSent = '" + DateTime.Now.ToString("yyyy/MMM/dd HH:mm:ss", CultureInfo.InvariantCulture) + "', Mode  = 'Service' where Id  = '" + emailID.Replace("'", "''") + "'", false, "Service",
                            localHazelConnection);
                        // Disposing the message also releases the attachment file handles, so the
                        // files can be moved or deleted afterwards.
                        message.Dispose();
                        i = i + 1;
                    }
                }
            }
            catch (Exception ex)
            {
                // Rows sent before the exception are already marked Sent; the row that failed and
                // every later one stay queued for the next call.
                WriteLog(" debug only... smtp details " + SMTPEmailAddress + " port " + SMTPPort + " server " + SMTPServer);
                WriteLog(" Exception in attachments..." + ex.Message + "Iex : " + ex.InnerException);
            }
        }


        /// <summary>
        /// Returns "" when no client ID is found and "done" in every other case, including when the
        /// sync failed and only a log entry was written.
        /// </summary>
        private string SyncHazelOptions()
        {
            // local hand cloud insert/append
            var cloudHazelConnection = Settings.Default.CloudDbConnection;

            var lvClientID = "";
            try
            {
                var localHazelConnection = Settings.Default.LocalHazelDBConnection;
                // A null or empty client ID ends the method before either database is touched.
                lvClientID = GetClientID(localHazelConnection);
                if (lvClientID == null) return "";
                if (lvClientID == "") return "";

                var ds = new DataServer();

                // Only local rows of this client that are flagged 'UP' are pushed; single quotes
                // in the ID are doubled because it is joined into the SQL text.
                var sql2 = "SELECT * FROM Options with(nolock) WHERE   ClientID = '" + lvClientID.Replace("'", "''") + "' and SyncDirection ='UP'";
                var dtOptionsData = ds.FillDataTable(sql2, localHazelConnection);
                var i = 0;
                var RecordCount = dtOptionsData.Rows.Count;

                if (dtOptionsData.Rows.Count > 0)
                {
                    // One delete statement is appended per local row and the batch is sent once;
                    // it removes every cloud Options row of the client, whatever its state. With
                    // two local rows the text holds the same delete twice.
                    var sqlDelO = "";
                    foreach (DataRow Clrow in dtOptionsData.Rows)
                    {
                        sqlDelO = sqlDelO + "delete from [Options] where ClientID = '" + lvClientID.Replace("'", "''") + "' "; ;
                    }
                    // The cloud rows are removed before any insert, so while the inserts below
                    // run, and after any that fail, the client has fewer or no Options rows in the
                    // cloud.
                    ExcecuteSQLQuery(sqlDelO, false, "Hazel", cloudHazelConnection);

                    foreach (DataRow row in dtOptionsData.Rows)
                    {
                        // Named parameters fill the insert, so the order of the AddWithValue calls
                        // below does not have to match the column list. Each value except Pic is
                        // passed as the column's ToString() text; a NULL local value arrives as an
                        // empty string because DBNull.ToString() returns "".
                        string sql = "INSERT INTO [Options]([SerialNumber],[IsDefault],[Company_Name],[Slogan],[Location],[Address1],[Address2],[Address3],[Telephone_Numbers],[Mobile_Numbers],[Email_Address],[VAT_Number],[PIN_Number],[Business_Start_Date],[Number_of_Directors],[License_Type],[License_Start_Date],[License_Expiry],[ReportFooter],[InvoiceFooter1],[InvoiceFooter2],[Disp_CustName_Cash],[Disp_CustName_Invoice],[Allow_Ind_Disc],[Allow_Total_Disc],[Disp_Logo_Report],[VAT],[AllowManualInvoice],[POS],[Payroll],[Pharmacy],[Hotel],[Inventory],[Credit_Max],[Credit_Limit],[NotificationStyle],[Notification_Message],[DefaultPrinterName],[DateCreated],[UserName],[Pic],[PicSize],[VATRate],[ServiceChargeRate],[TrainingLevy],[PasswordAttempts],[SecurityModel],[AutoLogon],[BarcodeStyle],[Orders],[Accounts],[DebitBank],[DebitBranch],[DebitAccount],[DefaultExportFilePath],[BackupPath],[DefaultStyle],[PasswordIsComplex],[SMTPServer],[SMTPPort],[SMTPEmailAddress],[SMTPAddressName],[SMTPPassword],[SMTPOptions],[SMTPSignature],[SMTPDefaultRecipientEmail],[SMTPDefaultRecipientName],[DefaultLogonScreen],[AutoLogOffPOSScreen],[OnscreenKeyBoard],[DisplayDescriptionInPOS],[EmailSchedule],[DefaultPrintOutput],[CaptainOrderPrinterName],[KitchenOrderPrinterName],[ClientID]) VALUES(@SerialNumber,@IsDefault,@Company_Name,@Slogan,@Location,@Address1,@Address2,@Address3,@Telephone_Numbers,@Mobile_Numbers,@Email_Address,@VAT_Number,@PIN_Number,@Business_Start_Date,@Number_of_Directors,@License_Type,@License_Start_Date,@License_Expiry,@ReportFooter,@InvoiceFooter1,@InvoiceFooter2,@Disp_CustName_Cash,@Disp_CustName_Invoice,@Allow_Ind_Disc,@Allow_Total_Disc,@Disp_Logo_Report,@VAT,@AllowManualInvoice,@POS,@Payroll,@Pharmacy,@Hotel,@Inventory,@Credit_Max,@Credit_Limit,@NotificationStyle,@Notification_Message,@DefaultPrinterName,@DateCreated,@UserName,@Pic,@PicSize,@VATRate,@ServiceChargeRate,@TrainingLevy,@PasswordAttempts,@SecurityModel,@AutoLogon,@BarcodeStyle,@Orders,@Accounts,@DebitBank,@DebitBranch,@DebitAccount,@DefaultExportFilePath,@BackupPath,@DefaultStyle,@PasswordIsComplex,@SMTPServer,@SMTPPort,@SMTPEmailAddress,@SMTPAddressName,@SMTPPassword,@SMTPOptions,@SMTPSignature,@SMTPDefaultRecipientEmail,@SMTPDefaultRecipientName,@DefaultLogonScreen,@AutoLogOffPOSScreen,@OnscreenKeyBoard,@DisplayDescriptionInPOS,@EmailSchedule,@DefaultPrintOutput,@CaptainOrderPrinterName,@KitchenOrderPrinterName,@ClientID)";

                        // The command has no connection yet; it is bound to a new cloud connection
                        // just before it runs.
                        var cmdOwn = new SqlCommand(sql);

                        // DateCreated is parsed with the current culture and sent on as
                        // "yyyy/MM/dd" text. A value that cannot be parsed is sent on as it is, so
                        // that the cloud rows deleted above are inserted again.
                        cmdOwn.Parameters.AddWithValue("@DateCreated", DateText(row["DateCreated"].ToString()));
                        cmdOwn.Parameters.AddWithValue("@SerialNumber", row["SerialNumber"].ToString());
                        cmdOwn.Parameters.AddWithValue("@IsDefault", row["IsDefault"].ToString());
                        cmdOwn.Parameters.AddWithValue("@Company_Name", row["Company_Name"].ToString());
                        cmdOwn.Parameters.AddWithValue("@Slogan", row["Slogan"].ToString());
                        cmdOwn.Parameters.AddWithValue("@Location", row["Location"].ToString());
                        cmdOwn.Parameters.AddWithValue("@Address1", row["Address1"].ToString());
                        cmdOwn.Parameters.AddWithValue("@Address2", row["Address2"].ToString());
                        cmdOwn.Parameters.AddWithValue("@Address3", row["Address3"].ToString());
                        cmdOwn.Parameters.AddWithValue("@Telephone_Numbers", row["Telephone_Numbers"].ToString());
                        cmdOwn.Parameters.AddWithValue("@Mobile_Numbers", row["Mobile_Numbers"].ToString());
                        cmdOwn.Parameters.AddWithValue("@Email_Address", row["Email_Address"].ToString());
                        cmdOwn.Parameters.AddWithValue("@VAT_Number", row["VAT_Number"].ToString());
                        cmdOwn.Parameters.AddWithValue("@PIN_Number", row["PIN_Number"].ToString());
                        cmdOwn.Parameters.AddWithValue("@Business_Start_Date", row["Business_Start_Date"].ToString());
                        cmdOwn.Parameters.AddWithValue("@Number_of_Directors", row["Number_of_Directors"].ToString());
                        cmdOwn.Parameters.AddWithValue("@License_Type", row["License_Type"].ToString());
                        cmdOwn.Parameters.AddWithValue("@License_Start_Date", row["License_Start_Date"].ToString());
                        cmdOwn.Parameters.AddWithValue("@License_Expiry", row["License_Expiry"].ToString());
                        cmdOwn.Parameters.AddWithValue("@ReportFooter", row["ReportFooter"].ToString());
                        cmdOwn.Parameters.AddWithValue("@InvoiceFooter1", row["InvoiceFooter1"].ToString());
                        cmdOwn.Parameters.AddWithValue("@InvoiceFooter2", row["InvoiceFooter2"].ToString());
                        cmdOwn.Parameters.AddWithValue("@Disp_CustName_Cash", row["Disp_CustName_Cash"].ToString());
                        cmdOwn.Parameters.AddWithValue("@Disp_CustName_Invoice", row["Disp_CustName_Invoice"].ToString());
                        cmdOwn.Parameters.AddWithValue("@Allow_Ind_Disc", row["Allow_Ind_Disc"].ToString());
                        cmdOwn.Parameters.AddWithValue("@Allow_Total_Disc", row["Allow_Total_Disc"].ToString());
                        cmdOwn.Parameters.AddWithValue("@Disp_Logo_Report", row["Disp_Logo_Report"].ToString());
                        cmdOwn.Parameters.AddWithValue("@VAT", row["VAT"].ToString());
                        cmdOwn.Parameters.AddWithValue("@AllowManualInvoice", row["AllowManualInvoice"].ToString());
                        cmdOwn.Parameters.AddWithValue("@POS", row["POS"].ToString());
                        cmdOwn.Parameters.AddWithValue("@Payroll", row["Payroll"].ToString());
                        cmdOwn.Parameters.AddWithValue("@Pharmacy", row["Pharmacy"].ToString());
                        cmdOwn.Parameters.AddWithValue("@Hotel", row["Hotel"].ToString());
                        cmdOwn.Parameters.AddWithValue("@Inventory", row["Inventory"].ToString());
                        cmdOwn.Parameters.AddWithValue("@Credit_Max", row["Credit_Max"].ToString());
                        cmdOwn.Parameters.AddWithValue("@Credit_Limit", row["Credit_Limit"].ToString());
                        cmdOwn.Parameters.AddWithValue("@NotificationStyle", row["NotificationStyle"].ToString());
                        cmdOwn.Parameters.AddWithValue("@Notification_Message", row["Notification_Message"].ToString());
                        cmdOwn.Parameters.AddWithValue("@DefaultPrinterName", row["DefaultPrinterName"].ToString());
                        cmdOwn.Parameters.AddWithValue("@UserName", row["UserName"].ToString());
                        // A separate local connection is opened for each synced row just to read
                        // the picture column.
                        var localCon = new SqlConnection(localHazelConnection);
                        localCon.Open();
                        // The picture is always read from the first local Options row for the
                        // client, not from the row being synced. It is saved as a JPEG named with
                        // a new GUID under C:\Hazel, which must already exist, and the file is
                        // deleted once it has been read.
                        var picCommand = new SqlCommand("select Pic from Options where ClientID = '" + lvClientID.Replace("'", "''") + "'", localCon);
                        // A new GUID per row keeps the temporary file names of different rows and
                        // runs from clashing.
                        var filePath = "C:\\Hazel\\" + Guid.NewGuid() + ".jpg";
                        Bitmap bmp = null;
                        using (var dataReader = picCommand.ExecuteReader())
                        {
                            if (dataReader.Read())
                            {
                                // The as cast yields null for a NULL column, so no file is written
                                // and the catch below sends a NULL picture.
                                var dataImage = dataReader["Pic"] as byte[];
                                if (dataImage != null)
                                {
                                    using (var ms = new MemoryStream(dataImage))
                                    {
                                        // Bytes that GDI+ cannot decode make this constructor
                                        // throw outside the per-row try further down, so the outer
                                        // catch ends the sync for every remaining row.
                                        bmp = new Bitmap(ms);
                                        bmp.Save(filePath);
                                        bmp.Dispose();
                                    }
                                }
                            }
                        }
                        // Closed after the reader's using block has disposed the reader.
                        localCon.Close();
                        // When there is no picture, or it could not be saved, the file is missing
                        // and ReadAllBytes throws. The row is then inserted in the cloud with no
                        // picture.
                        try
                        {
                            // The bytes sent to the cloud are the ones the Bitmap wrote to the
                            // file, not the raw column bytes.
                            var pic = File.ReadAllBytes(filePath);
                            cmdOwn.Parameters.Add("@Pic", pic);
                            File.Delete(filePath);
                        }
                        catch (Exception exD)
                        {
                            WriteLog(" SyncHazelOptions exception " + exD.Message);
                            // The type is stated as varbinary(max) because DBNull carries no type
                            // from which the parameter type could be inferred.
                            cmdOwn.Parameters.Add("@Pic", SqlDbType.VarBinary, -1).Value = DBNull.Value;
                        }

                        // The remaining columns are added in the same text form as those before
                        // the picture.
                        cmdOwn.Parameters.AddWithValue("@PicSize", row["PicSize"].ToString());
                        cmdOwn.Parameters.AddWithValue("@VATRate", row["VATRate"].ToString());
                        cmdOwn.Parameters.AddWithValue("@ServiceChargeRate", row["ServiceChargeRate"].ToString());
                        cmdOwn.Parameters.AddWithValue("@TrainingLevy", row["TrainingLevy"].ToString());
                        cmdOwn.Parameters.AddWithValue("@PasswordAttempts", row["PasswordAttempts"].ToString());
                        cmdOwn.Parameters.AddWithValue("@SecurityModel", row["SecurityModel"].ToString());
                        cmdOwn.Parameters.AddWithValue("@AutoLogon", row["AutoLogon"].ToString());
                        cmdOwn.Parameters.AddWithValue("@BarcodeStyle", row["BarcodeStyle"].ToString());
                        cmdOwn.Parameters.AddWithValue("@Orders", row["Orders"].ToString());
                        cmdOwn.Parameters.AddWithValue("@Accounts", row["Accounts"].ToString());
                        cmdOwn.Parameters.AddWithValue("@DebitBank", row["DebitBank"].ToString());
                        cmdOwn.Parameters.AddWithValue("@DebitBranch", row["DebitBranch"].ToString());
                        cmdOwn.Parameters.AddWithValue("@DebitAccount", row["DebitAccount"].ToString());
                        cmdOwn.Parameters.AddWithValue("@DefaultExportFilePath", row["DefaultExportFilePath"].ToString());
                        cmdOwn.Parameters.AddWithValue("@BackupPath", row["BackupPath"].ToString());
                        cmdOwn.Parameters.AddWithValue("@DefaultStyle", row["DefaultStyle"].ToString());
                        cmdOwn.Parameters.AddWithValue("@PasswordIsComplex", row["PasswordIsComplex"].ToString());
                        cmdOwn.Parameters.AddWithValue("@SMTPServer", row["SMTPServer"].ToString());
                        cmdOwn.Parameters.AddWithValue("@SMTPPort", row["SMTPPort"].ToString());
                        cmdOwn.Parameters.AddWithValue("@SMTPEmailAddress", row["SMTPEmailAddress"].ToString());
                        cmdOwn.Parameters.AddWithValue("@SMTPAddressName", row["SMTPAddressName"].ToString());
                        cmdOwn.Parameters.AddWithValue("@SMTPPassword", row["SMTPPassword"].ToString());
                        cmdOwn.Parameters.AddWithValue("@SMTPOptions", row["SMTPOptions"].ToString());
                        cmdOwn.Parameters.AddWithValue("@SMTPSignature", row["SMTPSignature"].ToString());
                        cmdOwn.Parameters.AddWithValue("@SMTPDefaultRecipientEmail", row["SMTPDefaultRecipientEmail"].ToString());
                        cmdOwn.Parameters.AddWithValue("@SMTPDefaultRecipientName", row["SMTPDefaultRecipientName"].ToString());
                        cmdOwn.Parameters.AddWithValue("@DefaultLogonScreen", row["DefaultLogonScreen"].ToString());
                        cmdOwn.Parameters.AddWithValue("@AutoLogOffPOSScreen", row["AutoLogOffPOSScreen"].ToString());
                        cmdOwn.Parameters.AddWithValue("@OnscreenKeyBoard", row["OnscreenKeyBoard"].ToString());
                        cmdOwn.Parameters.AddWithValue("@DisplayDescriptionInPOS", row["DisplayDescriptionInPOS"].ToString());
                        cmdOwn.Parameters.AddWithValue("@EmailSchedule", row["EmailSchedule"].ToString());
                        cmdOwn.Parameters.AddWithValue("@DefaultPrintOutput", row["DefaultPrintOutput"].ToString());
                        cmdOwn.Parameters.AddWithValue("@CaptainOrderPrinterName", row["CaptainOrderPrinterName"].ToString());
                        cmdOwn.Parameters.AddWithValue("@KitchenOrderPrinterName", row["KitchenOrderPrinterName"].ToString());
                        cmdOwn.Parameters.AddWithValue("@ClientID", row["ClientID"].ToString());
                        cmdOwn.CommandType = CommandType.Text;


                        try
                        {
                            var condensedCommand = ConvertCommandParamatersToLiteralValues(cmdOwn);

                            condensedCommand = condensedCommand.Replace("'Sig,", "',");
                            SqlConnection con;
                            SqlDataReader reader;
                            string res;

                            while (true)
                            {
                                // Each pass opens a new cloud connection and binds the prepared
                                // command to it.
                                con = new SqlConnection(cloudHazelConnection);
                                con.Open();
                                cmdOwn.Connection = con;
                                // The insert is run with ExecuteReader; it returns no rows, and
                                // the reader is only closed after the loop.
                                reader = cmdOwn.ExecuteReader();

                                res = "Success";
                                if (res.Contains("timeout") || res.Contains("This may have occured because all pooled connections were in use and max pool size was reached"))
                                {
                                    WriteLog(" Retrying...\n" + res);
                                    continue;
                                }

                                break;
                            }
                            // The reader is closed before its connection, as SqlDataReader
                            // requires.
                            reader.Close();
                            con.Close();
                            if (res != "Success")
                            {
                                WriteLog(" The sql error that caused the exception is \n" + condensedCommand);
                                continue;
                            }
                            else
                            {
                                // This update has no WHERE clause, so it sets SyncDirection to
                                // 'None' on every local Options row, and it runs again after each
                                // successful insert.
                                ExcecuteSQLQuery("Update Options set SyncDirection  = 'None'",
                                    false, "Chess", localHazelConnection);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors from an unreachable cloud server are not logged; because the
                            // local rows are reset only after a successful insert, such a row
                            // stays 'UP' and is pushed again on the next call.
                            if (!ex.Message.Contains("A network-related or instance-specific error occurred while estab") && !ex.Message.Contains("but then an error occurred during the pre-login handshake"))
                            {
                                WriteLog(" An exception occurred while synching the data :\n" + ex.Message);
                            }
                        }
                        i = i + 1;
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors outside the per-row try, such as while reading the local rows, running
                // the cloud delete or decoding the picture, end the whole sync; the method still
                // returns "done".
                if (!ex.Message.Contains("A network-related or instance-specific error occurred while estab") && !ex.Message.Contains("but then an error occurred during the pre-login handshake"))
                {
                    WriteLog(" An error occured while running the Options sync to cloud :  " + ex.Message);
                }
            }

            return "done";
        }

        /// <summary>
        /// Takes the product IDs flagged 'DELETE' in the cloud copy and removes each one locally
        /// and then in the cloud. The body contains no await, so it runs to completion before the
        /// caller continues, and its exceptions are caught inside.
        /// </summary>
        private async void SyncHazelDeletedProductsAsync()
        {
            // local hand cloud insert/append
            var cloudHazelConnection = Settings.Default.CloudDbConnection;

            var lvClientID = "";
            var localHazelConnection = "";
            try
            {
                // The local connection string is read inside the try, so a settings failure is
                // caught and filtered like any other error.
                localHazelConnection = Settings.Default.LocalHazelDBConnection;
                // A null or empty client ID ends the method before either database is changed.
                lvClientID = GetClientID(localHazelConnection);
                if (lvClientID == null) return;
                if (lvClientID == "") return;

                var PriberexDs = new Priberex.DataServer.DataServer();

                // Lets update ClientID c if not there
                var sqlUpdate = @"UPDATE product SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID IS NULL;
                                    UPDATE product SET ClientID = (SELECT ClientID FROM Options WHERE ClientID <> '') WHERE ClientID = '';";

                // Product rows with a NULL or empty ClientID locally are given the ClientID from
                // Options first. Each subquery must return at most one value, so Options can hold
                // only one row with a non-empty ClientID; SQL Server rejects a scalar subquery
                // that returns more.
                ExcecuteSQLQuery(sqlUpdate, false, "Chess", localHazelConnection);


                // The deletion list comes from the cloud database, not the local one: rows of this
                // client whose SyncDirection is 'DELETE', in ProductID order.
                var sql = "SELECT * FROM Product  with(nolock) WHERE ClientID = '" + lvClientID.Replace("'", "''") + "' and SyncDirection  = 'DELETE' order by ProductID";
                // Note the connection string: cloudHazelConnection, so the cloud state decides
                // which local products are removed.
                var dtProductData = PriberexDs.FillDataTable(sql, cloudHazelConnection);

                var RecordCount = dtProductData.Rows.Count;
                // A log line is written only when there is something to delete.
                if (RecordCount > 0) WriteLog(" SyncHazelDeletedProductsAsync Found " + RecordCount + " records to delete...");
                if (dtProductData.Rows.Count > 0)
                {
                    foreach (DataRow row in dtProductData.Rows)
                    {
                        // The local delete matches on ProductID alone, so a local product with
                        // that ID is removed whatever its ClientID.
                        var sqlDelete = "Delete from Product where ProductID = '" + row["ProductId"].ToString().Replace("'", "''") + "'";
                        var res = ExcecuteSQLQuery(sqlDelete, false, "Chess", localHazelConnection);
                        WriteLog(" Local SQL Delete \n" + sqlDelete + "\nres" + res);

                        // The cloud delete is limited to this client and removes the flagged row
                        // itself, so the product is not found again on the next call.
                        sqlDelete = "Delete from Product where ProductID = '" + row["ProductId"].ToString().Replace("'", "''") + "' and ClientID = '" + lvClientID.Replace("'", "''") + "' ";
                        WriteLog(" SQL Cloud Delete " + sqlDelete);


                        // If this cloud delete does not remove the row, it is still flagged on the
                        // next call and both deletes run again; the local one then finds nothing
                        // left to remove.
                        res = ExcecuteSQLQuery(sqlDelete, false, "Chess", cloudHazelConnection);
                        WriteLog(" Remotes SQL Delete \n" + sqlDelete + "\nres" + res);

                    }
                }

            }
            catch (Exception ex)
            {
                // As in the Options sync, errors caused by an unreachable server are not logged,
                // and the flagged cloud rows wait for the next call.
                if (!ex.Message.Contains("A network-related or instance-specific error occurred while estab") && !ex.Message.Contains("but then an error occurred during the pre-login handshake"))
                {
                    WriteLog(" SyncHazelDeletedProductsAsync An error occured while running the sync to cloud :  " + ex.Message);
                }
            }


        }

    }
}
