namespace GarroVikMonitor.Properties;

using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Resources;
using System.Runtime.CompilerServices;

[GeneratedCode("System.Resources.Tools.StronglyTypedResourceBuilder", "''")]
[DebuggerNonUserCode]
internal class Resources
{
    private static ResourceManager resourceMan;
    private static CultureInfo resourceCulture;

    [MethodImpl(MethodImplOptions.NoInlining)]
    internal Resources() { }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static ResourceManager ResourceManager { [MethodImpl(MethodImplOptions.NoInlining)] get; }

    [EditorBrowsable(EditorBrowsableState.Advanced)]
    internal static CultureInfo Culture { [MethodImpl(MethodImplOptions.NoInlining)] get; [MethodImpl(MethodImplOptions.NoInlining)] set; }

    internal static Icon Monitor { [MethodImpl(MethodImplOptions.NoInlining)] get; }
}
