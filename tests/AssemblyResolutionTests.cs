using System;
using System.IO;
using System.Linq;
using System.Reflection;
using ElroTia.Max;
using Xunit;

// Private assemblies resolved from the plug-in folder.
public class AssemblyResolutionTests
{
    static readonly string Folder = Path.GetDirectoryName(typeof(AssemblyResolution).Assembly.Location);
    static readonly AssemblyName OnDisk = AssemblyName.GetAssemblyName(Path.Combine(Folder, "System.Memory.dll"));

    static AssemblyName Ask(string name, Version v, byte[] token)
    {
        var a = new AssemblyName(name) { Version = v };
        if (token != null) a.SetPublicKeyToken(token);
        return a;
    }

    // the host: its own folder is elsewhere, and it loads the plug-in from the plug-in's folder
    public sealed class Host : MarshalByRefObject
    {
        public string[] Run(string plugin, string name, bool loadFile)
        {
            // using the plug-in (here: reading its resolution log) runs its module initializer;
            // LoadFile, unlike LoadFrom, leaves the plug-in's own references to the handler
            PropertyInfo log = (loadFile ? Assembly.LoadFile(plugin) : Assembly.LoadFrom(plugin)).GetType("ElroTia.Max.AssemblyResolution")
                .GetProperty("Resolved", BindingFlags.Static | BindingFlags.NonPublic);
            log.GetValue(null);
            AppDomain.CurrentDomain.Load(name);
            return ((System.Collections.Generic.IEnumerable<string>)log.GetValue(null)).ToArray();
        }
    }

    [Fact]
    public void ModuleInitializerResolvesPrivateAssemblyFromPluginFolder()
    {
        // System.Memory through LoadFile: the handler must bind it without needing it itself
        foreach (string name in new[] { "System.Buffers", "System.Memory" })
        {
            // a plug-in folder of its own (Mono runs a module initializer once per file, in any domain)
            string hostDir = ImageTests.Tmp("host-" + name), plugin = ImageTests.Tmp("plugin-" + name);
            Directory.CreateDirectory(hostDir);
            Directory.CreateDirectory(plugin);
            File.Copy(typeof(Host).Assembly.Location, Path.Combine(hostDir, "Tests.dll"), true);
            foreach (string n in AssemblyResolution.PrivateAssemblies.Concat(new[] { "Program" }))
                if (File.Exists(Path.Combine(Folder, n + ".dll"))) File.Copy(Path.Combine(Folder, n + ".dll"), Path.Combine(plugin, n + ".dll"), true);
            AppDomain d = AppDomain.CreateDomain("host", null, new AppDomainSetup { ApplicationBase = hostDir });
            try
            {
                var host = (Host)d.CreateInstanceAndUnwrap("Tests", typeof(Host).FullName);
                var wanted = AssemblyName.GetAssemblyName(Path.Combine(Folder, name + ".dll"));
                Assert.Contains(name + " " + wanted.Version + " -> " + wanted.Version,
                    host.Run(Path.Combine(plugin, "Program.dll"), wanted.FullName, name == "System.Memory"));
            }
            finally { AppDomain.Unload(d); }
        }
    }

    [Fact]
    public void ResolveFromRules()
    {
        byte[] token = OnDisk.GetPublicKeyToken();
        Assembly found = AssemblyResolution.ResolveFrom(Folder, Ask("System.Memory", OnDisk.Version, token));
        Assert.Equal("System.Memory", found.GetName().Name);
        Assert.Null(AssemblyResolution.ResolveFrom(Folder, Ask("Program", null, null)));
        Assert.Null(AssemblyResolution.ResolveFrom(Folder, Ask("Newtonsoft.Json", null, null)));
        Assert.Null(AssemblyResolution.ResolveFrom(Folder, Ask("System.Memory", new Version(99, 0), token)));
        Assert.Null(AssemblyResolution.ResolveFrom(Folder, Ask("System.Memory", OnDisk.Version, new byte[8])));
    }
}
