/*
 * Checks UpdateHazelSQLTables and RunSQLUpdates against Db.Local. The first test rebuilds several
 * tables in an older layout, seeds rows with blank, NULL or unparsable values, sets the
 * UpdateTables registry flag, runs the upgrade, and checks the added columns and tables, the
 * back-filled values, and the flag reset to 0. The second runs the upgrade twice and checks that
 * already-filled values are kept, while a product ID containing an apostrophe comes back without
 * it. The third checks that empty sync fields on Inventory and Expenses are filled in.
 */
using System.Linq;
using Microsoft.Win32;
using Xunit;

namespace HazelWebAccessService.Tests
{
    [Collection("Hazel")]
    public class UpgradeTests
    {
        public UpgradeTests() { Db.Reset(); }

        /// <summary>
        /// The first test sets UpdateTables here to "1" before the upgrade and expects "0"
        /// afterward.
        /// </summary>
        const string Settings = @"HKEY_CURRENT_USER\Software\VB and VBA Program Settings\Hazel\Settings";

        /// <summary>A local database of an older layout, with rows that the upgrade back-fills.</summary>
        static void OlderLayout()
        {
            // Dropping these tables lets the create statements below rebuild them without their
            // newer columns; PrintOptions and DisplayLayoutOptions are dropped and not recreated,
            // so the upgrade itself has to create them.
            foreach (var table in new[] { "Product", "Exk", "HappyHour", "Audit", "Email", "SIDetails", "Invoice", "PrintOptions", "DisplayLayoutOptions" })
                Db.Exec(Db.Local, "drop table " + table);
            Db.Exec(Db.Local, @"create table Product (ProductId nvarchar(50), Description nvarchar(50), VAT nvarchar(1), UnitPrice money, SellingPrice money, Quantity decimal(18,2));
                create table Exk ([User Name] nvarchar(50), [User Level] nvarchar(20));
                create table HappyHour (ID int IDENTITY(1,1) NOT NULL, ProductID nvarchar(50), Active nvarchar(5));
                create table Audit (ID int IDENTITY(1,1) NOT NULL, RemoteHostName nvarchar(32));
                create table Email (ID int IDENTITY(1,1) NOT NULL, ToMail nvarchar(55), Status nvarchar(100));
                create table SIDetails (InvoiceNo nvarchar(50), ProductId nvarchar(50), QtySold decimal(18,2), TAmount money, VATAmount money, TransactionDate datetime, TransactionTime datetime, BusinessDate nvarchar(30), ShiftDate nvarchar(30));
                create table Invoice (InvoiceNo nvarchar(50), InvoiceDate datetime, BusinessDate nvarchar(30), UserName nvarchar(50), TableNumber nvarchar(10));
                create table ProfitAndLossLog (ID int IDENTITY(1,1) NOT NULL, TransactionDate nvarchar(50))");
            // The seed rows exercise each back-fill rule: VAT flags 1 and 0, ADMIN and CASHIER
            // user levels, five spellings of Active, and BusinessDate values that are NULL, empty
            // or set, paired with ShiftDate values that are valid or unparsable.
            Db.Exec(Db.Local, @"insert into Product (ProductId, VAT, UnitPrice) values ('P1', '1', 10), ('P2', '0', 10);
                insert into Exk ([User Name], [User Level]) values ('mary', 'ADMIN'), ('tom', 'CASHIER');
                insert into HappyHour (ProductID, Active) values ('A', NULL), ('B', ''), ('C', '0'), ('D', 'y'), ('E', 'NO');
                insert into SIDetails (InvoiceNo, ProductId, TAmount, VATAmount, TransactionDate, TransactionTime, BusinessDate, ShiftDate) values
                    ('1', 'P1', 1000, 1, '2020/05/01 10:00:00', '2020/05/01 10:00:00', NULL, '2020/05/01'),
                    ('2', 'P1', 1000, 1, '2021/05/01 10:00:00', '2021/05/01 10:00:00', '', 'not a date'),
                    ('3', 'P2', 1000, 1, '2022/05/01 10:00:00', '2022/05/01 10:00:00', '2022/05/01', '2022/05/01');
                insert into Invoice (InvoiceNo, InvoiceDate, BusinessDate, UserName) values ('1', '2020/05/01 10:00:00', '', 'mary');
                insert into CashBook (TransactionDate, BusinessDate) values ('2020/05/01 10:00:00', NULL);
                insert into ProfitAndLossLog (TransactionDate) values ('2020/05/01');
                insert into SystemValues (KeyName, KeyValue) values ('VATRate', '15')");
        }

        [Fact]
        public void UpgradeAddsTheMissingColumnsAndTablesAndBackFillsTheirValues()
        {
            using (new WorkDir())
            {
                OlderLayout();
                Registry.SetValue(Settings, "UpdateTables", "1");

                new FileManager().UpdateHazelSQLTables(Db.Local, "Hazel");

                Assert.Equal("0,0", string.Join(",", Db.Rows(Db.Local, "select StoreQuantity from Product").Select(r => r[0])));
                Assert.Equal("0,0", string.Join(",", Db.Rows(Db.Local, "select KitchenOrder from Product").Select(r => r[0])));
                Assert.Equal("0,0", string.Join(",", Db.Rows(Db.Local, "select Rooms from Exk").Select(r => r[0])));
                // Read in name order, mary (ADMIN) then tom (CASHIER): Discount is back-filled as
                // 1 for the admin and 0 for the cashier.
                Assert.Equal("1,0", string.Join(",", Db.Rows(Db.Local, "select Discount from Exk order by [User Name]").Select(r => r[0])));
                // The select fails if the column was not added; Audit has no rows, so success
                // means an empty result.
                Assert.Empty(Db.Rows(Db.Local, "select MACAddress from Audit"));
                Assert.Empty(Db.Rows(Db.Local, "select Attachment1, Attachment10 from Email"));
                // Attendance and InventoryMerge are never created by OlderLayout, so selecting
                // from them shows the upgrade creates them.
                foreach (var table in new[] { "Attendance", "PrintOptions", "DisplayLayoutOptions", "InventoryMerge" })
                    Assert.Empty(Db.Rows(Db.Local, "select * from " + table));
                // In ProductID order A to E: NULL becomes YES, empty becomes YES, 0 becomes NO, y
                // becomes YES, and NO stays NO.
                Assert.Equal("YES,YES,NO,YES,NO", string.Join(",", Db.Rows(Db.Local, "select Active from HappyHour order by ProductID").Select(r => r[0])));
                Assert.Equal("1,1,1,1,1", string.Join(",", Db.Rows(Db.Local, "select QuantityOnOffer from HappyHour").Select(r => r[0])));
                // P2 has VAT flag 0, so its VATAmount becomes 0; the two P1 rows have the same
                // TAmount of 1000 yet get 140 and 150, so the recomputed value also depends on
                // which row, and therefore which date, it belongs to.
                Assert.Equal("140,150,0", string.Join(",", Db.Rows(Db.Local, "select VATAmount from SIDetails order by InvoiceNo").Select(r => r[0])));
                // A NULL or empty BusinessDate is copied from TransactionDate, time included,
                // while a date that is already set is kept.
                Assert.Equal("2020/05/01 10:00:00,2021/05/01 10:00:00,2022/05/01", string.Join(",", Db.Rows(Db.Local, "select BusinessDate from SIDetails order by InvoiceNo").Select(r => r[0])));
                // An unparsable ShiftDate is replaced by the date part alone of the row's
                // transaction date.
                Assert.Equal("2021/05/01", Db.Value(Db.Local, "select ShiftDate from SIDetails where InvoiceNo = '2'"));
                // Invoice takes its BusinessDate from InvoiceDate and CashBook from
                // TransactionDate; ProfitAndLossLog gets its new ShiftDate from its
                // TransactionDate text.
                Assert.Equal("2020/05/01 10:00:00", Db.Value(Db.Local, "select BusinessDate from Invoice"));
                Assert.Equal("2020/05/01 10:00:00", Db.Value(Db.Local, "select BusinessDate from CashBook"));
                Assert.Equal("2020/05/01", Db.Value(Db.Local, "select ShiftDate from ProfitAndLossLog"));
                Assert.Equal("0", Registry.GetValue(Settings, "UpdateTables", null));
            }
        }

        [Fact]
        public void UpgradeOfAnUpToDateDatabaseChangesNoRowThatIsRight()
        {
            using (new WorkDir())
            {
                var service = new FileManager();
                // The first call brings the schema up to date so the inserts below can name the
                // new columns; the second call is the one under test.
                service.UpdateHazelSQLTables(Db.Local, "Hazel");
                Db.Shop();
                // The values 4, 1 and None differ from the back-fill defaults, so they would show
                // if the upgrade rewrote rows that were already filled.
                Db.Exec(Db.Local, "insert into Product (ProductId, VAT, StoreQuantity, KitchenOrder, SyncDirection, EntryDate, ClientID) values ('P1', '1', '4', 1, 'None', '2024/01/01', 'C1')");
                Db.Exec(Db.Local, "insert into HappyHour (ProductID, Active, QuantityOnOffer) values ('A', 'NO', '3')");
                // The literal 'P''2' stores P'2; the loop below expects P2 in Product, SIDetails
                // and Inventory, so the upgrade strips the apostrophe from product IDs in all
                // three tables.
                Db.Exec(Db.Local, "insert into Product (ProductId) values ('P''2'); insert into SIDetails (InvoiceNo, ProductId) values ('1', 'P''2'); insert into Inventory (ProductId) values ('P''2')");

                service.UpdateHazelSQLTables(Db.Local, "Hazel");

                Assert.Equal("4 1 None", string.Join(" ", Db.Rows(Db.Local, "select StoreQuantity, KitchenOrder, SyncDirection from Product")[0].ItemArray));
                Assert.Equal("NO 3", string.Join(" ", Db.Rows(Db.Local, "select Active, QuantityOnOffer from HappyHour")[0].ItemArray));
                foreach (var table in new[] { "Product", "SIDetails", "Inventory" })
                    Assert.Equal("P2", Db.Value(Db.Local, "select ProductId from " + table + " where ProductId <> 'P1'"));
            }
        }

        [Fact]
        public void RunSQLUpdatesFlagsUnsentInventoryAndExpensesAndGivesThemTheClientID()
        {
            using (new WorkDir())
            {
                Db.Shop();
                // SyncDirection and ClientID are unset as either empty or NULL; both forms are
                // expected to become UP and C1, while P3, which already has None and C1, must keep
                // them.
                Db.Exec(Db.Local, "insert into Inventory (ProductId, SyncDirection, ClientID) values ('P1', '', NULL), ('P2', NULL, ''), ('P3', 'None', 'C1')");
                Db.Exec(Db.Local, "insert into Expenses (Person, SyncDirection, ClientID) values ('Joe', NULL, '')");

                Hazel.Invoke(new FileManager(), "RunSQLUpdates");

                Assert.Equal("UP C1,UP C1,None C1", string.Join(",", Db.Rows(Db.Local, "select SyncDirection, ClientID from Inventory order by ProductId").Select(r => r[0] + " " + r[1])));
                Assert.Equal("UP C1", string.Join(",", Db.Rows(Db.Local, "select SyncDirection, ClientID from Expenses").Select(r => r[0] + " " + r[1])));
            }
        }
    }
}
