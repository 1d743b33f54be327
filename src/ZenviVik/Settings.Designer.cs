namespace ZenviVik {
    
    
    [global::System.Runtime.CompilerServices.CompilerGeneratedAttribute()]
    [global::System.CodeDom.Compiler.GeneratedCodeAttribute("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.2.0.0")]
    internal sealed class custom : global::System.Configuration.ApplicationSettingsBase {
        
        private static custom defaultInstance = ((custom)(global::System.Configuration.ApplicationSettingsBase.Synchronized(new custom())));
        
        public static custom Default {
            get {
                return defaultInstance;
            }
        }
    }
}
