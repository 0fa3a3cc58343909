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
    }
}
