/*
 * Covers the service lifecycle and one timer pass through reflection: OnStart and OnStop are
 * checked through the private timer field and the log text, and RunProcesses is called directly
 * with timerIsRunning preset to true, after which one customer has moved up to Db.Priberex, one
 * user has moved down into Db.Local, and the flag has been cleared.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.ServiceProcess;
using Xunit;

namespace HazelWebAccessService.Tests
{
    [Collection("Hazel")]
    public class ServiceTests
    {
        [Fact]
        public void StartLogsTheIntervalAndArmsTheTimerAndStopIsLogged()
        {
            using (var dir = new WorkDir())
            {
                var service = new FileManager();
                Hazel.Invoke(service, "OnStart", new object[] { new string[0] });
                var timer = (System.Timers.Timer)typeof(FileManager).GetField("timer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(service);
                // 10000 ms is 10 seconds; the log reports it in minutes to two decimals, 10 / 60 =
                // 0.1666…, which prints as 0.17.
                Assert.Equal(10000, timer.Interval);
                Assert.True(timer.Enabled);
                // Disabling the timer before OnStop keeps an elapsed event from starting a pass
                // while the test is still checking the log.
                timer.Enabled = false;
                Hazel.Invoke(service, "OnStop");
                string log = dir.Log();
                Assert.Contains(" HazelWebAccessService Service Started....", log);
                Assert.Contains(" Service activates after every 0.17 minutes...", log);
                Assert.Contains(" Priberex HazelWebAccessService Stopped.", log);
            }
        }

        [Fact]
        public void APassRunsTheJobsAndFreesTheTimerForTheNextPass()
        {
            using (new WorkDir())
            {
                Db.Reset();
                Db.Shop();
                // The customer is flagged UP in Db.Local and the user below is flagged DOWN in
                // Db.Amali, so a single pass has to move rows in both directions.
                Db.Exec(Db.Local, "insert into Customers (CustomerName, SyncDirection, ClientID) values ('Ann', 'UP', 'C1')");
                Db.Exec(Db.Amali, "insert into Exk ([User Name], DateTime, DateCreated, SyncDirection, ClientID) values ('web', '2024/02/01', '2024/01/01', 'DOWN', 'C1')");
                var service = new FileManager();
                var running = typeof(FileManager).GetField("timerIsRunning", BindingFlags.NonPublic | BindingFlags.Instance);
                // The flag is set to true first, so the final assertion shows that RunProcesses
                // itself resets it to false.
                running.SetValue(service, true);

                Hazel.Invoke(service, "RunProcesses");

                Assert.Equal("Ann", Db.Value(Db.Priberex, "select CustomerName from Customers"));
                Assert.Equal("web", Db.Value(Db.Local, "select [User Name] from Exk"));
                Assert.False((bool)running.GetValue(service));
            }
        }
    }
}
