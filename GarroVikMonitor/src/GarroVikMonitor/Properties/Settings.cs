namespace GarroVikMonitor.Properties;

using System.CodeDom.Compiler;
using System.Configuration;
using System.Runtime.CompilerServices;

[GeneratedCode("Microsoft.VisualStudio.Editors.SettingsDesigner.SettingsSingleFileGenerator", "16.10.0.0")]
internal sealed class Settings : ApplicationSettingsBase
{
    private static Settings defaultInstance;
    [MethodImpl(MethodImplOptions.NoInlining)]
    static Settings() { defaultInstance = (Settings)Synchronized((SettingsBase)new Settings()); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    public Settings() { }
    public static Settings Default { [MethodImpl(MethodImplOptions.NoInlining)] get; }
}
