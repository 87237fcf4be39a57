/*
 * Runs a Windows Forms desktop window after hooking assembly resolution, so the two WebView2
 * assemblies can be loaded from resources embedded in this executable. Main registers the handler
 * first, then calls RunDesktop, which shows DesktopWindow.
 */
using System;
using System.IO;
using System.Reflection;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

static class PortableLauncher
{
    [STAThread]
    static void Main()
    {
        AppDomain.CurrentDomain.AssemblyResolve += ResolveEmbeddedAssembly;
        RunDesktop();
    }

    static Assembly ResolveEmbeddedAssembly(object sender, ResolveEventArgs args)
    {
        var name = new AssemblyName(args.Name).Name;
        // Any other assembly gets null, so the runtime's normal failure applies to it.
        if (name != "Microsoft.Web.WebView2.Core" && name != "Microsoft.Web.WebView2.WinForms") return null;
        // The event comes again for an assembly already loaded from its bytes; that copy is the one
        // to use.
        var loaded = AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(assembly => assembly.GetName().Name == name);
        if (loaded != null) return loaded;
        using (var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(name + ".dll"))
        using (var output = new MemoryStream())
        {
            stream.CopyTo(output);
            return Assembly.Load(output.ToArray());
        }
    }

    /// <summary>
    /// Keeping this method out of Main means its compilation, and any assembly loads that triggers,
    /// happen only after the resolver is registered.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void RunDesktop()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        Application.Run(new DesktopWindow());
    }
}
