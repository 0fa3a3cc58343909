/*
 * Download-sync tests that seed local and cloud tables, pass a FileManager and the name of one
 * download method to Hazel.Invoke, then read both sides back. Each test resets the databases, runs
 * inside a WorkDir and writes the shop's Options row through Db.Shop, mostly with ClientID C1. The
 * assertions check the rows copied or removed locally and the SyncDirection left on each cloud
 * row, including rows belonging to another client that must stay untouched.
 */
using System.Linq;
using Xunit;

namespace HazelWebAccessService.Tests
{
    /// <summary>
    /// xUnit runs tests in the same collection one at a time, which keeps them from resetting and
    /// seeding the shared databases concurrently.
    /// </summary>
    [Collection("Hazel")]
    public class DownloadTests
    {
        /// <summary>
        /// xUnit builds a new instance for every test, so this reset runs before each one.
        /// </summary>
        public DownloadTests() { Db.Reset(); }

        /// <summary>
        /// Value tuples appended to this prefix must follow its column order.
        /// </summary>
        const string User = "insert into Exk ([User Name], Password, DateTime, DateCreated, SyncDirection, ClientID) values ";

        [Fact]
        public void UsersDownReplaceTheLocalAccountOfThisClientOnly()
        {
            using (new WorkDir())
            {
                Db.Shop();
                Db.Exec(Db.Local, User + "('mary', 'old', '2024/01/01 09:00:00', '2024/01/01 09:00:00', 'None', 'C1')");
                // ann has an empty DateTime and tom belongs to client C2, so only ann and mary are
                // meant for this shop.
                Db.Exec(Db.Amali, User + "('ann', 'a', '', '2024/01/01 09:00:00', 'DOWN', 'C1'), ('mary', 'new', '2024/02/01 09:00:00', '2024/01/01 09:00:00', 'DOWN', 'C1'), ('tom', 'x', '2024/02/01 09:00:00', '2024/01/01 09:00:00', 'DOWN', 'C2')");
                // The doubled quote stores a literal apostrophe, so the expected Address is 12
                // O'Hara St.
                Db.Exec(Db.Amali, "update Exk set [Add] = '1', Address = '12 O''Hara St', IDNumber = 'ID77', Void = '1' where [User Name] = 'mary'");

                Hazel.Invoke(new FileManager(), "SyncHazelUsersDown");

                // Descending order puts mary at index 0 and ann at index 1, and tom must be
                // missing.
                var local = Db.Rows(Db.Local, "select * from Exk order by [User Name] desc");
                Assert.Equal(new[] { "mary", "ann" }, local.Select(r => r["User Name"]));
                Assert.Equal("new", local[0]["Password"]);
                Assert.Equal("2024/02/01 09:00:00", local[0]["DateTime"]);
                Assert.Equal("1 12 O'Hara St ID77 1", local[0]["Add"] + " " + local[0]["Address"] + " " + local[0]["IDNumber"] + " " + local[0]["Void"]);
                // A downloaded cloud row is set back to None, while tom, belonging to C2, keeps
                // DOWN.
                Assert.Equal("None", Db.Value(Db.Amali, "select SyncDirection from Exk where [User Name] = 'mary'"));
                Assert.Equal("DOWN", Db.Value(Db.Amali, "select SyncDirection from Exk where [User Name] = 'tom'"));
            }
        }

        [Fact]
        public void NothingIsDownloadedWithoutAClientID()
        {
            using (new WorkDir())
            {
                // Both the shop and the cloud row have an empty ClientID, so the test expects the
                // empty values not to match each other.
                Db.Shop("");
                Db.Exec(Db.Amali, User + "('mary', 'new', '2024/02/01', '2024/01/01', 'DOWN', '')");

                Hazel.Invoke(new FileManager(), "SyncHazelUsersDown");

                Assert.Empty(Db.Rows(Db.Local, "select * from Exk"));
                Assert.Equal("DOWN", Db.Value(Db.Amali, "select SyncDirection from Exk"));
            }
        }

        [Fact]
        public void DeletedUsersAreRemovedLocallyAndInTheCloud()
        {
            using (new WorkDir())
            {
                Db.Shop();
                Db.Exec(Db.Local, User + "('mary', 'a', '2024/01/01', '2024/01/01', 'None', 'C1'), ('joe', 'b', '2024/01/01', '2024/01/01', 'None', 'C1')");
                // Only mary is marked DELETE, so joe must survive on both sides.
                Db.Exec(Db.Amali, User + "('mary', 'a', '2024/01/01', '2024/01/01', 'DELETE', 'C1'), ('joe', 'b', '2024/01/01', '2024/01/01', 'None', 'C1')");

                Hazel.Invoke(new FileManager(), "SyncHazelDeletedUsersAsync");

                Assert.Equal("joe", string.Join(",", Db.Rows(Db.Local, "select [User Name] from Exk").Select(r => r[0])));
                Assert.Equal("joe", string.Join(",", Db.Rows(Db.Amali, "select [User Name] from Exk").Select(r => r[0])));
            }
        }

        const string Expense = "insert into Expenses (ExDate, Person, Description, Category, Cashier, Amount, ShiftDate, SyncDirection, ClientID) values ";

        [Fact]
        public void ExpensesDownAreInsertedOrUpdateTheMatchingLocalExpense()
        {
            using (new WorkDir())
            {
                Db.Shop();
                Db.Exec(Db.Local, Expense + "('2024/03/05 00:00:00', 'Joe', 'Milk', 'FOOD', 'mary', 250, '', 'None', 'C1')");
                // This host differs from the one in Db.Amali, yet the update and the final read
                // use Db.Amali, so the test relies on both strings reaching the same amali
                // catalog.
                Db.Exec(Db.Cloud("cloud-sql.example", "amali"), Expense + "('2024/Mar/05 00:00:00', 'Joe', 'Milk', 'FOOD', 'mary', 250, '2024/03/05', 'DOWN', 'C1'), ('2024/03/06 00:00:00', 'Ann', 'Soap', 'HOME', 'mary', 80, '', 'DOWN', 'C1')");
                Db.Exec(Db.Amali, "update Expenses set Recipient = 'Dairy' where Person = 'Joe'");

                var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
                // Running under fr-FR checks that the date matching and formatting below do not
                // follow the thread culture; the finally block restores the previous culture even
                // when the call throws.
                System.Threading.Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("fr-FR");
                try { Hazel.Invoke(new FileManager(), "SyncHazelExpensesDown"); }
                finally { System.Threading.Thread.CurrentThread.CurrentCulture = culture; }

                // The cloud Milk row, dated 2024/Mar/05, must update the local 2024/03/05 row
                // rather than add a third row.
                var local = Db.Rows(Db.Local, "select * from Expenses order by ID");
                Assert.Equal(new[] { "Milk", "Soap" }, local.Select(r => r["Description"]));
                Assert.Equal("Dairy", local[0]["Recipient"]);
                // The cloud ShiftDate 2024/03/05 is expected back with a time of 00:00:00.
                Assert.Equal("2024/03/05 00:00:00", local[0]["ShiftDate"]);
                // The inserted row's ExDate is expected with the English abbreviation Mar, even
                // though the thread culture was fr-FR during the sync.
                Assert.Equal("2024/Mar/06 00:00:00", local[1]["ExDate"]);
                Assert.Equal("None,None", string.Join(",", local.Select(r => r["SyncDirection"])));
                Assert.Equal("None,None", string.Join(",", Db.Rows(Db.Amali, "select SyncDirection from Expenses").Select(r => r[0])));
            }
        }

        const string Product = "insert into Product (ProductId, Description, Quantity, SellingPrice, UserName, EntryDate, SyncDirection, ClientID) values ";

        [Fact]
        public void ProductsDownAreInsertedWithWebUserOrOverwriteTheLocalProduct()
        {
            using (new WorkDir())
            {
                Db.Shop();
                Db.Exec(Db.Local, Product + "('P1', 'Bread', 5, 60, 'mary', '2024/03/01 08:00:00', 'None', 'C1')");
                var cloud = Db.Cloud("sql.hazelcloud.example", "priberex");
                // Directions are given as both Down and DOWN, and P3 belongs to C2.
                Db.Exec(cloud, Product + "('P1', 'Brown bread', 7, 65, 'boss', '2024/03/02 08:00:00', 'Down', 'C1'), ('P2', 'Salt', 3, 20, 'boss', '2024/03/02 08:00:00', 'DOWN', 'C1'), ('P3', 'Other', 1, 1, 'boss', '', 'Down', 'C2')");

                Hazel.Invoke(new FileManager(), "SyncHazelProductsAsyncDown");

                var local = Db.Rows(Db.Local, "select * from Product order by ProductId");
                Assert.Equal(new[] { "Brown bread", "Salt" }, local.Select(r => r["Description"]));
                Assert.Equal("7", local[0]["Quantity"].ToString());
                // The overwritten P1 keeps its local UserName, while the newly inserted P2 gets
                // the cloud user with -Web appended.
                Assert.Equal("mary", local[0]["UserName"]);
                Assert.Equal("boss-Web", local[1]["UserName"]);
                // P1 and P2, whatever the case of their direction, are reset to None, while P3 for
                // C2 stays Down.
                Assert.Equal("None,None,Down", string.Join(",", Db.Rows(cloud, "select SyncDirection from Product order by ProductId").Select(r => r[0])));
            }
        }

        [Fact]
        public void DeletedProductsAreRemovedLocallyAndInTheCloud()
        {
            using (new WorkDir())
            {
                Db.Shop();
                Db.Exec(Db.Local, Product + "('P1', 'Bread', 5, 60, 'mary', '', 'None', 'C1'), ('P2', 'Salt', 3, 20, 'mary', '', 'None', 'C1')");
                Db.Exec(Db.CloudDb, Product + "('P1', 'Bread', 5, 60, 'mary', '', 'DELETE', 'C1'), ('P2', 'Salt', 3, 20, 'mary', '', 'None', 'C1')");

                Hazel.Invoke(new FileManager(), "SyncHazelDeletedProductsAsync");

                Assert.Equal("P2", string.Join(",", Db.Rows(Db.Local, "select ProductId from Product").Select(r => r[0])));
                Assert.Equal("P2", string.Join(",", Db.Rows(Db.CloudDb, "select ProductId from Product").Select(r => r[0])));
            }
        }

        const string Invoice = "insert into Invoice (InvoiceNo, Amount, Discount, Payments, Balance, InvoiceDate, CustomerID, CustomerName, CustomerAddress, Paid, UserName, Delivered, PaymentMode, WholeSale, IsComplete, PaymentReference, Comments, SyncDirection, ClientID) values ";

        [Fact]
        public void InvoiceChangesDownOverwriteEachColumnOfTheLocalInvoice()
        {
            using (new WorkDir())
            {
                Db.Shop();
                // Every column of the cloud invoice differs from the local one, so a column that
                // is not copied fails the comparison below.
                Db.Exec(Db.Local, Invoice + "('5', 100, 0, 0, 100, '2024/03/05 14:00:00', 'C9', 'Ann', 'Town', '0', 'mary', '0', 'CASH', '0', '0', '', '', 'None', 'C1')");
                Db.Exec(Db.Priberex, Invoice + "('5', 120, 10, 110, 0, '2024/03/05 15:00:00', 'C7', 'Bob', 'City', '1', 'tom', '1', 'M-PESA', '1', '1', 'REF1', 'fixed', 'Down', 'C1')");

                Hazel.Invoke(new FileManager(), "SyncHazelAsyncDown");

                var local = Db.Rows(Db.Local, "select * from Invoice")[0];
                var expected = new[] { "120", "10", "110", "0", "2024/03/05 15:00:00", "C7", "Bob", "City", "1", "tom", "1", "M-PESA", "1", "1", "REF1", "fixed" };
                var columns = new[] { "Amount", "Discount", "Payments", "Balance", "InvoiceDate", "CustomerID", "CustomerName", "CustomerAddress", "Paid", "UserName", "Delivered", "PaymentMode", "WholeSale", "IsComplete", "PaymentReference", "Comments" };
                // Values are compared through ToString, so numeric and bit columns are checked by
                // their text form.
                Assert.Equal(expected, columns.Select(c => local[c].ToString()));
                Assert.Equal("None", Db.Value(Db.Priberex, "select SyncDirection from Invoice"));
            }
        }

        const string Line = "insert into SIDetails (InvoiceNo, ProductId, QtySold, TAmount, TransactionDate, TransactionTime, SyncDirection, ClientID) values ";

        [Fact]
        public void InvoicesDownAreInsertedLocallyUnderANewNumberWhereTheirsIsTaken()
        {
            using (new WorkDir())
            {
                Db.Shop();
                Db.Exec(Db.Local, Invoice + "('5', 100, 0, 0, 100, '2024/03/05 14:00:00', '', 'Ann', '', '0', 'mary', '0', 'CASH', '0', '0', '', '', 'None', 'C1')");
                // Local invoice 5 already exists, so cloud invoice 5 goes to 6, and cloud invoice
                // 6, whose number is now taken, goes to 7.
                Db.Exec(Db.HazelCloud, Invoice + "('5', 300, 0, 300, 0, '2024/03/06 10:00:00', '', 'Bob', '', '1', 'web', '0', 'CASH', '0', '1', '', '', 'DOWN', 'C1'), ('6', 40, 0, 40, 0, '2024/03/06 11:00:00', '', 'Cy', '', '1', 'web', '0', 'CASH', '0', '1', '', '', 'DOWN', 'C1')");
                Db.Exec(Db.HazelCloud, Line + "('5', 'P1', 1, 100, '2024/03/06 10:00:00', '2024/03/06 10:00:00', 'DOWN', 'C1'), ('5', 'P2', 2, 200, '2024/03/06 10:00:00', '2024/03/06 10:00:00', 'DOWN', 'C1'), ('6', 'P3', 1, 40, '2024/03/06 11:00:00', '2024/03/06 11:00:00', 'DOWN', 'C1')");

                Hazel.Invoke(new FileManager(), "SyncHazelInvoicesDown");

                var local = Db.Rows(Db.Local, "select InvoiceNo, CustomerName, Amount from Invoice order by InvoiceNo");
                Assert.Equal(new[] { "5 Ann 100", "6 Bob 300", "7 Cy 40" }, local.Select(r => r[0] + " " + r[1] + " " + r[2]));
                Assert.Equal("None,None,None", string.Join(",", Db.Rows(Db.Local, "select SyncDirection from Invoice").Select(r => r[0])));
                // Detail lines follow their invoice's new number, so P1 and P2 end up on 6 and P3
                // on 7.
                Assert.Equal(new[] { "6 P1", "6 P2", "7 P3" }, Db.Rows(Db.Local, "select InvoiceNo, ProductId from SIDetails order by ProductId").Select(r => r[0] + " " + r[1]));
                Assert.Equal("None,None", string.Join(",", Db.Rows(Db.HazelCloud, "select SyncDirection from Invoice").Select(r => r[0])));
                Assert.Equal("None,None,None", string.Join(",", Db.Rows(Db.HazelCloud, "select SyncDirection from SIDetails").Select(r => r[0])));
            }
        }

        [Fact]
        public void InventoryDownIsInsertedAndRaisesTheProductQuantity()
        {
            using (new WorkDir())
            {
                Db.Shop();
                Db.Exec(Db.Local, Product + "('P1', 'Bread', 5, 60, 'mary', '', 'None', 'C1')");
                var cloud = Db.Cloud("cloud-sql.example", "amali");
                // The second row's TransactionDate, soon, is not a date, and that row is expected
                // to be neither inserted locally nor reset in the cloud.
                Db.Exec(cloud, "insert into Inventory (ProductId, TransactionDate, QtyReceived, QtySold, UnitPrice, DiscountedUnitPrice, PercentageDiscount, Supplier, UserName, SyncDirection, ClientID) values ('P1', '2024/03/05 09:00:00', 12, '', 45.5, '', '', 'Acme', 'boss', 'Down', 'C1'), ('P1', 'soon', 3, '', 45.5, '', '', 'Acme', 'boss', 'Down', 'C1')");

                Hazel.Invoke(new FileManager(), "SyncHazelInventoryAsyncDown");

                var inventory = Db.Rows(Db.Local, "select * from Inventory");
                Assert.Single(inventory);
                Assert.Equal("12", inventory[0]["QtyReceived"].ToString());
                Assert.Equal("None", inventory[0]["SyncDirection"]);
                var product = Db.Rows(Db.Local, "select * from Product")[0];
                // The starting quantity of 5 plus the 12 received gives 17.
                Assert.Equal("17", product["Quantity"].ToString());
                // The unit price, supplier and user of the inserted inventory row are copied onto
                // the product, with -Web appended to the user.
                Assert.Equal("45.5", product["UnitPrice"].ToString());
                Assert.Equal("Acme", product["SupplierID"]);
                Assert.Equal("boss-Web", product["UserName"]);
                // Ordering by QtyReceived descending lists the 12-unit row first as None and the
                // rejected 3-unit row second, still Down.
                Assert.Equal("None,Down", string.Join(",", Db.Rows(cloud, "select SyncDirection from Inventory order by QtyReceived desc").Select(r => r[0])));
            }
        }
    }
}
