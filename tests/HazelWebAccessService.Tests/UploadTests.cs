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
                Db.Exec(Db.Local, "SET IDENTITY_INSERT Customers ON; insert into Customers (CustomerId, CustomerName, Mobile, SyncDirection, ClientID) values (7, 'Ann O''Neil', '0700', 'UP', 'C1'), (8, 'Kept', '0800', 'None', 'C1')");
                Db.Exec(Db.Priberex, "SET IDENTITY_INSERT Customers ON; insert into Customers (CustomerId, CustomerName, ClientID) values (7, 'Old name', 'C1')");

                Hazel.Invoke(new FileManager(), "SyncHazelCustomers");

                var cloud = Db.Rows(Db.Priberex, "select * from Customers");
                Assert.Single(cloud);
                Assert.Equal("Ann O'Neil", cloud[0]["CustomerName"]);
                Assert.Equal("0700", cloud[0]["Mobile"]);
                Assert.Equal("7", cloud[0]["CustomerId"].ToString());
                Assert.Equal("None", Db.Value(Db.Local, "select SyncDirection from Customers where CustomerId = 7"));
                Assert.Equal("None", Db.Value(Db.Local, "select SyncDirection from Customers where CustomerId = 8"));
            }
        }
    }
}
