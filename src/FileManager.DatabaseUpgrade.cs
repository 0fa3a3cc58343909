/*
 * Brings a Hazel SQL Server database to the tables, columns, views, procedures and data shape the
 * rest of the service reads. It does this by sending a long, fixed list of T-SQL statements one at
 * a time through a single Hazel.clsData object and the given connection string. The order carries
 * meaning: columns are added before the updates that fill them, tables exist before the views that
 * read them, and constraints or indexes are dropped before the column types they depend on change.
 * Only a few statements check first whether a column exists, using COL_LENGTH. At the end a
 * registry value, UpdateTables, is set to "0" under the current user's Hazel settings key.
 */
using System;
using System.ServiceProcess;
using System.Security.Cryptography;
using System.Drawing;
using System.Windows.Forms;
using System.Drawing.Imaging;
using System.Globalization;
using System.Data.SqlClient;
using Microsoft.Win32;
using Priberex.DataServer;
using System.Net.Mail;
namespace HazelWebAccessService
{
public partial class FileManager : ServiceBase
{

        /// <summary>
        /// Runs the whole upgrade in one pass against the database named by ConString.
        /// HazelUserName is used only to read the VAT rate option. Each call is its own batch, so
        /// statements run one after another in the order written, and a later statement sees the
        /// schema that earlier ones left. No result is returned.
        /// </summary>
        public void UpdateHazelSQLTables(string ConString, string HazelUserName)
        {
            // One clsData object serves every statement below, and each call is handed ConString
            // again.
            Hazel.clsData cls = new Hazel.clsData();
            // The VATRate option comes back as a string. It is parsed later, and only rows whose
            // TransactionTime contains 2021 are recomputed with it. "16" is passed as the third
            // argument to GetSystemOption.
            string SVatRate = cls.GetSystemOption("VATRate", ConString, "16", HazelUserName);

            // The trigger is dropped before any of the data updates below run, so none of them
            // fire it.
            cls.ExcecuteQuery("drop trigger tr_invoice", ConString);
            // SQL Server fills a new nullable column's default only for rows inserted later, not
            // for rows already there. Existing products therefore hold NULL in DateSynched, and
            // GetDate() is stored as text in the nvarchar column.
            cls.ExcecuteQuery("alter table product add DateSynched nvarchar(30) default (GetDate())", ConString);



            // Audit gains columns for the remote host, MAC address, IP address and corporate name.
            // All start empty for new rows and NULL for old ones.
            cls.ExcecuteQuery("alter table Audit add RemoteHostName nvarchar(32) default('')", ConString);
            cls.ExcecuteQuery("alter table customers add BranchDetails nvarchar(150) default('')", ConString);

            // SyncDirection is added as nvarchar(6) to five tables. Existing rows keep NULL
            // because no WITH VALUES is given.
            cls.ExcecuteQuery("alter table Suppliers Add  SyncDirection nvarchar(6) Default('')", ConString);
            cls.ExcecuteQuery("alter table expenses Add  SyncDirection nvarchar(6) Default('')", ConString);
            cls.ExcecuteQuery("alter table inventory Add  SyncDirection nvarchar(6) Default('')", ConString);
            cls.ExcecuteQuery("alter table invoice Add  SyncDirection nvarchar(6) Default('')", ConString);
            cls.ExcecuteQuery("alter table sidetails Add  SyncDirection nvarchar(6) Default('')", ConString);


            // Category gets the same ClientID and SyncDirection pair that other synced tables get
            // further down.
            cls.ExcecuteQuery("alter table Category add ClientID nvarchar(30) default ''", ConString);
            cls.ExcecuteQuery("alter table Category Add  SyncDirection nvarchar(6) Default('')", ConString);
            cls.ExcecuteQuery(" Alter Table Audit Add RemoteHostName nvarchar(30) default('')", ConString);
            cls.ExcecuteQuery("Alter Table Audit Add MACAddress nvarchar(30) default('')", ConString);

            cls.ExcecuteQuery("Alter Table Audit Add IPAddress nvarchar(30) default('')", ConString);
            cls.ExcecuteQuery("Alter Table Audit Add CorporateName nvarchar(30) default('')", ConString);
            // Keeps one row per CategoryName, the one with the lowest CategoryId, and deletes the
            // rest. Example: rows (3,'Fuel'), (7,'Fuel') and (5,'Rent') give minimums 3 and 5, so
            // only row 7 is deleted. Rows with a NULL name form one group of their own. If any
            // group's minimum is NULL, NOT IN matches no row and nothing is deleted.
            cls.ExcecuteQuery("delete from ExpenseCategory where CategoryId not in (SELECT CategoryId FROM ExpenseCategory WHERE CategoryId IN(SELECT DISTINCT MIN(CategoryId) FROM ExpenseCategory GROUP BY CategoryName))", ConString);
            // The column is added, and then back-filled in a batch of its own, because a batch
            // that names a column it adds does not compile. Rows with no value are marked 'UP'.
            cls.ExcecuteQuery("Alter table ExpenseCategory add SyncDirection nvarchar(10) default ('');", ConString);
            cls.ExcecuteQuery("Update ExpenseCategory set SyncDirection  = 'UP'where SyncDirection = '' or SyncDirection is null ;", ConString);


            cls.ExcecuteQuery("Alter table Audit add MACAddress nvarchar(32) default('')", ConString);
            cls.ExcecuteQuery("Alter table Audit add IPAddress nvarchar(32) default('')", ConString);
            cls.ExcecuteQuery("Alter table Audit add CorporateName nvarchar(32) default('')", ConString);
            // Adds an image column to exk, left NULL for every existing row.
            cls.ExcecuteQuery("alter table exk add Pic image", ConString);
            // ClientID is added to the print and display layout option tables with an empty
            // default.
            cls.ExcecuteQuery("alter table PrintOptions add ClientID nvarchar(30) default ''", ConString);
            cls.ExcecuteQuery("alter table DisplayLayoutOptions add ClientID nvarchar(30) default ''", ConString);
            // The primary key and the index on invoiceno are dropped first, because the column
            // type cannot be changed while a constraint or index depends on it. Both are made
            // again on the changed column.
            cls.ExcecuteQuery("alter table invoice drop constraint PK_Invoice", ConString);
            cls.ExcecuteQuery("DROP INDEX idxInvoiceNo ON invoice", ConString);
            // A primary key column must be NOT NULL, so the type change states NOT NULL
            // explicitly. The statement fails if any invoice row holds a NULL invoiceno.
            cls.ExcecuteQuery("alter table invoice alter column invoiceno nvarchar(50) NOT NULL", ConString);
            cls.ExcecuteQuery("alter table invoice add constraint PK_Invoice primary key (invoiceno)", ConString);
            // CREATE INDEX without CLUSTERED makes a nonclustered index, which sits beside the
            // primary key on the same column.
            cls.ExcecuteQuery("CREATE INDEX idxInvoiceNo ON invoice (invoiceno)", ConString);
            // Ten separate attachment path columns, Attachment1 to Attachment10, are added to
            // email, each up to 650 characters.
            cls.ExcecuteQuery("alter table email add Attachment1 nvarchar(650) default('')", ConString);
            cls.ExcecuteQuery("alter table email add Attachment2 nvarchar(650) default('')", ConString);
            cls.ExcecuteQuery("alter table email add Attachment3 nvarchar(650) default('')", ConString);
            cls.ExcecuteQuery("alter table email add Attachment4 nvarchar(650) default('')", ConString);
            cls.ExcecuteQuery("alter table email add Attachment5 nvarchar(650) default('')", ConString);
            cls.ExcecuteQuery("alter table email add Attachment6 nvarchar(650) default('')", ConString);
            cls.ExcecuteQuery("alter table email add Attachment7 nvarchar(650) default('')", ConString);
            cls.ExcecuteQuery("alter table email add Attachment8 nvarchar(650) default('')", ConString);
            cls.ExcecuteQuery("alter table email add Attachment9 nvarchar(650) default('')", ConString);
            cls.ExcecuteQuery("alter table email add Attachment10 nvarchar(650) default('')", ConString);
            // Links a product to a master product and the quantity to take off the master.
            // Quantities are stored as text, with '0' as the default.
            cls.ExcecuteQuery("CREATE TABLE [dbo].[InventoryMasterLink]([ID] [int] IDENTITY(1,1) NOT NULL,[ProductID] [nvarchar](255) DEFAULT (''),[MasterProductID] [nvarchar](255) DEFAULT (''),[QuantityToReduce] [nvarchar](10) DEFAULT ('0'),[LastUsed] [nvarchar](255) NULL,[UserName] [nvarchar](255) NULL,[DateCreated] [datetime] Default GetDate(),[ClientID] [nvarchar](60) Default(''))", ConString);
            // Rewrites any ShiftDate that ISDATE rejects, including NULL, as TransactionDate in
            // style 111. Example: a TransactionDate of 2021-03-05 14:00 becomes '2021/03/05'. If
            // some TransactionDate text cannot be cast to datetime, the whole UPDATE fails.
            cls.ExcecuteQuery("Update SIDetails set shiftdate  = (CONVERT(nvarchar(30), CAST(TransactionDate AS datetime), 111)) where  ISDATE(SHIFTDATE) = 0", ConString);
            // A second pass for rows still not holding a date, such as those whose TransactionDate
            // was NULL. It uses TransactionTime in the same yyyy/mm/dd form.
            cls.ExcecuteQuery("Update SIDetails set shiftdate  = (CONVERT(nvarchar(30), CAST(TransactionTime AS datetime), 111)) where  ISDATE(SHIFTDATE) = 0", ConString);
            // Reorders a day/month/year TimeOut into year/month-name/day and keeps the time part.
            // Chars 7-10 give the year, chars 4-5 the month and chars 1-2 the day, and Replace
            // swaps the first ten characters for a space. Example: '05/03/2021 14:30' becomes
            // '2021/March/05 14:30'. An unknown month code becomes 'Jan'. Empty values and values
            // ISDATE already accepts are left alone.
            cls.ExcecuteQuery("Update attendance set timeout = right((left(timeout, 10)),4) + '/' +  (Select Case  left(right((left(timeout, 10)),7),2) when '01' then 'Jan' when '02' then 'Feb'when '03' then 'March' when '04' then 'April' when '05' then 'May' when '06' then 'Jun' when '07' then 'Jul' when '08' then 'Aug' when '09' then 'Sept' when '10' then 'Oct' when '11' then 'Nov' when '12' then 'Dec'Else 'Jan' end)  + '/' +  left(timeout,2)  + Replace(TimeOut,(left(timeout, 10)),' ')  where isdate(timeout) = 0 and timeout <> ''", ConString);
            // Each column except ID is NOT NULL with a default, so an insert may give only the
            // columns it knows. ShiftDate defaults to the current date and time.
            cls.ExcecuteQuery("CREATE TABLE [dbo].[Attendance]([ID] [int] IDENTITY(1,1) NOT NULL,    [UserID] [nvarchar](60) Default '' NOT NULL,[ShiftDate] [datetime] Default GetDate() NOT NULL,    [TimeIn] [nvarchar](50) Default '' NOT NULL,[TimeOut] [nvarchar](50) Default '' NOT NULL,    [ComputerName] [nvarchar](50) Default '' NOT NULL,[Verified] [nvarchar](1) Default '' NOT NULL,    [VerifiedBy] [nvarchar](60) Default '' NOT NULL,[EmailSent] [nvarchar](1) Default '0' NOT NULL) ON [PRIMARY]", ConString);
            // Per-customer selling prices for products. Price, expiry and usage count are kept as
            // text, and UsageCount starts at '0'.
            cls.ExcecuteQuery("CREATE TABLE [ClientDiscountMapping]([ID] [int] IDENTITY(1,1) NOT NULL,[CustomerID] [nvarchar](50) Default '', [ProductID] [nvarchar](50) Default '',  [SellingPrice] [nvarchar](50) Default '',   [DateOfEntry] [DateTime] Default GetDate(), [Comments] [nvarchar](50) Default '',   [SalesPerson] [nvarchar](50) NULL,  [UserName] [nvarchar](70) NULL,[ExpiryDate] [nvarchar](20) Default '', [UsageCount] [nvarchar](50) Default '0') ON [PRIMARY]", ConString);
            // Holds one row for each part of an invoice's payment, split by mode. ID is an
            // identity that also serves as the clustered primary key.
            cls.ExcecuteQuery("CREATE TABLE [SIDetailsPaymentBreakdown]( [InvoiceNo] [int] NOT NULL, [PaymentMode] [nvarchar](150) NOT NULL Default '',  [Amount] [money] NOT NULL,  [TransactionDate] [datetime] NOT NULL default getdate(),    [TransactionTime] [datetime] NOT NULL default getdate(),    [UserName] [nvarchar](150) NOT NULL Default '', [ID] [int] IDENTITY(1,1) NOT NULL    CONSTRAINT [PK_DetailsPaymentBreakdown] PRIMARY KEY CLUSTERED ([ID] ASC)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]) ON [PRIMARY]", ConString);
            // Every price, quantity and profit value is stored as nvarchar, and PaymentMode
            // defaults to 'CASH'. The profit-and-loss views made further down read from this
            // table.
            cls.ExcecuteQuery("CREATE TABLE [ProfitAndLossLog]([ID] [int] IDENTITY(1,1) NOT NULL,[InvoiceNo] [nvarchar](50) Default '', [ProductID] [nvarchar](50) Default '',[BuyingPrice] [nvarchar](50) Default '',[SellingPrice] [nvarchar](50) Default '',Qty [nvarchar](50) Default '',ItemProfit [nvarchar](50) default '',TotalProfit [nvarchar](50) default '',TransactionDate [nvarchar](50) default '',[UserName] [nvarchar](70) default '',[DateOfEntry] [DateTime] Default GetDate(),PaymentMode [nvarchar](25) Default 'CASH',Comments [nvarchar](50) Default '') ON [PRIMARY]", ConString);
            // ShiftDate is added as NULL on old rows. It is filled from TransactionDate a few
            // statements further on.
            cls.ExcecuteQuery("alter table ProfitAndLossLog add ShiftDate nvarchar(12) default ''", ConString);
            cls.ExcecuteQuery("Alter table HappyHour add QuantityOnOffer nvarchar(12) default ''", ConString);
            // QuantityOnOffer was just added as NULL on existing offers, so those offers are set
            // to one unit.
            cls.ExcecuteQuery("Update HappyHour set QuantityOnOffer  = '1' where QuantityOnOffer is null", ConString);
            // Active is normalised to YES or NO. NULL, '' and 'y' become 'YES', and '0' becomes
            // 'NO'. Any other value stays as it is.
            cls.ExcecuteQuery("Update HappyHour set [Active]  = 'YES' where Active is null", ConString);
            cls.ExcecuteQuery("Update HappyHour set [Active]  = 'YES' where Active = ''", ConString);
            cls.ExcecuteQuery("Update HappyHour set [Active]  = 'NO' where Active ='0'", ConString);
            cls.ExcecuteQuery("Update HappyHour set [Active]  = 'YES' where Active = 'y'", ConString);
            decimal VatRateValue;
            // NumberStyles.Number with the invariant culture reads a dot as the decimal point. The
            // value is written back the same way, so the SQL literal has a dot whatever the
            // machine culture is. Example: "16" gives TAmount * 16 / 100, so 1000 becomes 160. If
            // parsing fails, this 2021 update is skipped and the others still run. Rows are picked
            // by matching '2021' anywhere in TransactionTime as text.
            if (decimal.TryParse(SVatRate, NumberStyles.Number, CultureInfo.InvariantCulture, out VatRateValue))
                cls.ExcecuteQuery("update SIDetails set VATAmount = (TAmount *  " + VatRateValue.ToString(CultureInfo.InvariantCulture) + " / 100) where productid in (select productid from product where VAT = '1') and TransactionTime like '%2021%'", ConString);
            // Lines whose TransactionTime text contains 2020 use a fixed 14 percent. Example: a
            // TAmount of 1000 gives a VATAmount of 140.
            cls.ExcecuteQuery("update SIDetails set VATAmount = (TAmount *  14 / 100) where productid in (select productid from product where VAT = '1') and TransactionTime like '%2020%'", ConString);
            // Lines for products marked VAT '0' get a zero VAT amount, whatever year they fall in.
            cls.ExcecuteQuery("update SIDetails set VATAmount = '0' where productid in (select productid from product where VAT = '0') ", ConString);
            cls.ExcecuteQuery("alter table Exk add Rooms nvarchar(1) default('0')", ConString);
            // Rooms was added as nullable, so existing users start with NULL and are set to '0'
            // here.
            cls.ExcecuteQuery("update Exk set Rooms = '0' where Rooms is null", ConString);
            // ShiftDate falls back to TransactionDate for log rows that have none, whether the
            // value is NULL or empty.
            cls.ExcecuteQuery("update ProfitAndLossLog set ShiftDate  = TransactionDate where ShiftDate is null", ConString);
            cls.ExcecuteQuery("update ProfitAndLossLog set ShiftDate  = TransactionDate where ShiftDate =''", ConString);
            cls.ExcecuteQuery("update ProfitAndLossLog set ShiftDate  = TransactionDate where ShiftDate =''", ConString);
            // A default constraint on a column blocks ALTER COLUMN, so it is dropped by its fixed
            // name before InvoiceNo is widened. After the change the column has no default.
            cls.ExcecuteQuery("alter table inventory drop constraint DF__Inventory__Invoi__776DF332", ConString);
            cls.ExcecuteQuery("alter table inventory alter column InvoiceNo nvarchar(40)", ConString);
            cls.ExcecuteQuery("alter table product add StoreQuantity nvarchar(20) default '0'", ConString);
            // The PQuery views cast StoreQuantity to decimal. An empty string fails that cast, and
            // NULL would make the summed Quantity NULL, so both are set to '0' first.
            cls.ExcecuteQuery("update product set StoreQuantity  = '0' where StoreQuantity is null", ConString);
            cls.ExcecuteQuery("update product set StoreQuantity  = '0' where StoreQuantity  = ''", ConString);
            cls.ExcecuteQuery("CREATE TABLE [PrintOptions]([ID] [int] IDENTITY(1,1) NOT NULL,[ComputerName] [nvarchar](50) Default '', [POSPrinter] [nvarchar](120) Default '',  [CaptainOrderPrinter] [nvarchar](120) Default '', [KitchenPrinter] [nvarchar](120) Default '', [DateOfEntry] [DateTime] Default GetDate(), [UserName] [nvarchar](70) Default '')", ConString);
            cls.ExcecuteQuery("CREATE TABLE [DisplayLayoutOptions]([ID] [int] IDENTITY(1,1) NOT NULL,[ComputerName] [nvarchar](50) Default '', [HazelPOSCategoryWidth] [nvarchar](120) Default '', [HazelPOSItemWidth] [nvarchar](10) Default '', [HazelPOSFrameItemHeight] [nvarchar](10) Default '',[HazelPOSListItemHeight] [nvarchar](10) Default '', [DateOfEntry] [DateTime] Default GetDate(), [UserName] [nvarchar](70) Default '')", ConString);
            // Specify and SyncDirection start NULL on existing products. The updates that follow
            // set them to '0' and 'UP'.
            cls.ExcecuteQuery("alter table product add Specify nvarchar(1) default '0'", ConString);
            cls.ExcecuteQuery("alter table product add SyncDirection nvarchar(10) default ''", ConString);
            cls.ExcecuteQuery("Update product set SyncDirection ='UP' where SyncDirection is null", ConString);

            cls.ExcecuteQuery("Update product set SyncDirection ='UP' where SyncDirection = ''", ConString);
            cls.ExcecuteQuery("update product set Specify  = '0' where Specify is null", ConString);

            cls.ExcecuteQuery("update product set Specify  = '0' where Specify  = ''", ConString);
            // Quantity here is shop plus store stock, each cast to decimal(18) with no scale.
            // Example: 5 + '3' gives 8. ExpectedSales and CostOfGoods still use Product.Quantity
            // alone. SQL Server accepts ORDER BY in a view only together with TOP.
            cls.ExcecuteQuery("ALTER View [dbo].[PQuery] as SELECT top 100 Percent Product.ProductId, Product.Description, Product.CategoryId, Cast(Quantity as decimal(18)) +  Cast(StoreQuantity as decimal(18))  Quantity, Product.UnitPrice, Product.SellingPrice, Product.Quantity*Product.SellingPrice AS ExpectedSales, Product.Quantity*Product.UnitPrice AS CostOfGoods, Product.Quantify, Product.Hide FROM Product order by CategoryID, ProductId, Description;", ConString);
            cls.ExcecuteQuery("drop view [PQueryExpiry]", ConString);
            // The view is dropped and created again, so this works both when it existed and when
            // it did not. It lists only products with Hide '0' and Expires '1'.
            cls.ExcecuteQuery("CREATE View [dbo].[PQueryExpiry] as SELECT top 100 Percent Product.ProductId, product.Expires, Product.ExpiryDate, Product.Description, Product.CategoryId, Cast(Quantity as decimal(18)) +  Cast(StoreQuantity as decimal(18))  Quantity, Product.UnitPrice, Product.SellingPrice, Product.Quantity*Product.SellingPrice AS ExpectedSales, Product.Quantity*Product.UnitPrice AS CostOfGoods, Product.Quantify, Product.Hide FROM Product where Hide= '0' and Expires = '1' order by CategoryID, ProductId, Description", ConString);
            cls.ExcecuteQuery("alter table invoice alter column PaymentReference nvarchar(50)", ConString);
            // Stock movements issued from one person to another. QtyIssued defaults to 0, and
            // Direction and ComputerName default to ''.
            cls.ExcecuteQuery("CREATE TABLE [dbo].[IssuedStock]([ID] [int] IDENTITY(1,1) NOT NULL, [ProductId] [nvarchar](50) NULL,    [TransactionDate] [datetime] default(getdate()),    [QtyIssued] [int] DEFAULT ((0)),    [IssuedBy] [nvarchar](50) default(''),  [IssuedTo] [nvarchar](50) default(''),  [Comments] [nvarchar](50) NULL, [UserName] [nvarchar](50) NULL, [Direction] [varchar](20) NULL DEFAULT (''),    [ComputerName] [varchar](60) NULL DEFAULT (''), [ClientID] [nvarchar](60) NULL DEFAULT (''))", ConString);
            // UnitRate is TAmount / QtySold, or '0' when QtySold is 0. A NULL QtySold falls
            // through to ELSE and gives NULL. The right outer join keeps sales lines whose product
            // is gone, and the inner join keeps only lines with an invoice row.
            cls.ExcecuteQuery("Create View InvoiceSIDEtailsSummary as SELECT top 100 percent Invoice.Amount,  Invoice.InvoiceNo,SIDetails.QtySold, UnitRate = (Select case SIDetails.QtySold when NULL then '0' WHEN 0 THEN '0' ELSE SIDetails.TAmount/SIDetails.QtySold end) ,  Sum(SIDetails.TAmount) SAmountTotals, SIDetails.TAmount, Product.SellingPrice  FROM (Product RIGHT OUTER JOIN SIDetails ON Product.ProductId = SIDetails.ProductId) INNER JOIN Invoice ON SIDetails.InvoiceNo = Invoice.InvoiceNo group by invoice.Amount, invoice.InvoiceNo, SIDetails.QtySold, SIDetails.TAmount, SIDetails.ProductId, Product.SellingPrice ORDER BY SIDetails.ProductId;", ConString);

            // Built on the summary view above, so that view must exist first. It puts each
            // invoice's Amount beside SITotals, the sum of SAmountTotals over its lines.
            cls.ExcecuteQuery("Create View InvoiceSIDetailsTotals as Select invoiceno, Amount, Sum(SAMOUNTTOTALS) SITotals from InvoiceSIDEtailsSummary group by invoiceno, InvoiceSIDEtailsSummary.Amount", ConString);
            // Every default here is a named constraint, so it can later be dropped by name.
            cls.ExcecuteQuery("CREATE TABLE [dbo].[PurchaseOrders]([ID] [int] IDENTITY(1,1) NOT NULL,    [PurchaseOrderDate] [datetime] NULL,    [OrderedBy] [nvarchar](255) NULL CONSTRAINT [DF_PurchaseOrders_OrderedBy]  DEFAULT (''),    [Description] [nvarchar](255) NULL CONSTRAINT [DF_PurchaseOrders_Description]  DEFAULT (''),    [Category] [nvarchar](55) NULL CONSTRAINT [DF_PurchaseOrders_Category]  DEFAULT (''),    [OrderStatus] [nvarchar](15) NULL CONSTRAINT [DF_PurchaseOrders_OrderStatus]  DEFAULT (''),    [TotalAmount] [money] NULL,    [UserName] [nvarchar](50) NULL CONSTRAINT [DF_PurchaseOrders_UserName]  DEFAULT (''),    [Delivered] [nvarchar](15) NULL CONSTRAINT [DF_PurchaseOrders_Delivered]  DEFAULT (''),    [DateDelivered] [nvarchar](25) NULL CONSTRAINT [DF_PurchaseOrders_DateDelivered]  DEFAULT (''),    [DeliveryReference] [nvarchar](25) NULL CONSTRAINT [DF_PurchaseOrders_DeliveryReference]  DEFAULT (''),    [Supplier] [nvarchar](100) NULL CONSTRAINT [DF_PurchaseOrders_Supplier]  DEFAULT (''),[SupplierAddress] [nvarchar](255) NULL CONSTRAINT [DF_PurchaseOrders_SupplierAddress]  DEFAULT (''),    [ShippingAddress] [nvarchar](255) NULL CONSTRAINT [DF_PurchaseOrders_ShippingAddress]  DEFAULT (''),    [Comments] [nvarchar](255) NULL CONSTRAINT [DF_PurchaseOrders_Comments]  DEFAULT (''))", ConString);
            // Joins each sales line with its invoice and product, with UnitRate worked out as in
            // the summary view. Lines with no matching product still appear, with NULL product
            // fields.
            cls.ExcecuteQuery("CREATE View [dbo].[SIDetailsView] as SELECT top 100 percent  Invoice.IsComplete, Invoice.InvoiceNo,Invoice.UserName, Product.KitchenOrder,  SIDetails.ProductId, Product.Name, Product.Description, SIDetails.QtySold, SIDetails.SChargeAmount, SIDetails.VATAmount, UnitRate = (Select case SIDetails.QtySold when NULL then '0' WHEN 0 THEN '0' ELSE SIDetails.TAmount/SIDetails.QtySold end) , SIDetails.TAmount, Product.SellingPrice, SIDetails.TrainingLevy, SIDetails.Void, SIDetails.VoidReason, SIDetails.Category, Invoice.InvoiceDate, SIDetails.Specification, SIDetails.ShiftDate FROM (Product RIGHT OUTER JOIN SIDetails ON Product.ProductId = SIDetails.ProductId) INNER JOIN Invoice ON SIDetails.InvoiceNo = Invoice.InvoiceNo ORDER BY SIDetails.ProductId;", ConString);
            // The default constraint on qtysold is dropped first so the column can change to
            // decimal(18,2). Fractional quantities then keep two places.
            cls.ExcecuteQuery("alter table inventory drop constraint DF_Inventory_QtySold", ConString);
            cls.ExcecuteQuery("alter table inventory alter column qtysold decimal(18,2)", ConString);
            cls.ExcecuteQuery("alter table inventory alter column unitprice decimal(18,4)", ConString);
            cls.ExcecuteQuery("alter table Email alter column Attachments nvarchar(1000)", ConString);
            cls.ExcecuteQuery("alter table Email alter column ToMail nvarchar(1000)", ConString);
            cls.ExcecuteQuery("alter table Category add ListStyle nvarchar(20) default ('')", ConString);
            cls.ExcecuteQuery("update Category set ListStyle = '' where ListStyle is null", ConString);
            // A new nullable column gets no default on existing rows, so those start NULL and are
            // set to '0.00'. A discounted price equal to the unit price is also cleared to '0.00'.
            // Example: a unitprice of 50 with a DiscountedUnitPrice of 50 becomes 0.00.
            cls.ExcecuteQuery("alter table product add DiscountedUnitPrice decimal(18,4) default('0.00')", ConString);
            cls.ExcecuteQuery("update Product set DiscountedUnitPrice = '0.00' where DiscountedUnitPrice is null", ConString);
            cls.ExcecuteQuery("update Product set DiscountedUnitPrice = '0.00' where DiscountedUnitPrice =  unitprice", ConString);
            // The same discount column and clean-up as on Product, applied to Inventory rows.
            cls.ExcecuteQuery("alter table Inventory add DiscountedUnitPrice decimal(18,4) default('0.00')", ConString);
            cls.ExcecuteQuery("update Inventory set DiscountedUnitPrice = '0.00' where DiscountedUnitPrice is null", ConString);
            cls.ExcecuteQuery("update Inventory set DiscountedUnitPrice = '0.00' where DiscountedUnitPrice =  unitprice", ConString);
            cls.ExcecuteQuery("update Product set  UnitPrice = '0.00' where  UnitPrice is null", ConString);
            // PercentageDiscount and VAT are added to Inventory. Old rows are then set from NULL
            // to '0.00' and '0'.
            cls.ExcecuteQuery("alter table Inventory add PercentageDiscount decimal(18,2) default('0.00')", ConString);
            cls.ExcecuteQuery("update Inventory set PercentageDiscount = '0.00' where PercentageDiscount is null", ConString);
            cls.ExcecuteQuery("alter table Inventory add VAT nvarchar(20) default('0')", ConString);
            cls.ExcecuteQuery("update Inventory set VAT = '0' where VAT is null", ConString);
            cls.ExcecuteQuery("Alter table Inventory add InvoiceNo varchar(30) Default ''", ConString);
            cls.ExcecuteQuery("Alter table Inventory add UnitPrice decimal(18,2)", ConString);
            cls.ExcecuteQuery("Alter table Inventory add ComputerName varchar(60) Default ''", ConString);
            // Section, PriceMode, ComputerName and BranchName are added to Invoice. PriceMode and
            // Section are back-filled a few statements further on.
            cls.ExcecuteQuery("Alter table Invoice add Section nvarchar(12) Default ''", ConString);

            cls.ExcecuteQuery("Alter table Invoice add PriceMode nvarchar(12) Default 'Normal'", ConString);
            cls.ExcecuteQuery("Alter table Invoice add ComputerName nvarchar(15) Default ''", ConString);
            cls.ExcecuteQuery("Alter table Invoice add BranchName nvarchar(15) Default ''", ConString);
            // Each sales line gets its own UnitPrice text. It is filled further on from the
            // product's current UnitPrice.
            cls.ExcecuteQuery("Alter table SIDetails add UnitPrice nvarchar(12) Default ''", ConString);
            cls.ExcecuteQuery("Alter table Product add FandFSellingPrice nvarchar(12) Default ''", ConString);
            // FandFSellingPrice starts as a copy of SellingPrice wherever it is empty or NULL.
            cls.ExcecuteQuery("Update Product set FandFSellingPrice  = SellingPrice where FandFSellingPrice  = '' or FandFSellingPrice is null", ConString);
            cls.ExcecuteQuery("Alter table Product add HazelBarcode nvarchar(30) Default ''", ConString);
            cls.ExcecuteQuery("Alter table Product add Location nvarchar(30) Default ''", ConString);
            // Copies the product's UnitPrice into each line that has none. More than one Product
            // row for a ProductId makes the subquery fail the whole update. A line whose product
            // is missing gets NULL.
            cls.ExcecuteQuery("Update SIDetails set UnitPrice = (Select UnitPrice from Product where ProductID = SIDetails.ProductId) where unitprice is null or unitprice = ''", ConString);
            cls.ExcecuteQuery("Update Invoice Set PriceMode  = 'Normal' where PriceMode = '' or PriceMode is null", ConString);
            // Only NULL sections become 'Walk In'. An empty Section is left as it is.
            cls.ExcecuteQuery("Update Invoice Set Section = 'Walk In' where Section is null", ConString);
            cls.ExcecuteQuery("Update Product set HazelBarcode  = '' where HazelBarcode is null", ConString);
            // Two updates in one batch rewrite 'M PESA' as 'M-PESA' in both invoice and payment
            // breakdown rows. Example: 'CASH/M PESA' becomes 'CASH/M-PESA'.
            cls.ExcecuteQuery("Update invoice set PaymentMode = Replace(PaymentMode,'M PESA','M-PESA') where PaymentMode like '%M pesa%';Update SIDetailsPaymentBreakdown set PaymentMode = Replace(PaymentMode,'M PESA','M-PESA') where PaymentMode like '%M pesa%'", ConString);
            // SIDEtailsPandLViewAdv reads from SIDEtailsPandLView, so the dependent view is
            // dropped before its base and made again after it.
            cls.ExcecuteQuery("Drop View ProfitAndLossView", ConString);
            cls.ExcecuteQuery("Drop View SIDEtailsPandLViewAdv", ConString);
            cls.ExcecuteQuery("Drop view SIDEtailsPandLView", ConString);
            // Reads the profit log with a right outer join, so a log row whose product is gone
            // still appears, with its ProductId as Description. TotalProfit is exposed both as
            // TAmount and under its own name.
            cls.ExcecuteQuery("Create View [dbo].[SIDEtailsPandLView] as SELECT  ProfitAndLossLog.InvoiceNo,  ProfitAndLossLog.ProductId AS ProductId, Description = (Select Case when Product.Description is null THEN ProfitAndLossLog.ProductId else Product.Description END), ProfitAndLossLog.BuyingPrice,  ProfitAndLossLog.Qty, TotalProfit TAmount, ProfitAndLossLog.SellingPrice SellPrice , ItemProfit, TotalProfit, TransactionDate, ShiftDate,PaymentMode FROM Product right outer JOIN ProfitAndLossLog ON Product.ProductId = ProfitAndLossLog.ProductId", ConString);

            cls.ExcecuteQuery("Create View [dbo].[SIDEtailsPandLView] as SELECT  ProfitAndLossLog.InvoiceNo,  ProfitAndLossLog.ProductId AS ProductId, Description = (Select Case when Product.Description is null THEN ProfitAndLossLog.ProductId else Product.Description END), ProfitAndLossLog.BuyingPrice,  ProfitAndLossLog.Qty, TotalProfit TAmount, ProfitAndLossLog.SellingPrice SellPrice , ItemProfit, TotalProfit, TransactionDate, ShiftDate,PaymentMode FROM Product right outer JOIN ProfitAndLossLog ON Product.ProductId = ProfitAndLossLog.ProductId", ConString);
            // SellingPrice is TAmount / Qty, or 0 where Qty is 0. The UnitPrice and UserName
            // subqueries name the outer view's columns, so they are linked to the outer row.
            cls.ExcecuteQuery("Create View [dbo].[SIDEtailsPandLViewAdv] as Select top 100 percent InvoiceNo, ProductId, Qty QtySold, TAmount, CONVERT(nvarchar(15), CAST(TransactionDate AS datetime), 111) TransactionDate, ShiftDate, '0' Void, SellingPrice  = (Select case Qty when 0 then 0 else cast(TAmount as decimal(18,2)) / Qty end),    UnitPrice = (Select case BuyingPrice when NULL then (select BuyingPrice from SIDetails where [SIDEtailsPandLView].ProductId = SIDetails.ProductId and [SIDEtailsPandLView].InvoiceNo = SIDetails.InvoiceNo) else BuyingPrice end), PaymentMode, UserName  = (Select top 1 UserName from iNVOICE WHERE iNVOICE.InvoiceNo = [SIDEtailsPandLView].InvoiceNo) from [SIDEtailsPandLView] order by InvoiceNo", ConString);
            // The same shape as SIDEtailsPandLView but without InvoiceNo, read straight from
            // ProfitAndLossLog.
            cls.ExcecuteQuery("Create view [ProfitAndLossView] as SELECT ProfitAndLossLog.ProductId AS ProductId, Description = (Select Case when Product.Description is null THEN ProfitAndLossLog.ProductId else Product.Description END), ProfitAndLossLog.BuyingPrice,  ProfitAndLossLog.Qty, TotalProfit TAmount, ProfitAndLossLog.SellingPrice SellPrice , ItemProfit, TotalProfit, TransactionDate, ShiftDate,PaymentMode FROM Product right outer JOIN ProfitAndLossLog ON Product.ProductId = ProfitAndLossLog.ProductId", ConString);
            // StartDate and EndDate are stored as text of at most 12 characters.
            cls.ExcecuteQuery("Alter table HappyHour add StartDate nvarchar(12) Default ''", ConString);
            cls.ExcecuteQuery("Alter table HappyHour add EndDate nvarchar(12) Default ''", ConString);
            cls.ExcecuteQuery("Alter table Invoice add CurrentUser nvarchar(30) Default ''", ConString);
            // CurrentUser starts as a copy of UserName wherever it is NULL.
            cls.ExcecuteQuery("Update Invoice set CurrentUser = UserName where CurrentUser is null", ConString);
            cls.ExcecuteQuery("Alter table SIDetails add CurrentUser nvarchar(30) Default ''", ConString);
            // Each line takes the UserName of its invoice. The lookup goes by InvoiceNo, which is
            // the invoice table's primary key, so it finds at most one row.
            cls.ExcecuteQuery("Update SIDetails set CurrentUser = (Select UserName from Invoice where invoice.InvoiceNo = SIDetails.InvoiceNo) where CurrentUser is null", ConString);
            // ClientID is added as nvarchar(60) to a long list of tables. Each new column is NULL
            // on existing rows and '' on new ones.
            cls.ExcecuteQuery("Alter table Invoice add Comments nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table Invoice add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table SIDetails add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table SIVoidDetails add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table SIVoidDetails add ApprovedBy nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table SIVoidDetails add ShiftDate nvarchar(20) Default ''", ConString);
            cls.ExcecuteQuery("Alter table SIVoidDetails add ClientID nvarchar(30) Default ''", ConString);
            cls.ExcecuteQuery("Alter table SIVoidDetails add ComputerName nvarchar(30) Default ''", ConString);
            cls.ExcecuteQuery("Alter table Exk add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table Inventory add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table InventoryHistory add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table Product add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table Options add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table SystemValues add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table SystemSettings add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table Suppliers add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table SupplierProductIDBuyingPrice add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table Trails add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table DebitNote add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table CreditNote add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table DailyReportTotals add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table ExpenseCategory add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table Expenses add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table CashBook add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table Trails add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table Customers add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table HappyHour add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table HappyHourLog add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table ClientDiscountMapping add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table DeliveryLog add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table DeliveryTeam add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table DeliveryZones add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table DisplayOptions add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table PurchaseOrders add ClientID nvarchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table PurchaseOrdersDetails add ClientID nvarchar(60) Default ''", ConString);
            // In the delivery tables every column except ID is NOT NULL with an empty default.
            // Charges, amounts and distances are text.
            cls.ExcecuteQuery("CREATE TABLE [dbo].[DeliveryZones]([ID] [int] IDENTITY(1,1) NOT NULL,[ZoneName] [nvarchar](65) Not NULL default (''),[Charge] [nvarchar](12) Not NULL default (''),[UserName] [nvarchar](50) Not NULL default (''))", ConString);
            cls.ExcecuteQuery("CREATE TABLE [dbo].[DeliveryTeam]([ID] [int] IDENTITY(1,1) NOT NULL,[Name] [nvarchar](65) Not NULL default (''),[IDNumber] [nvarchar](12) Not NULL default (''),[Mobile] [nvarchar](12) Not NULL default (''),[DeliveryMode] [nvarchar](12) Not NULL default (''),[RegistrationNumber] [nvarchar](12) Not NULL default (''),[Status] [nvarchar](12) Not NULL default (''),[LastTrip] [nvarchar](62) Not NULL default (''),[AmountDue] [nvarchar](12) Not NULL default (''),[CumulativeAmountPaid] [nvarchar](12) Not NULL default (''),[Comments] [nvarchar](22) Not NULL default (''),[EmailAddress] [nvarchar](12) Not NULL default (''),[UserName] [nvarchar](50) Not NULL default (''))", ConString);
            cls.ExcecuteQuery("CREATE TABLE [dbo].[DeliveryLog]([ID] [int] IDENTITY(1,1) NOT NULL,[InvoiceNo] [nvarchar](12) Not NULL default (''),[TimeCollected] [nvarchar](20) Not NULL default (''),[From] [nvarchar](20) Not NULL default (''),[Timedelivered] [nvarchar](20) Not NULL default (''),[To] [nvarchar](20) Not NULL default (''),[DeliveryTeamID] [nvarchar](12) Not NULL default (''),[Amount] [nvarchar](12) Not NULL default (''),[Distance] [nvarchar](12) Not NULL default (''),[Comments] [nvarchar](22) Not NULL default (''),[SMSOnCollect] [nvarchar](1) Not NULL default ('0'),[SMSOnDeliver] [nvarchar](1) Not NULL default ('0'),[UserName] [nvarchar](50) Not NULL default (''))", ConString);
            // Records each supplier's buying price for a product. DateOfEntry defaults to the
            // insert time, and DateUpdated is free text.
            cls.ExcecuteQuery("CREATE TABLE [dbo].[SupplierProductIDBuyingPrice]([ID] [int] IDENTITY(1,1) NOT NULL,[ProductID] [nvarchar](30) Not NULL default (''),[Supplier] [nvarchar](60) Not NULL default (''),[BuyingPrice] [nvarchar](20) Not NULL default (''),[DateOfEntry] [datetime] default getdate(),[DateUpdated] [nvarchar](22) Not NULL default (''),[UserName] [nvarchar](50) Not NULL default (''))", ConString);
            cls.ExcecuteQuery("Alter table exk add Discount varchar(1) default ('0')", ConString);
            // Users whose Discount is NULL get '1' if their [User Level] is in the listed admin
            // and manager levels, and '0' otherwise. A NULL [User Level] matches neither IN nor
            // NOT IN, so those rows stay NULL.
            cls.ExcecuteQuery("Update exk set Discount  = '1' where discount is null and [User Level] in ('ADMIN','DIRECTOR','SUPERVISOR','IT MANAGER','MANAGER')", ConString);
            cls.ExcecuteQuery("Update exk set Discount  = '0' where discount is null and [User Level] NOT in ('ADMIN','DIRECTOR','SUPERVISOR','IT MANAGER','MANAGER')", ConString);
            // The product and system value triggers are removed as well, like tr_invoice at the
            // start.
            cls.ExcecuteQuery("drop trigger tr_Product", ConString);
            cls.ExcecuteQuery("drop trigger tr_SystemValues", ConString);
            // Swaps the expenses key. The primary key constraint must go before its [key] column
            // can be dropped. The new IDENTITY column numbers existing rows as it is added, and a
            // clustered primary key is then put on it.
            cls.ExcecuteQuery("Alter table expenses drop constraint pk_expenses", ConString);
            cls.ExcecuteQuery("Alter table expenses drop column [key]", ConString);
            cls.ExcecuteQuery("Alter table expenses add [ID] [int] IDENTITY(1,1) NOT NULL", ConString);
            cls.ExcecuteQuery("Alter table expenses add constraint pk_expensesID primary key clustered([ID])", ConString);
            cls.ExcecuteQuery("CREATE TABLE [dbo].[SIDetailsPaymentBreakdown]( [InvoiceNo] [int] NOT NULL, [PaymentMode] [nvarchar](150) NOT NULL Default '',  [Amount] [money] NOT NULL,  [TransactionDate] [datetime] NOT NULL default getdate(),    [TransactionTime] [datetime] NOT NULL default getdate(),    [UserName] [nvarchar](150) NOT NULL Default '', [ID] [int] IDENTITY(1,1) NOT NULL    CONSTRAINT [PK_DetailsPaymentBreakdown] PRIMARY KEY CLUSTERED ([ID] ASC)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]) ON [PRIMARY]", ConString);
            // CategoryName and CategoryID are widened to varchar(60). SystemValues.KeyValue is
            // made varchar(max).
            cls.ExcecuteQuery("Alter table Category alter column CategoryName varchar(60)", ConString);
            cls.ExcecuteQuery("Alter table Category alter column CategoryID varchar(60)", ConString);
            cls.ExcecuteQuery("Alter table Customers add FirstName varchar(60) Default ''", ConString);
            cls.ExcecuteQuery("Alter table systemvalues alter column KeyValue varchar(Max)", ConString);
            // A NOT NULL column with a default fills every existing row with that default, here 0.
            // That differs from the nullable columns elsewhere, which start NULL.
            cls.ExcecuteQuery("Alter table category add PicSize int default '0' not null", ConString);
            cls.ExcecuteQuery("Alter table category add Pic image null", ConString);
            // Defines the email queue table from scratch. Later statements in this method widen
            // ToMail and Attachments and add ten numbered attachment columns.
            cls.ExcecuteQuery("CREATE TABLE [dbo].[Email]([ID] [int] IDENTITY(1,1) NOT NULL,[ToMail] [nvarchar](55) DEFAULT '' NULL,[ToName] [nvarchar](100) DEFAULT '' NULL,[ToCC] [nvarchar](100) DEFAULT '' NULL,[ToBcc] [nvarchar](100) DEFAULT '' NULL,[Subject] [nvarchar](255) DEFAULT '' NULL,[Body] [nvarchar](255) DEFAULT '' NOT NULL,[Attachments] [nvarchar](255) DEFAULT '' NULL,[Mode] [nvarchar](100) DEFAULT '' NOT NULL,[Status] [nvarchar](100) NULL,[DateSent] [datetime] DEFAULT (getdate()) NOT NULL,[FromMail] [nvarchar](100) DEFAULT '' NOT NULL,[Comments] [nvarchar](100) DEFAULT '' NOT NULL, [UserName] [nvarchar](20) DEFAULT '' NOT NULL) ON [PRIMARY];", ConString);
            cls.ExcecuteQuery("ALTER TABLE [Options] ADD CaptainOrderPrinterName varchar(80) Default ''", ConString);
            cls.ExcecuteQuery("ALTER TABLE [Options] ALTER COLUMN SMTPServer varchar(80)", ConString);
            cls.ExcecuteQuery("ALTER TABLE [Options] ALTER COLUMN SMTPAddressName varchar(80)", ConString);
            cls.ExcecuteQuery("ALTER TABLE [Options] ALTER COLUMN SMTPEmailAddress varchar(80)", ConString);
            // The captain order printer falls back to the default printer wherever it is NULL or
            // empty.
            cls.ExcecuteQuery("update Options set CaptainOrderPrinterName =  DefaultPrinterName where CaptainOrderPrinterName is null", ConString);
            cls.ExcecuteQuery("update Options set CaptainOrderPrinterName =  DefaultPrinterName where CaptainOrderPrinterName =''", ConString);
            // Old rows of the kitchen printer name are set from NULL to ''. The second update
            // rewrites '' to '' and changes nothing.
            cls.ExcecuteQuery("ALTER TABLE [Options] ADD KitchenOrderPrinterName varchar(160) Default ''", ConString);
            cls.ExcecuteQuery("update Options set KitchenOrderPrinterName =  '' where KitchenOrderPrinterName is null", ConString);
            cls.ExcecuteQuery("update Options set KitchenOrderPrinterName =  '' where KitchenOrderPrinterName =''", ConString);
            // Maps a product to another it merges with, with a quantity, a sequence and an Active
            // flag that defaults to 0. ID is an identity with a clustered primary key.
            cls.ExcecuteQuery("CREATE TABLE [dbo].[InventoryMerge]([ID] [int] IDENTITY(1,1) NOT NULL,    [ProductID] [nvarchar](50) NOT NULL Default(''),    [MergeWithProductID] [nvarchar](50) NOT NULL  Default(''),    [Quantity] [int] NOT NULL Default('1'),    [Sequence] [nvarchar](50) NOT NULL Default(''),    [Comments] [nvarchar](50) NULL Default(''),    [UserName] [nvarchar](50) NULL Default(''),    [Active] [int] NULL Default(0), CONSTRAINT [PK_InventoryMerge] PRIMARY KEY CLUSTERED ([ID] Asc)WITH (PAD_INDEX = OFF, STATISTICS_NORECOMPUTE = OFF, IGNORE_DUP_KEY = OFF, ALLOW_ROW_LOCKS = ON, ALLOW_PAGE_LOCKS = ON) ON [PRIMARY]) ON [PRIMARY];", ConString);
            cls.ExcecuteQuery("update Invoice set TableNumber =  '' where TableNumber is null", ConString);
            // Empty BusinessDate values are taken from the row's own invoice or transaction date.
            // SIDetails and CashBook also get NULLs filled.
            cls.ExcecuteQuery("update Invoice set BusinessDate =  InvoiceDate where BusinessDate  = ''", ConString);
            cls.ExcecuteQuery("update SIDetails set BusinessDate =  TransactionDate where BusinessDate is null", ConString);
            cls.ExcecuteQuery("update SIDetails set BusinessDate =  TransactionDate where BusinessDate  = ''", ConString);
            cls.ExcecuteQuery("update CashBook set BusinessDate =  TransactionDate where BusinessDate is null", ConString);
            cls.ExcecuteQuery("update CashBook set BusinessDate =  TransactionDate where BusinessDate  = ''", ConString);
            // COL_LENGTH returns NULL only when the column is missing, so each column is added
            // just once and the statement does nothing when it is already there. BarCode and
            // StockSheetQty are NOT NULL with defaults, so existing rows get ''.
            cls.ExcecuteQuery("IF COL_LENGTH('product', 'BarCode') IS NULL BEGIN ALTER TABLE [Product] ADD  BarCode nvarchar(50) DEFAULT '' NOT NULL END", ConString);
            cls.ExcecuteQuery("IF COL_LENGTH('product', 'StockSheetQty') IS NULL BEGIN ALTER TABLE [Product] ADD  StockSheetQty nvarchar(20) DEFAULT '' NOT NULL end", ConString);
            cls.ExcecuteQuery("IF COL_LENGTH('product', 'KitchenOrder') IS NULL BEGIN alter table product add KitchenOrder int default 0 end;", ConString);
            cls.ExcecuteQuery("IF COL_LENGTH('Invoice', 'TotalBillBeforeDiscount') IS NULL BEGIN alter table Invoice add TotalBillBeforeDiscount nvarchar(30) default '' end;", ConString);
            // KitchenOrder, added without NOT NULL, is set to 0 on products that have NULL.
            cls.ExcecuteQuery("Update product set KitchenOrder  = '0' where kitchenorder is null", ConString);
            // Single quotes are removed from product IDs, in Product and in the rows that refer
            // to them, so the keys still match.
            foreach (var table in new[] { "SIDetails", "SIVoidDetails", "SIDetailsArchive", "Inventory", "InventoryHistory", "ProfitAndLossLog" })
                cls.ExcecuteQuery("Update " + table + " set Productid  = replace(productid,'''','') where productid like '%''%'", ConString);
            // In SQL, '''' is a one-character string holding a quote, and like '%''%' matches any
            // ID that contains one. Example: 'KID'S-01' becomes 'KIDS-01'.
            cls.ExcecuteQuery("Update product set Productid  = replace(productid,'''','') where productid like '%''%'", ConString);
            // These Product columns are NOT NULL with defaults, so existing rows get '' or, for
            // MasterQtyToReduce, '1'.
            cls.ExcecuteQuery("ALTER TABLE [Product] ADD  StockSheetDate nvarchar(20) DEFAULT '' NOT NULL", ConString);
            cls.ExcecuteQuery("ALTER TABLE [Product] ADD  StockSheetUserName nvarchar(20) DEFAULT '' NOT NULL", ConString);
            cls.ExcecuteQuery("ALTER TABLE [Product] ADD  MasterProductID nvarchar(60) DEFAULT '' NOT NULL", ConString);
            cls.ExcecuteQuery("ALTER TABLE [Product] ADD  MasterQtyToReduce nvarchar(60) DEFAULT '1' NOT NULL", ConString);
            cls.ExcecuteQuery("ALTER TABLE [Product] alter column Barcode nvarchar(60)", ConString);
            cls.ExcecuteQuery("ALTER TABLE [Product] ADD  Commission nvarchar(10) DEFAULT '0' NOT NULL", ConString);
            // A default constraint, an index and a statistics object on Product are dropped by
            // their fixed names first. Each depends on Quantity and would block the change to
            // decimal(18,2).
            cls.ExcecuteQuery("ALTER TABLE PRODUCT DROP CONSTRAINT DF_ProductSW_Quantity", ConString);
            cls.ExcecuteQuery("DROP INDEX Product._dta_index_Product_9_278344106__K2_1_3_4_5_6_7_8_9_10_11_12_13_14_15_16_17_18_19_20_21_22_23_24_25_26_27_28", ConString);
            cls.ExcecuteQuery("Drop Statistics Product._dta_stat_278344106_28_10", ConString);
            cls.ExcecuteQuery("ALTER TABLE [Product] Alter Column Quantity  Decimal(18,2)", ConString);
            // qtysold in sidetails gets the same two-place decimal as Product.Quantity.
            cls.ExcecuteQuery("ALTER TABLE [sidetails] Alter Column qtysold  Decimal(18,2)", ConString);
            cls.ExcecuteQuery("ALTER TABLE [Product] ADD Pic Image NULL", ConString);
            // SellingPrice, like UnitRate, is 0 for a sales line with QtySold 0.
            cls.ExcecuteQuery("ALTER View SIDetailsReportView as SELECT top 100 percent   CONVERT(nvarchar(15), CAST(TransactionDate AS datetime), 111) TransactionDate,  Invoice.PaymentMode,  Invoice.InvoiceNo,Invoice.UserName, Product.KitchenOrder,  SIDetails.ProductId, Product.Name, Product.Description, SIDetails.QtySold, SIDetails.SChargeAmount, SIDetails.VATAmount, UnitRate = (Select case SIDetails.QtySold when NULL then '0' WHEN 0 THEN '0' ELSE SIDetails.TAmount/SIDetails.QtySold end) , SIDetails.TAmount, SellingPrice = (Select case SIDetails.QtySold WHEN 0 THEN '0' ELSE SIDetails.TAmount/SIDetails.QtySold end), SIDetails.TrainingLevy, SIDetails.Void, SIDetails.VoidReason, SIDetails.Category, SIDetails.TimeOfOrder, SIDetails.Specification, SIDetails.ShiftDate, SIDetails.UnitPrice FROM (Product RIGHT OUTER JOIN SIDetails ON Product.ProductId = SIDetails.ProductId) INNER JOIN Invoice ON SIDetails.InvoiceNo = Invoice.InvoiceNo  ORDER BY SIDetails.TimeOfOrder Asc, SIDetails.ProductId", ConString);
            // MSRCOde is NOT NULL with an empty default, so new and existing users and products
            // get ''. The NULL update has nothing to change unless the column was there before.
            cls.ExcecuteQuery("ALTER TABLE [Exk] ADD MSRCOde varchar(Max) DEFAULT '' NOT NULL", ConString);
            cls.ExcecuteQuery("Update Exk set MSRCOde =  '' where MSRCOde is null", ConString);
            cls.ExcecuteQuery("ALTER TABLE [Product] ADD MSRCOde varchar(Max) DEFAULT '' NOT NULL", ConString);
            cls.ExcecuteQuery("Update Product set MSRCOde =  '' where MSRCOde is null", ConString);
            // StockSheetQty, StockSheetUserName, StockSheetDate and StockSheetDiff are NOT NULL
            // varchar columns with '' defaults.
            cls.ExcecuteQuery("ALTER TABLE [Product] ADD StockSheetQty varchar(20) DEFAULT '' NOT NULL", ConString);
            cls.ExcecuteQuery("ALTER TABLE [Product] ADD StockSheetUserName varchar(20) DEFAULT '' NOT NULL", ConString);
            cls.ExcecuteQuery("ALTER TABLE [Product] ADD StockSheetDate varchar(20) DEFAULT '' NOT NULL", ConString);
            cls.ExcecuteQuery("ALTER TABLE [Product] ADD StockSheetDiff varchar(20) DEFAULT '' NOT NULL", ConString);
            // Supplier is nullable here, so the next update sets NULL suppliers in history rows to
            // ''.
            cls.ExcecuteQuery("ALTER TABLE [InventoryHistory] ADD Supplier varchar(50) DEFAULT '' NULL", ConString);
            cls.ExcecuteQuery("update InventoryHistory set Supplier =  '' where Supplier is null", ConString);
            // Supplier is widened to 150 characters in both Inventory and InventoryHistory.
            cls.ExcecuteQuery("Alter table Inventory alter column supplier varchar(150)", ConString);
            cls.ExcecuteQuery("Alter table InventoryHistory alter column supplier varchar(150)", ConString);
            cls.ExcecuteQuery("Update product set Barcode = '' where BarCode Is Null", ConString);
            // Expenses get a ShiftDate text column that is NOT NULL and '' by default.
            cls.ExcecuteQuery("ALTER TABLE [Expenses] ADD  ShiftDate varchar(150) DEFAULT '' NOT NULL", ConString);
            // Returns the header fields of one invoice. NOLOCK reads without taking shared locks,
            // so rows not yet committed can be seen. An invoice number longer than 16 characters
            // is cut to 16 when bound to the varchar(16) parameter.
            cls.ExcecuteQuery("Create PROCEDURE [dbo].[spInvoiceDetails] @InvoiceNo varchar(16) AS BEGIN SET NOCOUNT ON; Select amount,Payments,Discount,Balance,InvoiceNo,CustomerID,CustomerName,CustomerAddress,UserName,Delivered from Invoice  WITH(NOLOCK) where invoiceno = @InvoiceNo END", ConString);
            // Reads SIDetailsReportView, created above. It sums quantity, amount and VAT for one
            // invoice's lines, grouped by product, time of order and void state, and orders them
            // by time of order.
            cls.ExcecuteQuery("Create PROCEDURE [dbo].[spInvoiceDetailsView] @InvoiceNo varchar(16) AS BEGIN SET NOCOUNT ON; Select Sum(qtysold) as QtySoldAll, productid, invoiceno, description, sum(tamount) as Tamount1, sellingprice, sum(VATAmount) as VATAmount1, SChargeAmount, TrainingLevy, Void, VoidReason, TimeOfOrder from SIDetailsReportView WITH(NOLOCK) where invoiceno = @InvoiceNo group by TimeOfOrder,productid, description, invoiceno, unitrate,   sellingprice,  SChargeAmount, TrainingLevy, Void, VoidReason order by TimeOfOrder Asc, description , productid END;", ConString);
            // Returns an invoice's void rows under the same column names as spInvoiceDetailsView,
            // in a different order. The quantity and Void are fixed at '1', VAT and charges at
            // '0', and VoidReason also fills SellingPrice.
            cls.ExcecuteQuery("Create PROCEDURE [dbo].[spInvoiceVoidItemsView] @InvoiceNo varchar(16) AS BEGIN SET NOCOUNT ON; Select '1'  QtySoldAll, productid, invoiceno, productid as description , SellingPrice as Tamount1,'0' as VATAmount1, '0' as SChargeAmount, '0' as TrainingLevy, '1' as Void, VoidReason, VoidReason as SellingPrice, TransactionTime as TimeOfOrder from [dbo].[SIVoidDetails] where invoiceno = @InvoiceNo END", ConString);
            // Returns the Mobile column of the customer whose CustomerID equals @ID.
            cls.ExcecuteQuery("Create PROCEDURE [dbo].[spClientDetails] @ID varchar(16) AS BEGIN SET NOCOUNT ON; select Mobile from [Customers] WITH(NOLOCK) where [CustomerID]= @ID END", ConString);
            // Specification is added as NOT NULL with '' to the live, void and archive sales line
            // tables.
            cls.ExcecuteQuery("ALTER TABLE [SIDetails] ADD  Specification varchar(50) DEFAULT '' NOT NULL", ConString);
            cls.ExcecuteQuery("ALTER TABLE [SIVoidDetails] ADD  Specification varchar(50) DEFAULT '' NOT NULL", ConString);
            cls.ExcecuteQuery("ALTER TABLE [SIDetailsArchive] ADD  Specification varchar(50) DEFAULT '' NOT NULL", ConString);
            // UnitRate is 0 for a sales line with QtySold 0.
            cls.ExcecuteQuery("ALTER View [dbo].[SalesRep] as SELECT Invoice.InvoiceDate,Invoice.InvoiceNo, SIDetails.ProductId, SIDetails.Specification, Product.Description, SIDetails.QtySold, SIDetails.SChargeAmount, SIDetails.VATAmount, (Select case SIDetails.QtySold WHEN 0 THEN '0' ELSE SIDetails.TAmount/SIDetails.QtySold end) AS UnitRate, SIDetails.TAmount, Product.SellingPrice, SIDetails.TrainingLevy, SIDetails.Void, SIDetails.VoidReason, Invoice.UserName FROM (Product RIGHT JOIN SIDetails ON Product.ProductId = SIDetails.ProductId) INNER JOIN Invoice ON SIDetails.InvoiceNo = Invoice.InvoiceNo;", ConString);
            // FormattedDate uses style 110, mm-dd-yyyy. Example: 5 March 2021 becomes
            // '03-05-2021'.
            cls.ExcecuteQuery("ALTER VIEW SalesDetailsView AS SELECT TOP (100) PERCENT SIDetails.ProductId, Product.Description,  Product.CategoryId, SIDetails.QtySold, Invoice.InvoiceDate, Invoice.UserName, SIDetails.TimeOfOrder, SIDetails.ShiftDate, CONVERT(VARCHAR(10),InvoiceDate,110) As FormattedDate FROM Product  RIGHT OUTER  JOIN SIDetails ON Product.ProductId = SIDetails.ProductId INNER JOIN Invoice ON SIDetails.InvoiceNo = Invoice.InvoiceNo ORDER BY Invoice.InvoiceDate", ConString);
            // One row per invoice and shift date, with ItemsOrdered counting its lines. An invoice
            // whose lines span two shift dates gives two rows.
            cls.ExcecuteQuery("ALTER View [SalesListDetailsView] as  SELECT top 100 percent Invoice.InvoiceNo  AS ID,Invoice.Paid,Invoice.Amount ,Invoice.IsComplete,  Invoice.InvoiceNo,Invoice.UserName,SIDetails.ShiftDate , CONVERT(VARCHAR(10),Invoice.InvoiceDate,110) as FormattedDate, count(sidetails.productid) ItemsOrdered FROM (Product RIGHT OUTER JOIN SIDetails ON Product.ProductId = SIDetails.ProductId) INNER JOIN Invoice ON sidetails.InvoiceNo = invoice.InvoiceNo group by  invoice.InvoiceNo, Invoice.InvoiceDate,Invoice.Paid, Invoice.IsComplete,Invoice.Amount, Invoice.UserName,  SIDetails.ShiftDate ORDER BY Invoice.InvoiceNo Desc;", ConString);
            // Void rows with no shift date take their TransactionTime.
            cls.ExcecuteQuery("update SIVoidDetails set shiftdate  = TransactionTime where shiftdate is null", ConString);
            cls.ExcecuteQuery("update SIVoidDetails set shiftdate  = TransactionTime where shiftdate = ''", ConString);
            // Registry.SetValue creates the settings key if it is missing and writes the string
            // "0" as UpdateTables. It runs after every statement above has been sent.
            Registry.SetValue(@"HKEY_CURRENT_USER\Software\VB and VBA Program Settings\Hazel\Settings", "UpdateTables", "0");

        }

}
}
