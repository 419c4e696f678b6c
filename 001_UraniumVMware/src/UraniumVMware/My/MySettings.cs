using System.CodeDom.Compiler;
using System.Configuration;
using System.ComponentModel;

namespace UraniumVMware.My
{

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    [GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "15.5.0.0")]
    internal sealed class MySettings : ApplicationSettingsBase
    {
        private static MySettings defaultInstance = (MySettings)Synchronized(new MySettings());
        public MySettings()
        {
        }
        public static MySettings Default
        {
            get
            {
                return defaultInstance;
            }
        }
    }
}
