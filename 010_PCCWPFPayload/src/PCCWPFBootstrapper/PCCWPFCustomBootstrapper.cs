/*
 * Customizes a WiX Burn bootstrapper so the bundle can run headless or fall back to the base WPF
 * interface. Run copies Name=Value command-line arguments into existing engine variables, records
 * environment failures and looks up an earlier bundle's cache key in the uninstall registry. On
 * the silent path it then quits with 1603, starts that bundle's uninstaller and plans only when it
 * exits, or plans at once. Plan completion stops two services and applies, execution start cancels
 * when a cached MSI would replace a newer installed file, and apply completion restarts services
 * or quits. Engine string variables such as ConditionFailureMessage carry results between these
 * steps.
 */
using System;
using System.DirectoryServices.AccountManagement;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Microsoft.Win32;
using System.Linq;
using System.ServiceProcess;
using System.Text;
using System.Xml.Linq;
using Microsoft.Deployment.WindowsInstaller;
using System.IO;
using System.Diagnostics;
using Tulpep.ActiveDirectoryObjectPicker;
using WixWPF;

namespace PCCWPFBootstrapper
{
    public class PCCWPFCustomBootstrapper : WPFBootstrapper
    {
        /// <summary>
        /// checkEnvironment stores at most one of these messages in ConditionFailureMessage: the
        /// first check that fails in its else-if chain wins.
        /// </summary>
        private const string product = "PrizmDoc Server";
        private const string cpuArchFailureCheckMessage = "PrizmDoc Server cannot run on a 32-bit version of Windows. Please install this product on a 64-bit operating system.";
        private const string pdcFailureCheckMessage = "PrizmDoc Server cannot run alongside Prizm Document Converter. Please uninstall Prizm Document Converter, or install this product on a different machine.";
        private const string administratorFailureCheckMessage = "PrizmDoc Server requires administrator privileges in order to install.";
        private const string userFailureCheckMessage = "PrizmDoc Server requires a valid service user name and password in order to install.";
        private const string pathFailureCheckMessage = "PrizmDoc Server cannot be installed to a path containing spaces. Please install PrizmDoc Server to a path without spaces.";

        /// <summary>
        /// True for passive or no display; set in Run and read by checkEnvironment and
        /// OnApplyComplete to choose the headless behavior.
        /// </summary>
        private bool isSilent;
        /// <summary>
        /// Set by OnDetectRelatedBundle; OnApplyComplete restarts services only when it is true and
        /// the run is interactive.
        /// </summary>
        private bool isUpgrade;
        /// <summary>
        /// Static so the static UninstallLegacyPCCBundle can read it; Run assigns it from
        /// checkInstalled before that call, and it becomes null when no entry matched or the entry
        /// lacks the value.
        /// </summary>
        private static string bundleProviderKey = string.Empty;

        /// <summary>
        /// Splits each argument at its first '=' and writes the remainder into the engine string
        /// variable of that name, but only if that variable already exists; unknown names are
        /// logged as errors and arguments without '=' (such as switches) are skipped. For example
        /// InstallFolder=D:\a=b sets InstallFolder to D:\a=b. Run calls this before
        /// checkEnvironment so the checks see command-line values.
        /// </summary>
        private void setEngineVariables()
        {
            string[] args = Command.GetCommandLineArgs();
            foreach (string arg in args)
            {
                int equalPos = arg.IndexOf("=", StringComparison.OrdinalIgnoreCase);

                if (equalPos >= 0)
                {
                    string name = arg.Substring(0, equalPos);

                    if (Engine.StringVariables.Contains(name))
                    {
                        Engine.StringVariables[name] = arg.Substring(equalPos + 1);
                    }

                    else
                    {
                        Engine.Log(LogLevel.Error, "Unrecognized command line parameter: " + name);
                    }
                }
            }
        }

        /// <summary>
        /// Scans the 64-bit uninstall key, then the WOW6432Node one, for the first subkey whose
        /// subkeyName value equals subkeyValueToFind under case-sensitive ordinal comparison. On a
        /// match it sets isInstalled and, if subkeyValueToRetrieve is given, reads that value as a
        /// string; with no match the result keeps its defaults, false and null. Run uses it with
        /// BundleUpgradeCode to fetch BundleProviderKey, checkEnvironment with DisplayName.
        /// </summary>
        private InstallationInfo checkInstalled(string subkeyName, string subkeyValueToFind, string subkeyValueToRetrieve = "")
        {
            var result = new InstallationInfo();
            // Asking for the 64-bit view explicitly means a 32-bit host process still reads the
            // native uninstall key instead of being redirected.
            RegistryKey localKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

            var softwareRegPath1 = "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
            RegistryKey rk = localKey.OpenSubKey(softwareRegPath1);

            if (rk != null)
            {
                var subKeyNames = rk.GetSubKeyNames();
                // Subkeys lacking subkeyName return null from GetValue and are passed over.
                foreach (var subkey in subKeyNames.Select(keyName => rk.OpenSubKey(keyName)))
                {
                    var value = subkey.GetValue(subkeyName);
                    if (value != null)
                    {
                        String stringValue;
                        var kind = subkey.GetValueKind(subkeyName);
                        if (kind == RegistryValueKind.MultiString)
                        {
                            stringValue = ((string[])value)[0]; // Only one string is allowed
                        }
                        else
                        {
                            stringValue = (String) value;
                        }

                        if (stringValue == subkeyValueToFind)
                        {
                            if (!String.IsNullOrEmpty(subkeyValueToRetrieve))
                            {
                                result.subkeyValue = (string)subkey.GetValue(subkeyValueToRetrieve);
                            }
                            result.isInstalled = true;
                            return result;
                        }
                    }
                }
                rk.Close();
            }

            // Same scan over the 32-bit uninstall view, reached only when the 64-bit view had no
            // match.
            var softwareRegPath2 = "SOFTWARE\\Wow6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall";
            rk = localKey.OpenSubKey(softwareRegPath2);

            if (rk != null)
            {
                var subKeyNames = rk.GetSubKeyNames();
                foreach (var subkey in subKeyNames.Select(keyName => rk.OpenSubKey(keyName)))
                {
                    var value = subkey.GetValue(subkeyName);
                    if (value != null)
                    {
                        String stringValue;
                        var kind = subkey.GetValueKind(subkeyName);
                        if (kind == RegistryValueKind.MultiString)
                        {
                            stringValue = ((string[])value)[0]; // Only one string is allowed
                        }
                        else
                        {
                            stringValue = (String)value;
                        }

                        if (stringValue == subkeyValueToFind)
                        {
                            if (!String.IsNullOrEmpty(subkeyValueToRetrieve))
                            {
                                result.subkeyValue = (String)subkey.GetValue(subkeyValueToRetrieve);
                            }
                            result.isInstalled = true;
                            return result;
                        }
                    }
                }
                rk.Close();
            }

            return result;
        }



        /// <summary>
        /// Checks run in a fixed order: 64-bit OS, then no entry named as the conflicting product;
        /// for silent runs only, elevation, then the service account and install path, both skipped
        /// on uninstall. The .NET runtime is looked for only when none of these failed and the
        /// action is not uninstall. The method only writes engine variables; failOnEnvironmentError
        /// acts on them.
        /// </summary>
        private void checkEnvironment(LaunchAction launchAction)
        {
            string failureReason = "";
            if (!Environment.Is64BitOperatingSystem)
            {
                failureReason = cpuArchFailureCheckMessage;
            }
            else if (checkInstalled("DisplayName", "Prizm Document Converter").isInstalled == true)
            {
                failureReason = pdcFailureCheckMessage;
            }
            else if (isSilent && !Engine.EvaluateCondition("WixBundleElevated"))
            {
                failureReason = administratorFailureCheckMessage;
            }
            else if (isSilent && launchAction != LaunchAction.Uninstall && Engine.StringVariables["ServiceUser"] != "LocalSystem" && !ValidateUser(Engine.StringVariables["ServiceUser"], Engine.StringVariables["ServicePassword"]))
            {
                failureReason = userFailureCheckMessage;
            }
            else if (isSilent && launchAction != LaunchAction.Uninstall && !ValidateInstallFolder(Engine.StringVariables["InstallFolder"], Engine.StringVariables["IgnorePathSpaces"]))
            {
                failureReason = pathFailureCheckMessage;
            }
            else if (launchAction != LaunchAction.Uninstall)
            {
                // Fixed paths under C:\Program Files are probed, so only a runtime in that default
                // location satisfies the check.
                string dotnetSharedPath = @"C:\Program Files\dotnet\shared\Microsoft.NETCore.App";
                string dotnetRuntimePath = @"C:\Program Files\dotnet\dotnet.exe";

                if (Directory.Exists(dotnetSharedPath) && File.Exists(dotnetRuntimePath))
                {
                    var fvi = FileVersionInfo.GetVersionInfo(dotnetRuntimePath);
                    // Both a host at version 8 or later and an 8.* or 10.* shared framework folder
                    // are needed; for example host 9.0 with an 8.0.x folder passes, while host 8.0
                    // with only 9.0.x folders fails.
                    if (fvi.FileMajorPart >= 8)
                    {
                        var versionFolders8 = Directory.GetDirectories(dotnetSharedPath, "8.*");
                        var versionFolders10 = Directory.GetDirectories(dotnetSharedPath, "10.*");
                        if (versionFolders8.Length > 0 || versionFolders10.Length > 0)
                        {
                            // Returning here also skips the final assignment, so
                            // ConditionFailureMessage keeps whatever value it already held.
                            return;
                        }
                    }
                }
                // failureReason is always empty in this branch, so the next line clears
                // ConditionFailureMessage and this message is what failOnEnvironmentError finds.
                Engine.StringVariables["DotNetMissingMessage"] = @"PrizmDoc requires .NET Runtime 10 (recommended) or .NET Runtime 8 to be installed.";
            }
            Engine.StringVariables["ConditionFailureMessage"] = failureReason;
        }



        /// <summary>
        /// ConditionFailureMessage takes priority over DotNetMissingMessage; if either is non-empty
        /// it is logged, the engine is asked to quit with 1603 and true tells Run to stop. Only the
        /// silent branch of Run calls this.
        /// </summary>
        private bool failOnEnvironmentError()
        {
            string errorMessage = Engine.StringVariables["ConditionFailureMessage"];

            if (String.IsNullOrEmpty(errorMessage))
            {
                errorMessage = Engine.StringVariables["DotNetMissingMessage"];
            }

            if (!String.IsNullOrEmpty(errorMessage))
            {
                Engine.Log(LogLevel.Error, errorMessage);
                Engine.Quit(1603);
                return true;
            }

            Engine.Log(LogLevel.Verbose, "All environment conditions met.");
            return false;
        }

        protected override void Run()
        {
            // Becomes Uninstall for an uninstall command or an Add/Remove Programs resume; Repair
            // is chosen later, on the silent path only.
            var launchAction = LaunchAction.Install;

            if (Command.Display == Display.Passive || Command.Display == Display.None)
            {
                isSilent = true;
            }

            if (Command.Action == LaunchAction.Uninstall || Command.Resume == ResumeType.Arp)
            {
                launchAction = LaunchAction.Uninstall;
                Engine.StringVariables["AllowUninstall"] = "1";
            }

            setEngineVariables();
            checkEnvironment(launchAction);

            // Finds an earlier bundle registered under this upgrade code and keeps its
            // BundleProviderKey, the Package Cache folder name UninstallLegacyPCCBundle builds its
            // path from.
            var result = checkInstalled("BundleUpgradeCode", "{70F26901-CB66-4009-B4EB-C67FCDEC5C5D}", "BundleProviderKey");
            bundleProviderKey = result.subkeyValue;

            // Silent runs drive detect and plan from here; interactive runs hand control to the
            // base WPF bootstrapper.
            if (isSilent)
            {
                if (failOnEnvironmentError())
                {
                    return;
                }
                else
                {
                    if (Command.Action == LaunchAction.Repair)
                    {
                        launchAction = LaunchAction.Repair;
                    }

                    Engine.StringVariables["NoStart"] = "1";
                    Engine.StringVariables["ShowLicenseUtility"] = "";
                }

                Engine.Detect();

                // When the uninstaller starts, planning is deferred: process_Exited calls
                // Plan(Install) once that process ends, so Run must return without planning here.
                if (launchAction == LaunchAction.Install)
                {
                    bool uninstallStarted = UninstallLegacyPCCBundle(process_Exited, this);
                    if (uninstallStarted)
                    {
                        return;
                    }
                }

                // Abort the installation if initial uninstall was not successful
                if (!String.IsNullOrEmpty(Engine.StringVariables["UpgradeFailureMessage"]))
                {
                    // Reached when starting the uninstaller failed; no plan is made and Quit is
                    // not called here.
                    return;
                }

                // The plan's completion lands in OnPlanComplete, which applies it.
                Engine.Plan(launchAction);
            }

            else
            {
                base.Run();
            }
        }

        /// <summary>
        /// Runs the earlier bundle's cached executable through cmd /C with the runas verb, passing
        /// LocalSystem as service user plus the -s and -u switches. It acts only when
        /// bundleProviderKey is non-empty and holds no double quote or percent sign, characters
        /// that would end the quoted argument or trigger cmd variable expansion. Returns true once
        /// the process has started, so the caller waits for onExited; returns false when there is
        /// nothing to run or Start threw, the latter also setting UpgradeFailureMessage, which
        /// makes Run skip planning.
        /// </summary>
        public static bool UninstallLegacyPCCBundle(EventHandler onExited, WPFBootstrapper bootstrapper)
        {
            if (!String.IsNullOrEmpty(bundleProviderKey) && bundleProviderKey.IndexOfAny(new[] { '"', '%' }) < 0)
            {
                // A key {K} yields CommonApplicationData\Package Cache\{K}\ followed by the
                // executable name.
                string uninstallCommand = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + "\\Package Cache\\" + bundleProviderKey + "\\PrizmContentConnect.exe";

                var uninstallBundle = new Process();
                var processInfo = new ProcessStartInfo();

                processInfo.CreateNoWindow = false;
                processInfo.WindowStyle = ProcessWindowStyle.Hidden;
                processInfo.FileName = "cmd.exe";
                processInfo.Verb = "runas";
                processInfo.Arguments = "/C \"" + uninstallCommand + "\" ServiceUser=LocalSystem -s -u";

                // Without EnableRaisingEvents the Exited event is never raised, so the deferred
                // Plan call would never happen.
                uninstallBundle.EnableRaisingEvents = true;
                if (onExited != null)
                {
                    uninstallBundle.Exited += onExited;
                }
                uninstallBundle.StartInfo = processInfo;

                try
                {
                    uninstallBundle.Start();
                }
                catch (Exception)
                {
                    // Any exception from Start, such as a declined elevation prompt, is reported
                    // with this one message.
                    string message = "You did not grant the elevated privileges required to uninstall Prizm Content Connect before installing PrizmDoc Server.";
                    bootstrapper.Engine.Log(LogLevel.Error, message);
                    bootstrapper.Engine.StringVariables["UpgradeFailureMessage"] = message;
                    return false;
                }

                return true;
            }
            return false;
        }

        /// <summary>
        /// Returns true only when the credentials validate; an empty name or any exception, for
        /// example from an unreachable domain, yields false. A name starting with the machine name,
        /// compared case-insensitively, has that prefix and one separator character removed and is
        /// checked against local accounts, so on HOST the name HOST\svc becomes svc. Any other name
        /// goes through NameTranslator.TranslateDownLevelToUpn and is checked against the domain.
        /// </summary>
        public static bool ValidateUser(String username, String password)
        {
            bool result = false;
            if (username != "")
            {
                try
                {
                    if (username.ToLower().StartsWith(Environment.MachineName.ToLower()))
                    {
                        using (PrincipalContext pc = new PrincipalContext(ContextType.Machine))
                        {
                            username = username.Substring(Environment.MachineName.Length + 1);
                            result = pc.ValidateCredentials(username, password);
                        }
                    }
                    else
                    {
                        using (PrincipalContext pc = new PrincipalContext(ContextType.Domain))
                        {
                            result = pc.ValidateCredentials(NameTranslator.TranslateDownLevelToUpn(username), password);
                        }
                    }
                }
                catch (Exception)
                {
                    //Domain isn't ready and it just broke. Load anyway.
                }
            }
            return result;
        }

        /// <summary>
        /// Rejects a folder containing a space unless ignorePathSpaces is exactly "1"; C:\Program
        /// Files\X fails with null or "0" and passes with "1".
        /// </summary>
        public static bool ValidateInstallFolder(string installFolder, string ignorePathSpaces = null)
        {
            if (ignorePathSpaces != "1" && installFolder.Contains(" "))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stops a service only if it is listed and reports CanStop, waits up to 60 seconds for
        /// Stopped and logs the outcome. A missing service returns quietly and exceptions are
        /// logged, not thrown, so OnPlanComplete always goes on to Apply.
        /// </summary>
        private void StopService(string serviceName, int timeout = 60000)
        {
            try
            {
                ServiceController[] scServices = ServiceController.GetServices();
                // Listing services first avoids building a controller for a name that does not
                // exist, whose status read would throw.
                var service = scServices.FirstOrDefault(s => s.ServiceName == serviceName);
                if (service == null)
                {
                    return;
                }
                else
                {
                    var serviceController = new ServiceController(serviceName);
                    if (serviceController.CanStop)
                    {
                        Engine.Log(LogLevel.Standard, "Stopping Service '" + serviceName + "'...");
                        serviceController.Stop();
                        serviceController.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromMilliseconds(60000));
                        if (serviceController.Status == ServiceControllerStatus.Stopped)
                        {
                            Engine.Log(LogLevel.Standard, "Stopped Service '" + serviceName + "'.");
                        }
                        else
                        {
                            Engine.Log(LogLevel.Error, "Failed to stop service within timeout'" + serviceName + "'.");
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Engine.Log(LogLevel.Error, "Exception stopping service '" + serviceName + "'.\n" + exc.ToString());
            }
        }

        /// <summary>
        /// Starts a listed service only when it is Stopped, so running or pending services are left
        /// alone, then waits up to timeout milliseconds (six minutes by default) for Running;
        /// failures are logged, not thrown.
        /// </summary>
        private void StartService(string serviceName, int timeout = 360000)
        {
            try
            {
                ServiceController[] scServices = ServiceController.GetServices();
                var service = scServices.FirstOrDefault(s => s.ServiceName == serviceName);
                if (service == null)
                {
                    return;
                }
                else
                {
                    var serviceController = new ServiceController(serviceName);
                    if (serviceController.Status == ServiceControllerStatus.Stopped)
                    {
                        Engine.Log(LogLevel.Standard, "Starting Service '" + serviceName + "'...");
                        serviceController.Start();
                        serviceController.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromMilliseconds(timeout));
                        if (serviceController.Status == ServiceControllerStatus.Running)
                        {
                            Engine.Log(LogLevel.Standard, "Started Service '" + serviceName + "'.");
                        }
                        else
                        {
                            Engine.Log(LogLevel.Error, "Failed to start service within timeout'" + serviceName + "'.");
                        }
                    }
                }
            }
            catch (Exception exc)
            {
                Engine.Log(LogLevel.Error, "Exception starting service '" + serviceName + "'.\n" + exc.ToString());
            }
        }

        /// <summary>
        /// Finds cached copies of this bundle's MSI packages through the
        /// BootstrapperApplicationData.xml beside the bootstrapper assembly. Each
        /// WixPackageProperties element of PackageType Msi gives its ProductCode, or Id when that
        /// is absent, and Package Cache folders named that key plus v and anything are searched,
        /// for example {K}v1.2.0. Per package only the first such folder holding an .msi is
        /// evaluated. A missing data file or cache folder means nothing is checked, and exceptions
        /// from the evaluation propagate to OnExecuteBegin.
        /// </summary>
        private void checkForFileDowngrades()
        {
            string assemblyDirectoryName = Path.GetDirectoryName(this.GetType().Assembly.Location);
            string wixBundlePath = Path.Combine(assemblyDirectoryName, "BootstrapperApplicationData.xml");

            if (!File.Exists(wixBundlePath))
            {
                return;
            }

            var xmlDoc = XDocument.Load(wixBundlePath);

            var msiPackages = xmlDoc.Descendants()
                .Where(e => e.Name.LocalName == "WixPackageProperties");

            foreach (var packageElement in msiPackages)
            {
                var packageTypeAttr = packageElement.Attribute("PackageType");
                if (packageTypeAttr == null || packageTypeAttr.Value != "Msi")
                {
                    continue;
                }

                string id = packageElement.Attribute("Id") != null ? packageElement.Attribute("Id").Value : null;
                string productCode = packageElement.Attribute("ProductCode") != null ? packageElement.Attribute("ProductCode").Value : null;

                string key = !string.IsNullOrEmpty(productCode) ? productCode : id;
                if (string.IsNullOrEmpty(key))
                {
                    continue;
                }

                string cacheFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Package Cache");
                if (!Directory.Exists(cacheFolder))
                {
                    continue;
                }

                string[] folders = Directory.GetDirectories(cacheFolder, $"{key}v*");
                foreach (var folder in folders)
                {
                    string msiPath = Directory.GetFiles(folder, "*.msi").FirstOrDefault();
                    if (string.IsNullOrEmpty(msiPath) || !File.Exists(msiPath))
                    {
                        continue;
                    }

                    EvaluateMsiForDowngrades(msiPath);
                    break;
                }
            }
        }

        /// <summary>
        /// Reads every versioned file row from the cached MSI's File and Component tables and
        /// compares it with what that component has on disk. A row is skipped when the component is
        /// not installed locally, has no path, its file is missing, it lies outside InstallFolder
        /// (when set, a case-insensitive prefix test) or either version fails to parse. An
        /// installed version greater than the incoming one throws InvalidOperationException naming
        /// the file.
        /// </summary>
        private void EvaluateMsiForDowngrades(string msiPath)
        {
            var installFolder = Engine.StringVariables["InstallFolder"];

            using (var database = new Database(msiPath, DatabaseOpenMode.ReadOnly))
            using (var view = database.OpenView("SELECT `File`.`FileName`, `File`.`Version`, `Component`.`ComponentId` FROM `File`, `Component` WHERE `File`.`Component_` = `Component`.`Component` AND `File`.`Version` IS NOT NULL"))
            {
                view.Execute();

                Record record;
                while ((record = view.Fetch()) != null)
                {
                    string fileName = record.GetString(1);
                    string incomingVersionStr = record.GetString(2);
                    string componentId = record.GetString(3);

                    // File names may be stored as short|long; the part after the bar is used, so
                    // ABC~1.DLL|abclong.dll gives abclong.dll.
                    var cleanFileName = fileName.Contains("|") ? fileName.Split('|')[1] : fileName;

                    // The component is looked up by its GUID, so State and Path come from the
                    // machine's installed product data, not from the MSI file.
                    var comp = new ComponentInstallation(componentId);

                    if (comp.State != Microsoft.Deployment.WindowsInstaller.InstallState.Local)
                        continue;

                    if (string.IsNullOrEmpty(comp.Path))
                        continue;

                    string currentPath = comp.Path;
                    if (!File.Exists(currentPath))
                        continue;

                
                    if (!string.IsNullOrEmpty(installFolder) && !currentPath.StartsWith(installFolder, StringComparison.OrdinalIgnoreCase))
                        continue;

                    Version installedVersion;
                    Version incomingVersion;

                    if (!TryGetInstalledVersion(currentPath, out installedVersion))
                        continue;

                    // Commas become dots so a version written 1,2,3,4 parses as 1.2.3.4.
                    if (!Version.TryParse(incomingVersionStr.Replace(',', '.'), out incomingVersion))
                        continue;

                    
                    if (installedVersion > incomingVersion)
                    {
                        throw new InvalidOperationException(
                            $"Downgrade detected: {cleanFileName} (Installed={installedVersion}, Incoming={incomingVersion})"
                        );
                    }
                }
            }
        }
        bool TryGetInstalledVersion(string path, out Version version)
        {
            version = null;
            var versionInfo = FileVersionInfo.GetVersionInfo(path);

            if (string.IsNullOrEmpty(versionInfo.FileVersion))
                return false;

            string update = versionInfo.FileVersion.Replace(',', '.').Replace(" ", "");


            return Version.TryParse(update, out version);
        }

        /// <summary>
        /// A related bundle reported as a major upgrade or minor update marks the run as an
        /// upgrade; other relations leave isUpgrade unchanged, and the base handler still runs.
        /// </summary>
        protected override void OnDetectRelatedBundle(DetectRelatedBundleEventArgs args)
        {
            if (args.Operation == RelatedOperation.MajorUpgrade || args.Operation == RelatedOperation.MinorUpdate)
            {
                isUpgrade = true;
            }

            base.OnDetectRelatedBundle(args);
        }

        /// <summary>
        /// Runs the downgrade check just before execution unless the command action is Uninstall.
        /// Any exception from the check, not only a detected downgrade, sets
        /// ConditionFailureMessage and cancels via args.Result, after the base handler has already
        /// run.
        /// </summary>
        protected override void OnExecuteBegin(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ExecuteBeginEventArgs args)
        {
            base.OnExecuteBegin(args);

            if (Command.Action == LaunchAction.Uninstall)
            {
                return;
            }

            try
            {
                checkForFileDowngrades();
            }
            catch (Exception ex)
            {
                Engine.Log(LogLevel.Error, "Installation aborted due to downgrade detection. Details: " + ex.Message);
                Engine.StringVariables["ConditionFailureMessage"] = "The version of PrizmDoc Server you are trying to install contains a component that is older than the version currently installed. Your system has not been modified.";
                args.Result = Result.Cancel;
            }
        }

        /// <summary>
        /// Stops both services first; because StopService ignores missing services and swallows
        /// errors, Apply is still reached. Apply starts only for a non-negative plan status, in
        /// silent and interactive modes alike, and the base handler runs afterwards.
        /// </summary>
        protected override void OnPlanComplete(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.PlanCompleteEventArgs args)
        {
            StopService("Prizm");
            StopService("PrizmDemo");

            if (args != null && args.Status >= 0 && Engine != null)
            {
                // IntPtr.Zero passes no parent window handle to the apply.
                Engine.Apply(IntPtr.Zero);
            }

            base.OnPlanComplete(args);
        }

        /// <summary>
        /// After an interactive upgrade both services are restarted, which StartService does only
        /// for a stopped service. In silent mode the engine quits with 0 for status 0 and 1603
        /// otherwise; base.OnApplyComplete still runs after the quit request.
        /// </summary>
        protected override void OnApplyComplete(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ApplyCompleteEventArgs args)
        {
            if (isUpgrade && !isSilent)
            {
                StartService("Prizm");
                StartService("PrizmDemo");
            }

            if (isSilent)
            {

                if (args.Status == 0) // ERROR_SUCCESS
                {
                    Engine.Quit(0);
                }

                else
                {
                    Engine.Quit(1603);
                }
            }


            base.OnApplyComplete(args);
        }

        /// <summary>
        /// Continues the silent flow Run deferred: once the uninstaller process ends, Install is
        /// planned whatever its exit code.
        /// </summary>
        private void process_Exited(object sender, System.EventArgs e)
        {
            Engine.Plan(LaunchAction.Install);
        }

        /// <summary>
        /// Logs each non-null error with its code before the base handler sees it.
        /// </summary>
        protected override void OnError(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs args)
        {
            if (args != null)
            {
                Engine.Log(LogLevel.Error, args.ErrorMessage + " Error code: " + args.ErrorCode);
            }

            base.OnError(args);
        }
    }

    /// <summary>
    /// Result of checkInstalled; the default (false, null) means no matching uninstall entry.
    /// </summary>
    public struct InstallationInfo
    {
        public bool isInstalled;
        public String subkeyValue;
    }
}
