/*
 * Windows service that, on start, logs a message and starts a repeating timer with an interval of
 * at least 10 seconds. On each tick, when the current minute ends in 0, 5 or 7, it updates SQL
 * tables through a configured connection string and then runs further processes, guarded by a
 * flag.
 */
using System;
using System.ComponentModel;
using System.Data.SqlClient;
using System.Net.Mail;
using System.ServiceProcess;
using System.Threading;
using Priberex.Core;
using Priberex.DataServer;
using System.Windows.Forms;
using System.Timers;

namespace HazelWebAccessService
{
    public partial class FileManager : ServiceBase
    {
        private System.Windows.Forms.Timer timer1;
        private readonly DataServer PriberexDs = new DataServer();

        private int setDuration = Properties.Settings.Default.setDuration;
        private readonly bool AdvancedLog = Properties.Settings.Default.AdvancedLog;
        private System.Timers.Timer timer = new System.Timers.Timer(1000);
        private bool timerIsRunning;
        private string ScheduledTime = "";
        private IContainer components = null;

        public FileManager()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            try
            {
                // Sets a floor of 10000 ms on the configured interval, so a setting of 5000
                // becomes 10 seconds.
                if (setDuration < 10000) { setDuration = 10000; }

                Functions f = new Functions();
                WriteLog(" HazelWebAccessService Service Started....");
                // Dividing milliseconds by 60000 gives minutes, so 10000 ms is logged as about
                // 0.17 minutes.
                WriteLog(" Service activates after every " + f.FormatNumber((decimal)setDuration / 60000, 2) + " minutes...");

                ScheduledTime = Properties.Settings.Default.ScheduledTime;

                // Replaces the 1000 ms field timer. AutoReset makes Elapsed fire again after every
                // interval.
                timer = new System.Timers.Timer { Interval = setDuration };
                timer.Elapsed += new ElapsedEventHandler(Timer1_Tick);
                timer.AutoReset = true;
                timer.Enabled = true;

                GC.Collect();
            }
            catch (Exception ex)
            {
                // Startup exceptions are logged and not rethrown.
                WriteLog(" An exception occurred while starting the service : " + ex.Message);
            }
            
        }

        private void Timer1_Tick(object sender, ElapsedEventArgs e)
        {
            // "mm" is the two-digit minute, so 12:05 and 12:07 pass and 12:08 is skipped.
            if (DateTime.Now.ToString("mm").EndsWith("0") || DateTime.Now.ToString("mm").EndsWith("5") || DateTime.Now.ToString("mm").EndsWith("7")) 
            {
                // The flag is set before the work starts, so any tick that comes while it is set
                // returns at once.
                if (timerIsRunning) { return; }

                timerIsRunning = true;

                string ConnectionString = Properties.Settings.Default.LocalHazelDBConnection;
                UpdateHazelSQLTables(ConnectionString, "Hazel");

                RunProcesses();
            }         
        }
    }
}
