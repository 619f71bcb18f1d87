namespace SagePandoraPlayer.Properties
{
    using System.Runtime.CompilerServices;
    using System.Configuration;
    using System.CodeDom.Compiler;
    using System.Diagnostics.CodeAnalysis;
    
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "9.0.0.0"), CompilerGenerated]
    internal sealed class Settings : System.Configuration.ApplicationSettingsBase
    {
        
        private static Settings defaultInstance = ((Settings) SettingsBase.Synchronized(new Settings()));
        public static Settings Default
        {
            get
            {
                return defaultInstance;
            }
        }

        public Settings()
        {
        }
    }
}
