using System;
using System.IO;
using System.Reflection;
using ElroTia.Max;
using Xunit;

// J14 private assemblies resolved from the plug-in folder.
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

    [Fact]
    public void ModuleInitializerResolvesPrivateAssemblyFromPluginFolder()
    {
        // touching the plug-in runs its module initializer, which hooks AssemblyResolve
        Assert.Contains("System.Memory", AssemblyResolution.PrivateAssemblies);
        var older = new Version(OnDisk.Version.Major, OnDisk.Version.Minor, 0, 0);
        Assembly a = AppDomain.CurrentDomain.Load(Ask("System.Memory", older, OnDisk.GetPublicKeyToken()));
        Assert.Equal(OnDisk.Version, a.GetName().Version);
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
