using System.Configuration;

namespace App
{
    [System.CodeDom.Compiler.GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "17.14.0.0")]
    internal sealed class AppSettings3 : ApplicationSettingsBase
    {
        private static AppSettings3 defaultInstance = (AppSettings3)Synchronized(new AppSettings3());

        public static AppSettings3 Default
        {
            get
            {
                return defaultInstance;
            }
        }
    }
}
