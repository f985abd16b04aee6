namespace App {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.14.0.0")]
    internal sealed partial class AppSettingsStore : global::System.Configuration.ApplicationSettingsBase {
        
        private static AppSettingsStore defaultInstance = ((AppSettingsStore)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new AppSettingsStore())));
        
        public static AppSettingsStore Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string ServerName {
            get {
                return ((string)(this[global::Localization2.UiStrings.VI()]));
            }
            set {
                this[global::Localization2.UiStrings.VI()] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DbName {
            get {
                return ((string)(this[global::Localization2.UiStrings.Vi()]));
            }
            set {
                this[global::Localization2.UiStrings.Vi()] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string UserName {
            get {
                return ((string)(this[global::Localization2.UiStrings.tr()]));
            }
            set {
                this[global::Localization2.UiStrings.tr()] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string UserPass {
            get {
                return ((string)(this[global::Localization2.UiStrings.VJ()]));
            }
            set {
                this[global::Localization2.UiStrings.VJ()] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("3306")]
        public string ThePort {
            get {
                return ((string)(this[global::Localization2.UiStrings.Vj()]));
            }
            set {
                this[global::Localization2.UiStrings.Vj()] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        public global::MySql.Data.MySqlClient.MySqlConnection DbConn {
            get {
                return ((global::MySql.Data.MySqlClient.MySqlConnection)(this[global::Localization2.UiStrings.VK()]));
            }
            set {
                this[global::Localization2.UiStrings.VK()] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("False")]
        public bool ConnResult {
            get {
                return ((bool)(this[global::Localization2.UiStrings.Vk()]));
            }
            set {
                this[global::Localization2.UiStrings.Vk()] = value;
            }
        }
        
        [global::System.Configuration.UserScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("")]
        public string DbPath {
            get {
                return ((string)(this[global::Localization2.UiStrings.VL()]));
            }
            set {
                this[global::Localization2.UiStrings.VL()] = value;
            }
        }
    }
}
