using System;
using System.IO;
using System.Reflection;
using System.Reflection.Emit;
using BurnEngine;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Xunit;

namespace PCCWPFPayload.Tests
{
    // Burn (the stand-in engine) loads PCCWPFCustomBootstrapper from this folder through BootstrapperCore.config and
    // its [BootstrapperApplication] attribute, then calls OnStartup, which runs Run on the "UIThread".
    public class BootstrapperTests : IDisposable
    {
        /// <summary>
        /// The failing cases pass these texts as InlineData, and the test expects each to appear
        /// exactly after "Log Error: ", so any change in wording must be made here too.
        /// </summary>
        private const string UserMessage = "PrizmDoc Server requires a valid service user name and password in order to install.";
        private const string PathMessage = "PrizmDoc Server cannot be installed to a path containing spaces. Please install PrizmDoc Server to a path without spaces.";
        private const string AdminMessage = "PrizmDoc Server requires administrator privileges in order to install.";
        private const string DotNetMessage = "PrizmDoc requires .NET Runtime 10 (recommended) or .NET Runtime 8 to be installed.";

        private static string BaFolder => AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Captured when the test object is built, before Machine changes the process-wide current
        /// directory, so Dispose can put it back.
        /// </summary>
        private readonly string home = Environment.CurrentDirectory;
        /// <summary>
        /// Stays null until Machine runs, so Dispose deletes nothing for a test that never built a
        /// machine.
        /// </summary>
        private string drive;

        // The bundle's variables as Bundle.wxs defines them, on a machine with .NET 8 (or none) under C:\Program Files\dotnet.
        // Mono reads a Windows path as one file name in the current directory, so the machine's C:\ is a fresh current directory.
        private StandInEngine Machine(bool dotnet = true, string serviceUser = "LocalSystem", string installFolder = @"C:\Prizm", string ignorePathSpaces = "", string elevated = "1")
        {
            // The GUID in "N" format is 32 hex digits with no dashes, which gives each test its
            // own folder.
            drive = Path.Combine(Path.GetTempPath(), "bundle-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(drive);
            Environment.CurrentDirectory = drive;
            if (dotnet)
            {
                Directory.CreateDirectory(Path.Combine(@"C:\Program Files\dotnet\shared\Microsoft.NETCore.App", "8.0.11"));
                var runtime = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("dotnet"), AssemblyBuilderAccess.Save, drive);
                runtime.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor(new[] { typeof(string) }), new object[] { "8.0.11.0" }));
                // The module file name matches the name given to Save, so the single module is
                // written to that path.
                runtime.DefineDynamicModule("dotnet", @"C:\Program Files\dotnet\dotnet.exe");
                runtime.DefineVersionInfoResource();
                runtime.Save(@"C:\Program Files\dotnet\dotnet.exe");
            }
            var engine = new StandInEngine();
            // These start empty so the application finds them defined; the interactive test also
            // expects ConditionFailureMessage to still be "" afterwards.
            foreach (var name in new[] { "ServicePassword", "ConditionFailureMessage", "DotNetMissingMessage", "UpgradeFailureMessage", "WixBundleName" })
                engine.Variables[name] = "";
            engine.Variables["ServiceUser"] = serviceUser;
            engine.Variables["InstallFolder"] = installFolder;
            engine.Variables["IgnorePathSpaces"] = ignorePathSpaces;
            // "1" marks the bundle as elevated, and "0" triggers the AdminMessage case.
            engine.Variables["WixBundleElevated"] = elevated;
            return engine;
        }

        public void Dispose()
        {
            Environment.CurrentDirectory = home;
            // The delete is recursive because the folder holds the dotnet tree and the saved
            // assembly.
            if (drive != null) Directory.Delete(drive, true);
        }

        [Fact]
        public void SilentInstallPlansThenAppliesAndQuitsWithTheApplyResult()
        {
            var engine = Machine();
            // With Display.None nothing waits for a window, so the application must plan by itself
            // after all conditions pass.
            var ba = engine.Start(BaFolder, LaunchAction.Install, Display.None);
            Assert.Equal("Plan Install", engine.WaitFor("Plan"));
            Assert.Contains("Log Verbose: All environment conditions met.", engine.Calls);
            Assert.Contains("Detect", engine.Calls);
            // The test expects a silent install to set NoStart to "1" before planning.
            Assert.Equal("1", engine.Variables["NoStart"]);

            // A zero plan status counts as success and must lead to Apply.
            ba.OnPlanComplete(0);
            Assert.Equal("Apply", engine.WaitFor("Apply"));

            ba.OnApplyComplete(0, ApplyRestart.None);
            Assert.Equal("Quit 0", engine.WaitFor("Quit"));
            // The test expects this failing apply status to be reported as Quit 1603.
            ba.OnApplyComplete(unchecked((int)0x80070643), ApplyRestart.None);
            Assert.Equal("Quit 1603", engine.WaitFor("Quit"));
        }

        [Fact]
        public void FailedPlanIsNotApplied()
        {
            var engine = Machine();
            var ba = engine.Start(BaFolder, LaunchAction.Install, Display.Passive);
            engine.WaitFor("Plan");
            // The nonzero plan status must stop the application before any Apply call.
            ba.OnPlanComplete(unchecked((int)0x80070643));
            Assert.DoesNotContain("Apply", engine.Calls);
        }

        /// <summary>
        /// Each row breaks one condition and keeps the rest fit: a local account with an empty
        /// ServicePassword, a folder with spaces when IgnorePathSpaces is empty, WixBundleElevated
        /// "0", or no .NET runtime.
        /// </summary>
        [Theory]
        [InlineData("{machine}\\prizmservice", @"C:\Prizm", "", "1", true, UserMessage)]
        [InlineData("LocalSystem", @"C:\Program Files\Prizm", "", "1", true, PathMessage)]
        [InlineData("LocalSystem", @"C:\Prizm", "", "0", true, AdminMessage)]
        [InlineData("LocalSystem", @"C:\Prizm", "", "1", false, DotNetMessage)]
        public void SilentInstallOnAnUnfitMachineQuits1603WithTheReason(string serviceUser, string installFolder, string ignorePathSpaces, string elevated, bool dotnet, string message)
        {
            // {machine} becomes this computer's name, so the row's user is a local account rather
            // than LocalSystem.
            var engine = Machine(dotnet, serviceUser.Replace("{machine}", Environment.MachineName), installFolder, ignorePathSpaces, elevated);
            engine.Start(BaFolder, LaunchAction.Install, Display.None);
            Assert.Equal("Quit 1603", engine.WaitFor("Quit"));
            Assert.Contains("Log Error: " + message, engine.Calls);
            // A missing Detect call shows that the conditions are checked first and that a failure
            // ends the run before detection.
            Assert.DoesNotContain("Detect", engine.Calls);
        }

        [Fact]
        public void SilentInstallMayIgnoreSpacesInTheFolder()
        {
            // With IgnorePathSpaces "1", the same spaced folder that fails the PathMessage row is
            // accepted.
            var engine = Machine(installFolder: @"C:\Program Files\Prizm", ignorePathSpaces: "1");
            engine.Start(BaFolder, LaunchAction.Install, Display.None);
            Assert.Equal("Plan Install", engine.WaitFor("Plan"));
        }

        [Theory]
        [InlineData(LaunchAction.Uninstall, ResumeType.None)]
        [InlineData(LaunchAction.Install, ResumeType.Arp)]
        public void SilentUninstallSkipsTheInstallChecksAndPlansUninstall(LaunchAction action, ResumeType resume)
        {
            // A domain user with no password and a folder with spaces would both fail an install,
            // so reaching Plan Uninstall shows these checks are skipped. This holds for a plain
            // Uninstall and for an Install resumed with ResumeType.Arp.
            var engine = Machine(serviceUser: "DOMAIN\\prizmservice", installFolder: @"C:\Program Files\Prizm");
            engine.Start(BaFolder, action, Display.None, resume);
            Assert.Equal("Plan Uninstall", engine.WaitFor("Plan"));
            Assert.Equal("1", engine.Variables["AllowUninstall"]);
        }

        [Fact]
        public void InteractiveStartDetectsAndLeavesThePlanToTheWindow()
        {
            // These values would fail a silent install, yet the interactive start still calls
            // Detect and sets no ConditionFailureMessage.
            var engine = Machine(serviceUser: "DOMAIN\\prizmservice", installFolder: @"C:\Program Files\Prizm");
            engine.Start(BaFolder, LaunchAction.Install, Display.Full);
            engine.WaitFor("Detect");
            engine.WaitFor("Quit"); // here WPFBootstrapper cannot show its window (no WPF on Mono)
            Assert.DoesNotContain(engine.Calls, c => c.StartsWith("Plan"));
            Assert.Equal("", engine.Variables["ConditionFailureMessage"]);
        }
    }
}
