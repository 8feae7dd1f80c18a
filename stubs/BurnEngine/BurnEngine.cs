// Stands in for the WiX Burn engine, the native host of a managed bootstrapper application. Start loads the
// bootstrapper as Burn's managed host does: an AppDomain configured by the BA folder's BootstrapperCore.config, whose
// BootstrapperApplicationFactory creates the class named by the [BootstrapperApplication] attribute and hands it the
// engine and the command; then OnStartup. Windows keeps System.DirectoryServices.AccountManagement in its GAC; Mono
// lacks it, so the domain is given the stand-in that sits beside the engine. The engine holds the bundle's string
// variables and records what the bootstrapper asks of it (Detect, Plan, Apply, Log, Quit); the caller plays the
// engine's callbacks (OnPlanComplete...).
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

namespace BurnEngine
{
    public sealed class StandInEngine : MarshalByRefObject, IBootstrapperEngine
    {
        private const int E_NOTFOUND = unchecked((int)0x80070490);
        private const int E_MOREDATA = unchecked((int)0x800700EA);

        public readonly ConcurrentDictionary<string, string> Variables = new ConcurrentDictionary<string, string>();
        public readonly List<string> Calls = new List<string>();
        private readonly BlockingCollection<string> pending = new BlockingCollection<string>();

        public IBootstrapperApplication Start(string baFolder, LaunchAction action, Display display, ResumeType resume = ResumeType.None)
        {
            var setup = new AppDomainSetup { ApplicationBase = baFolder, ConfigurationFile = Path.Combine(baFolder, "BootstrapperCore.config") };
            var domain = AppDomain.CreateDomain("BootstrapperApplication", null, setup);
            var engineFolder = Path.GetDirectoryName(typeof(StandInEngine).Assembly.Location);
            domain.Load(AssemblyName.GetAssemblyName(Path.Combine(engineFolder, "System.DirectoryServices.AccountManagement.dll")));
            var factory = (IBootstrapperApplicationFactory)domain.CreateInstanceAndUnwrap(typeof(BootstrapperApplicationFactory).Assembly.FullName, typeof(BootstrapperApplicationFactory).FullName);
            object command = new Command();
            typeof(Command).GetField("action", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(command, action);
            typeof(Command).GetField("display", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(command, display);
            typeof(Command).GetField("resume", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).SetValue(command, resume);
            var unboxed = (Command)command;
            var ba = factory.Create(this, ref unboxed);
            ba.OnStartup();
            return ba;
        }

        // Waits until the bootstrapper has asked for a call starting with `prefix`; returns that call.
        public string WaitFor(string prefix, int timeoutMs = 30000)
        {
            string call;
            while (pending.TryTake(out call, timeoutMs))
            {
                if (call.StartsWith(prefix, StringComparison.Ordinal)) return call;
            }
            throw new TimeoutException("The bootstrapper did not call " + prefix + "; calls: " + string.Join(" | ", Calls));
        }

        private void Record(string call)
        {
            lock (Calls) Calls.Add(call);
            pending.Add(call);
        }

        public int GetVariableString(string wzVariable, IntPtr wzValue, ref int pcchValue)
        {
            string value;
            if (!Variables.TryGetValue(wzVariable, out value)) return E_NOTFOUND;
            if (wzValue == IntPtr.Zero || pcchValue <= value.Length)
            {
                pcchValue = value.Length + 1;
                return E_MOREDATA;
            }
            var chars = (value + "\0").ToCharArray();
            Marshal.Copy(chars, 0, wzValue, chars.Length);
            pcchValue = value.Length;
            return 0;
        }

        public void SetVariableString(string wzVariable, IntPtr wzValue)
        {
            Variables[wzVariable] = Marshal.PtrToStringUni(wzValue);
        }

        /// <summary>
        /// A condition is looked up here as a single variable name and is true only if that
        /// variable exists and is neither "" nor "0", for example "Foo" with Foo=0 gives false,
        /// whereas Burn evaluates a full condition expression with operators and comparisons.
        /// </summary>
        public void EvaluateCondition(string wzCondition, out bool pf)
        {
            string value;
            pf = Variables.TryGetValue(wzCondition, out value) && value != "" && value != "0";
        }

        /// <summary>
        /// Detect, Plan, Apply and Quit are only recorded, and nothing here calls the bootstrapper
        /// back, whereas Burn does the work itself, raises OnDetectComplete, OnPlanComplete and
        /// OnApplyComplete, and ends with the Quit exit code; a caller of this engine must play
        /// those callbacks.
        /// </summary>
        public void Log(LogLevel level, string wzMessage) { Record("Log " + level + ": " + wzMessage); }
        public void Detect(IntPtr hwndParent) { Record("Detect"); }
        public void Plan(LaunchAction action) { Record("Plan " + action); }
        public void Apply(IntPtr hwndParent) { Record("Apply"); }
        public void Quit(int dwExitCode) { Record("Quit " + dwExitCode); }

        public override object InitializeLifetimeService() { return null; }

        /// <summary>
        /// The members from here on throw NotImplementedException, where Burn carries them out, for
        /// example FormatString expanding [Variable] references.
        /// </summary>
        public void GetPackageCount(out int pcPackages) { throw new NotImplementedException(); }
        public int GetVariableNumeric(string wzVariable, out long pllValue) { throw new NotImplementedException(); }
        public int GetVariableVersion(string wzVariable, out long pqwValue) { throw new NotImplementedException(); }
        public int FormatString(string wzIn, StringBuilder wzOut, ref int pcchOut) { throw new NotImplementedException(); }
        public int EscapeString(string wzIn, StringBuilder wzOut, ref int pcchOut) { throw new NotImplementedException(); }
        public void SendEmbeddedError(int dwErrorCode, string wzMessage, int dwUIHint, out int pnResult) { throw new NotImplementedException(); }
        public void SendEmbeddedProgress(int dwProgressPercentage, int dwOverallProgressPercentage, out int pnResult) { throw new NotImplementedException(); }
        public void SetUpdate(string wzLocalSource, string wzDownloadSource, long qwValue, UpdateHashType hashType, byte[] rgbHash, int cbHash) { throw new NotImplementedException(); }
        public void SetLocalSource(string wzPackageOrContainerId, string wzPayloadId, string wzPath) { throw new NotImplementedException(); }
        public void SetDownloadSource(string wzPackageOrContainerId, string wzPayloadId, string wzUrl, string wzUser, string wzPassword) { throw new NotImplementedException(); }
        public void SetVariableNumeric(string wzVariable, long llValue) { throw new NotImplementedException(); }
        public void SetVariableVersion(string wzVariable, long qwValue) { throw new NotImplementedException(); }
        public void CloseSplashScreen() { throw new NotImplementedException(); }
        public int Elevate(IntPtr hwndParent) { throw new NotImplementedException(); }
        public void LaunchApprovedExe(IntPtr hwndParent, string wzApprovedExeForElevationId, string wzArguments, int dwWaitForInputIdleTimeout) { throw new NotImplementedException(); }
    }
}
