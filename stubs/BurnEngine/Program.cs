// Stands in for the WiX Burn engine's program (the bundle's exe): it reads Burn's command line (the action and display
// switches; Name=Value sets a string variable), hosts the bootstrapper application found in the folder given first,
// answers Detect, Plan and Apply with their completion callbacks (the stand-in has no packages, so they complete with
// success), prints each engine call it receives and exits with the code the bootstrapper quits with.
using System;
using System.IO;
using System.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BurnEngine
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            var engine = new StandInEngine();
            var action = LaunchAction.Install;
            var display = Display.Full;
            bool usage = args.Length == 0;
            for (int i = 1; i < args.Length; i++)
            {
                int equals = args[i].IndexOf('=');
                if (equals > 0) engine.Variables[args[i].Substring(0, equals)] = args[i].Substring(equals + 1);
                else if (args[i] == "-quiet") display = Display.None;
                else if (args[i] == "-passive") display = Display.Passive;
                else if (args[i] == "-uninstall") action = LaunchAction.Uninstall;
                else if (args[i] == "-repair") action = LaunchAction.Repair;
                else usage = true;
            }
            if (usage)
            {
                Console.Error.WriteLine("Usage: BurnEngine.exe <bootstrapper folder> [-quiet|-passive] [-uninstall|-repair] [Name=Value ...]");
                return 87;
            }

            var ba = engine.Start(Path.GetFullPath(args[0]), action, display);
            while (true)
            {
                string call = engine.WaitFor("", Timeout.Infinite);
                Console.WriteLine(call);
                if (call == "Detect") ba.OnDetectComplete(0);
                else if (call.StartsWith("Plan ", StringComparison.Ordinal)) ba.OnPlanComplete(0);
                else if (call == "Apply") ba.OnApplyComplete(0, ApplyRestart.None);
                else if (call.StartsWith("Quit ", StringComparison.Ordinal)) return int.Parse(call.Substring(5));
            }
        }
    }
}
