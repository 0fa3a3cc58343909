/*
 * Each test seeds rows in Db.Local flagged UP, often places stale copies in a cloud connection,
 * invokes one FileManager upload method by reflection, then checks the cloud rows and that the
 * local flags have become None. Uploads replace rows by key (customer ID, client, user name,
 * computer name, invoice or product) and leave other keys' cloud rows alone. Most tests leave rows
 * not flagged UP behind, but the void upload rewrites every line of an affected invoice. One test
 * shows nothing moves when the client ID is empty.
 */
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace HazelWebAccessService.Tests
{
    [Collection("Hazel")]
    public class UploadTests
    {
        public UploadTests() { Db.Reset(); }

        [Fact]
        public void CustomersUpReplaceTheCloudCopyAndAreFlaggedNone()
        {
            using (new WorkDir())
            {
                Db.Shop();
                // IDENTITY_INSERT fixes CustomerId 7 on both sides so the replacement can be
                // checked by key; the doubled quote stores O'Neil to exercise the upload's
                // quoting.
                Db.Exec(Db.Local, "SET IDENTITY_INSERT Customers ON; insert into Customers (CustomerId, CustomerName, Mobile, SyncDirection, ClientID) values (7, 'Ann O''Neil', '0700', 'UP', 'C1'), (8, 'Kept', '0800', 'None', 'C1')");
                // This stale cloud row shares ID 7 with the local customer but has a different
                // name.
                Db.Exec(Db.Priberex, "SET IDENTITY_INSERT Customers ON; insert into Customers (CustomerId, CustomerName, ClientID) values (7, 'Old name', 'C1')");

                Hazel.Invoke(new FileManager(), "SyncHazelCustomers");

                var cloud = Db.Rows(Db.Priberex, "select * from Customers");
                // A single row means customer 7 was replaced rather than duplicated, and customer
                // 8, flagged None, was not sent.
                Assert.Single(cloud);
                Assert.Equal("Ann O'Neil", cloud[0]["CustomerName"]);
                Assert.Equal("0700", cloud[0]["Mobile"]);
                Assert.Equal("7", cloud[0]["CustomerId"].ToString());
                Assert.Equal("None", Db.Value(Db.Local, "select SyncDirection from Customers where CustomerId = 7"));
            }
        }

        [Fact]
        public void NothingIsUploadedWithoutAClientID()
        {
            using (new WorkDir())
            {
                // Db.Shop is given an empty argument here, unlike elsewhere, and the customer row
                // itself also has an empty ClientID.
                Db.Shop("");
                Db.Exec(Db.Local, "insert into Customers (CustomerName, SyncDirection, ClientID) values ('Ann', 'UP', '')");

                Hazel.Invoke(new FileManager(), "SyncHazelCustomers");

                Assert.Empty(Db.Rows(Db.Priberex, "select * from Customers"));
                // Nothing reached the cloud, and the local flag is left at UP instead of being
                // turned to None.
                Assert.Equal("UP", Db.Value(Db.Local, "select SyncDirection from Customers"));
            }
        }

        [Fact]
        public void OptionsUpReplaceTheClientsCloudRowWithTheLogo()
        {
            using (new WorkDir())
            {
                // The logo is a 24-pixel-wide JPEG; its width identifies it again once it has been
                // read back from the cloud.
                Db.Exec(Db.Local, "insert into Options (ClientID, Company_Name, SyncDirection, DateCreated, Pic, VATRate) values ('C1', 'Corner Shop', 'UP', '2024/01/01 08:00:00', @pic, '16')", "@pic", WorkDir.Picture(24));
                // The C2 row must survive, so the replace is limited to the uploading client's
                // row.
                Db.Exec(Db.CloudDb, "insert into Options (ClientID, Company_Name) values ('C1', 'Old'), ('C2', 'Other shop')");

                Hazel.Invoke(new FileManager(), "SyncHazelOptions");

                var cloud = Db.Rows(Db.CloudDb, "select * from Options where ClientID = 'C1'");
                Assert.Single(cloud);
                Assert.Equal("Corner Shop", cloud[0]["Company_Name"]);
                // The cloud bytes have to decode as an image of the same width, not merely be
                // present.
                using (var logo = new Bitmap(new MemoryStream((byte[])cloud[0]["Pic"])))
                    Assert.Equal(24, logo.Width);
                Assert.Equal("1", Db.Value(Db.CloudDb, "select count(*) from Options where ClientID = 'C2'"));
                Assert.Equal("None", Db.Value(Db.Local, "select SyncDirection from Options"));

                // A second round with no picture and an empty DateCreated must still upload and
                // replace the company name.
                Db.Exec(Db.Local, "update Options set Pic = NULL, Company_Name = 'No logo', DateCreated = '', SyncDirection = 'UP'");
                Hazel.Invoke(new FileManager(), "SyncHazelOptions");
                Assert.Equal("No logo", Db.Value(Db.CloudDb, "select Company_Name from Options where ClientID = 'C1'"));
            }
        }

        [Fact]
        public void UsersUpReplaceTheCloudAccount()
        {
            using (new WorkDir())
            {
                Db.Shop();
                // Add and Delete are text flags; the cloud copy is expected to carry SyncDirection
                // None, like the local row.
                Db.Exec(Db.Local, "insert into Exk ([User Name], Password, [User Level], [Add], [Delete], DateTime, DateCreated, SyncDirection, ClientID) values ('mary', 'pw2', 'ADMIN', '1', '0', '2024/02/01 09:00:00', '2024/01/01 09:00:00', 'UP', 'C1')");
                Db.Exec(Db.Priberex, "insert into Exk ([User Name], Password, ClientID) values ('mary', 'old', 'C1')");

                Hazel.Invoke(new FileManager(), "SyncHazelUsers");

                var cloud = Db.Rows(Db.Priberex, "select * from Exk");
                // One row means the old account for mary was replaced, not added alongside.
                Assert.Single(cloud);
                Assert.Equal("pw2", cloud[0]["Password"]);
                Assert.Equal("1", cloud[0]["Add"]);
                Assert.Equal("None", cloud[0]["SyncDirection"]);
                Assert.Equal("None", Db.Value(Db.Local, "select SyncDirection from Exk"));
            }
        }

        /// <summary>
        /// Both computer-settings tables share one shape and one replace rule, so a single body
        /// covers them with the varying column passed in.
        /// </summary>
        [Theory]
        [InlineData("SyncHazelDisplayLayoutOptions", "DisplayLayoutOptions", "HazelPOSItemWidth")]
        [InlineData("SyncHazelPrintOptions", "PrintOptions", "POSPrinter")]
        public void ComputerSettingsUpReplaceThatComputersCloudRows(string method, string table, string column)
        {
            using (new WorkDir())
            {
                Db.Shop();
                // TILL0 is flagged UP with an empty DateOfEntry, TILL1 is flagged UP and dated,
                // and TILL2 is flagged None.
                Db.Exec(Db.Local, "insert into " + table + " (ComputerName, " + column + ", DateOfEntry, UserName, SyncDirection, ClientID) values ('TILL0', 'undated', '', 'mary', 'UP', 'C1'), ('TILL1', 'new', '2024/03/01 10:00:00', 'mary', 'UP', 'C1'), ('TILL2', 'stays', '2024/03/01 10:00:00', 'mary', 'None', 'C1')");
                // Two stale cloud rows exist for TILL1, and one for TILL3, which no local row
                // names.
                Db.Exec(Db.Amali, "insert into " + table + " (ComputerName, " + column + ", ClientID) values ('TILL1', 'old', 'C1'), ('TILL1', 'older', 'C1'), ('TILL3', 'other', 'C1')");

                Hazel.Invoke(new FileManager(), method);

                // Both old TILL1 rows are gone and only the new value remains: one upload replaces
                // every cloud row for that computer.
                Assert.Equal("new", string.Join(",", Db.Rows(Db.Amali, "select " + column + " from " + table + " where ComputerName = 'TILL1'").Select(r => r[0])));
                Assert.Equal("1", Db.Value(Db.Amali, "select count(*) from " + table + " where ComputerName = 'TILL3'"));
                // TILL2 was not flagged UP, so nothing is sent for it.
                Assert.Equal("0", Db.Value(Db.Amali, "select count(*) from " + table + " where ComputerName = 'TILL2'"));
                Assert.Equal("None", Db.Value(Db.Local, "select SyncDirection from " + table + " where ComputerName = 'TILL1'"));
            }
        }

        [Fact]
        public void ExpensesUpAreInsertedInTheCloudWithTheirID()
        {
            using (new WorkDir())
            {
                Db.Shop();
                // ShiftDate is empty, yet the expense is still expected in the cloud with its ID
                // of 41 kept.
                Db.Exec(Db.Local, "SET IDENTITY_INSERT Expenses ON; insert into Expenses (ID, ExDate, Person, Description, Amount, CategoryCode, ShiftDate, SyncDirection, ClientID) values (41, '2024/03/05 00:00:00', 'Joe', 'Milk', 250, 'FOOD', '', 'UP', 'C1')");

                Hazel.Invoke(new FileManager(), "SyncHazelExpenses");

                var cloud = Db.Rows(Db.Amali, "select * from Expenses");
                Assert.Single(cloud);
                Assert.Equal("41", cloud[0]["ID"].ToString());
                Assert.Equal("Milk", cloud[0]["Description"]);
                Assert.Equal("FOOD", cloud[0]["CategoryCode"]);
                Assert.Equal("250", cloud[0]["Amount"].ToString());
                Assert.Equal("None", cloud[0]["SyncDirection"]);
                Assert.Equal("None", Db.Value(Db.Local, "select SyncDirection from Expenses"));
            }
        }

        [Fact]
        public void VoidsUpReplaceTheCloudLinesOfTheInvoice()
        {
            using (new WorkDir())
            {
                Db.Shop();
                // P0 is already None but belongs to the same invoice 12 as the UP line P1.
                Db.Exec(Db.Local, "insert into SIVoidDetails (InvoiceNo, ProductId, TransactionTime, SellingPrice, VoidReason, VoidedBy, SyncDirection, ClientID) values ('12', 'P0', '2024/03/05 14:00:00', 50, 'Cold', 'mary', 'None', 'C1'), ('12', 'P1', '2024/03/05 14:07:09', 100, 'Wrong item', 'mary', 'UP', 'C1')");
                Db.Exec(Db.Priberex, "insert into SIVoidDetails (InvoiceNo, ProductId, ClientID) values ('12', 'OLD', 'C1'), ('13', 'P9', 'C1')");

                Hazel.Invoke(new FileManager(), "SyncHazelVoids");

                var cloud = Db.Rows(Db.Priberex, "select * from SIVoidDetails where InvoiceNo = '12' order by ProductId");
                // Both lines of invoice 12 appear, P0 included even though it was not flagged, and
                // the stale OLD line is gone, so the invoice's lines are written again as a set.
                Assert.Equal(new[] { "P0", "P1" }, cloud.Select(r => r["ProductId"]));
                Assert.Equal("Wrong item", cloud[1]["VoidReason"]);
                // The time is compared as text with seconds, so it has to come back in exactly the
                // format it was inserted.
                Assert.Equal("2024/03/05 14:07:09", cloud[1]["TransactionTime"]);
                // Invoice 13 shares no key with the upload and keeps its line.
                Assert.Equal("1", Db.Value(Db.Priberex, "select count(*) from SIVoidDetails where InvoiceNo = '13'"));
                Assert.Equal("None,None", string.Join(",", Db.Rows(Db.Local, "select SyncDirection from SIVoidDetails").Select(r => r[0])));
            }
        }

        [Fact]
        public void ProductsUpReplaceTheCloudProductWithItsPictureOrTheBlankOne()
        {
            using (var dir = new WorkDir())
            {
                Db.Shop();
                // P0 has an empty EntryDate; P1 carries a 32-pixel JPEG; P2 has no picture and a
                // description containing an escaped apostrophe.
                Db.Exec(Db.Local, "insert into Product (ProductId, Description, Quantity, SellingPrice, EntryDate, ManfDate, Pic, SyncDirection, ClientID) values ('P0', 'Undated', 1, 1, '', '', NULL, 'UP', 'C1'), ('P1', 'Bread', 5, 60, '2024/03/01 08:00:00', '', @pic, 'UP', 'C1'), ('P2', 'Baker''s salt', 3, 20, '2024/03/01 08:00:00', '', NULL, 'UP', 'C1')", "@pic", WorkDir.Picture(32));
                // The stale P1 is written through a connection built by Db.Cloud, and the later
                // read goes through Db.Amali.
                Db.Exec(Db.Cloud("cloud-sql.example", "amali"), "insert into Product (ProductId, Description, ClientID) values ('P1', 'Old bread', 'C1')");

                Hazel.Invoke(new FileManager(), "SyncHazelProductsAsync");

                // P0 is filtered out, so the check does not depend on whether a product with an
                // empty EntryDate reaches the cloud.
                var cloud = Db.Rows(Db.Amali, "select * from Product where ProductId <> 'P0' order by ProductId");
                Assert.Equal(new[] { "Bread", "Baker's salt" }, cloud.Select(r => r["Description"]));
                Assert.Equal("60", cloud[0]["SellingPrice"].ToString());
                using (var picture = new Bitmap(new MemoryStream((byte[])cloud[0]["Pic"])))
                    Assert.Equal(32, picture.Width);
                // A product with a NULL picture is stored with the exact bytes of the Blank.jpg
                // that WorkDir copied.
                Assert.Equal(File.ReadAllBytes(@"C:\Program Files\Hazel\Images\ProductID\Blank.jpg"), (byte[])cloud[1]["Pic"]);
                // All three local rows, P0 included, end as None.
                Assert.Equal("None,None,None", string.Join(",", Db.Rows(Db.Local, "select SyncDirection from Product").Select(r => r[0])));
            }
        }

        [Fact]
        public void InvoicesUpReplaceTheCloudInvoiceAndItsLinesWhenSentTwice()
        {
            using (new WorkDir())
            {
                Db.Shop();
                // The invoice's BusinessDate is empty, and it has two lines worth 100 and 200.
                Db.Exec(Db.Local, "insert into Invoice (InvoiceNo, Amount, InvoiceDate, BusinessDate, UserName, SyncDirection, ClientID) values ('5', 300, '2024/03/05 14:00:00', '', 'mary', 'UP', 'C1')");
                Db.Exec(Db.Local, "insert into SIDetails (InvoiceNo, ProductId, QtySold, TAmount, TransactionDate, TransactionTime, SyncDirection, ClientID) values ('5', 'P1', 1, 100, '2024/03/05 14:00:00', '2024/03/05 14:00:00', 'UP', 'C1'), ('5', 'P2', 2, 200, '2024/03/05 14:00:00', '2024/03/05 14:00:00', 'UP', 'C1')");
                var service = new FileManager();
                Hazel.Invoke(service, "SyncHazelInvoices");
                Assert.Equal("None", Db.Value(Db.Local, "select SyncDirection from Invoice"));
                // Only the invoice is flagged UP again, not its lines, before the second pass.
                Db.Exec(Db.Local, "update Invoice set Amount = 350, SyncDirection = 'UP'");

                Hazel.Invoke(service, "SyncHazelInvoices");

                var cloud = Db.Rows(Db.HazelCloud, "select * from Invoice");
                // One invoice after two passes means the first cloud copy was replaced, not
                // duplicated.
                Assert.Single(cloud);
                Assert.Equal("350", cloud[0]["Amount"].ToString());
                Assert.Equal("2024/03/05 14:00:00", cloud[0]["InvoiceDate"]);
                Assert.Equal("None", cloud[0]["SyncDirection"]);
                // P1 and P2 each appear once in the cloud even though the invoice was sent twice.
                Assert.Equal("P1,P2", string.Join(",", Db.Rows(Db.HazelCloud, "select ProductId from SIDetails order by ProductId").Select(r => r[0])));
                Assert.Equal("None,None", string.Join(",", Db.Rows(Db.Local, "select SyncDirection from SIDetails").Select(r => r[0])));
            }
        }

        [Fact]
        public void InventoryUpIsInsertedInTheCloudWithItsIDAndEmptyNumbersAsZero()
        {
            using (new WorkDir())
            {
                Db.Shop();
                // QtySold, UnitPrice, DiscountedUnitPrice and PercentageDiscount are inserted as
                // empty strings, while QtyReceived is 12.
                Db.Exec(Db.Local, "SET IDENTITY_INSERT Inventory ON; insert into Inventory (ID, ProductId, TransactionDate, QtyReceived, QtySold, UnitPrice, DiscountedUnitPrice, PercentageDiscount, Supplier, SyncDirection, ClientID) values (9, 'P1', '2024/03/05 09:00:00', 12, '', '', '', '', 'Acme', 'UP', 'C1')");

                Hazel.Invoke(new FileManager(), "SyncHazelInventoryAsyncUp");

                // The cloud inventory is read through a connection built by Db.Cloud rather than
                // one of the named Db connections.
                var cloud = Db.Rows(Db.Cloud("sql.hazelcloud.example", "priberex"), "select * from Inventory");
                Assert.Single(cloud);
                Assert.Equal("9", cloud[0]["ID"].ToString());
                Assert.Equal("12", cloud[0]["QtyReceived"].ToString());
                // An empty number arrives as 0 rather than failing the upload or being stored as
                // NULL.
                Assert.Equal("0", cloud[0]["QtySold"].ToString());
                Assert.Equal("0", cloud[0]["UnitPrice"].ToString());
                Assert.Equal("Acme", cloud[0]["Supplier"]);
                Assert.Equal("None", Db.Value(Db.Local, "select SyncDirection from Inventory"));
            }
        }
    }
}
