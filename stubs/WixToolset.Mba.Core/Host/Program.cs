// Example host for the WiX stand-in: does what Burn does to start a managed BA -- finds the factory
// through the BA assembly's BootstrapperApplicationFactory attribute, creates it, hands it the
// stand-in engine and runs the BA. Runs only on Windows (WPF).
using System;
using System.Collections.Generic;
using System.Reflection;
using WixToolset.Mba.Core;

internal static class Program
{
    [STAThread]
    private static int Main()
    {
        var attribute = Assembly.Load("MelnoNia.Bundle.BA").GetCustomAttribute<BootstrapperApplicationFactoryAttribute>();
        var factory = (BaseBootstrapperApplicationFactory)Activator.CreateInstance(attribute.BootstrapperApplicationFactoryType);
        var engine = new StandInEngine(LaunchAction.Install, Display.Full,
            new Dictionary<string, string> { { "WixBundleVersion", "1.0.0.0" } },
            new Dictionary<string, PackageState> { { "MelnoNiaMsi", PackageState.Absent } });
        return engine.Run(factory);
    }
}
