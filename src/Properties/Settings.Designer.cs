namespace HazelWebAccessService.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("10000")]
        public int setDuration {
            get {
                return ((int)(this["setDuration"]));
            }
            set {
                this["setDuration"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("True")]
        public bool AdvancedLog {
            get {
                return ((bool)(this["AdvancedLog"]));
            }
            set {
                this["AdvancedLog"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("465")]
        public string InvoicesDaysToSynch {
            get {
                return ((string)(this["InvoicesDaysToSynch"]));
            }
            set {
                this["InvoicesDaysToSynch"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("465")]
        public string ExpensesDaysToSynch {
            get {
                return ((string)(this["ExpensesDaysToSynch"]));
            }
            set {
                this["ExpensesDaysToSynch"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("true")]
        public string EmailErrors {
            get {
                return ((string)(this["EmailErrors"]));
            }
            set {
                this["EmailErrors"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("true")]
        public string EmailSuccess {
            get {
                return ((string)(this["EmailSuccess"]));
            }
            set {
                this["EmailSuccess"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Directors")]
        public string RecipientEmails {
            get {
                return ((string)(this["RecipientEmails"]));
            }
            set {
                this["RecipientEmails"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("08:00;09:00;10:00;11:00;12:00;15:00;17:00;18:00;19:00;20:00;21:00;01:41;01:45")]
        public string ScheduledTime {
            get {
                return ((string)(this["ScheduledTime"]));
            }
            set {
                this["ScheduledTime"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("7")]
        public string DaysToKeepInvoiceDetailsLocally {
            get {
                return ((string)(this["DaysToKeepInvoiceDetailsLocally"]));
            }
            set {
                this["DaysToKeepInvoiceDetailsLocally"] = value;
            }
        }

        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Data Source=.\\SQL2019;Initial Catalog=LocalStore;Integrated Security=False;User ID=<db-user>;Password='<db-password>';Connect Timeout=15;Encrypt=False;Packet Size=4096")]
        public string LocalHazelDBConnection {
            get {
                return ((string)(this["LocalHazelDBConnection"]));
            }
            set {
                this["LocalHazelDBConnection"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Data Source=sql.hazelcloud.example;Initial Catalog=HazelCloud;Integrated Security=False;User ID=<DB_USER>;Password='<DB_PASSWORD>';Connect Timeout=15;Encrypt=True;Packet Size=4096")]
        public string HazelCloudConnection {
            get {
                return ((string)(this["HazelCloudConnection"]));
            }
            set {
                this["HazelCloudConnection"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Data Source=clouddb.example;Initial Catalog=priberex;Integrated Security=False;User ID=<db-user>;Password='<db-password>';Connect Timeout=15;Encrypt=True;Packet Size=4096")]
        public string PriberexCloudConnection {
            get {
                return ((string)(this["PriberexCloudConnection"]));
            }
            set {
                this["PriberexCloudConnection"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Data Source=cloudsql.example;Initial Catalog=amali;Integrated Security=False;User ID=<db-user>;Password='<db-password>';Connect Timeout=15;Encrypt=True;Packet Size=4096")]
        public string AmaliCloudConnection {
            get {
                return ((string)(this["AmaliCloudConnection"]));
            }
            set {
                this["AmaliCloudConnection"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Data Source=sqlhost.example;Initial Catalog=clouddb;Integrated Security=False;User ID=<db-user>;Password='<db-password>';Connect Timeout=15;Encrypt=True;Packet Size=4096")]
        public string CloudDbConnection {
            get {
                return ((string)(this["CloudDbConnection"]));
            }
            set {
                this["CloudDbConnection"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Data Source=cloud-sql.example;Initial Catalog=amali;Integrated Security=False;User ID=<USER_ID>;Password='<PASSWORD>';Connect Timeout=15;Encrypt=True;Packet Size=4096")]
        public string AmaliCloudSqlConnection {
            get {
                return ((string)(this["AmaliCloudSqlConnection"]));
            }
            set {
                this["AmaliCloudSqlConnection"] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("Data Source=sql.hazelcloud.example;Initial Catalog=priberex;Integrated Security=False;User ID=<db-user>;Password='<db-password>';Connect Timeout=15;Encrypt=True;Packet Size=4096")]
        public string PriberexHazelCloudConnection {
            get {
                return ((string)(this["PriberexHazelCloudConnection"]));
            }
            set {
                this["PriberexHazelCloudConnection"] = value;
            }
        }
    }
}
