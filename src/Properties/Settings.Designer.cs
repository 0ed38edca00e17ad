namespace SchemaReplacement_TPP.Properties {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
    internal sealed partial class Settings : global::System.Configuration.ApplicationSettingsBase {
        
        private static Settings defaultInstance = ((Settings)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new Settings())));
        
        public static Settings Default {
            get {
                return defaultInstance;
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.SpecialSettingAttribute(global::System.Configuration.SpecialSetting.WebServiceUrl)]
        [global::System.Configuration.DefaultSettingValueAttribute("https://installer-updates.example/IMKeyDeliveryN3/IMKeyDeliveryService.asmx")]
        public string SchemaReplacement_TPP_IMKeyDeliveryN3_IMKeyDeliveryService {
            get {
                return ((string)(this["SchemaReplacement_TPP_IMKeyDeliveryN3_IMKeyDeliveryService"]));
            }
        }
        
        [global::System.Configuration.ApplicationScopedSettingAttribute()]
        [global::System.Diagnostics.DebuggerNonUserCodeAttribute()]
        [global::System.Configuration.DefaultSettingValueAttribute("https://installer-updates.example/IMWebsite/Installers/IMUpdateVersions.txt")]
        public string IMUpdateVersionsUrl {
            get {
                return ((string)(this["IMUpdateVersionsUrl"]));
            }
        }
    }
}
