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
                Assert.Equal(10000, timer.Interval);
                Assert.True(timer.Enabled);
                timer.Enabled = false;
                Hazel.Invoke(service, "OnStop");
                string log = dir.Log();
                Assert.Contains(" HazelWebAccessService Service Started....", log);
                Assert.Contains(" Service activates after every 0.17 minutes...", log);
                Assert.Contains(" Priberex HazelWebAccessService Stopped.", log);
            }
        }
    }
}
