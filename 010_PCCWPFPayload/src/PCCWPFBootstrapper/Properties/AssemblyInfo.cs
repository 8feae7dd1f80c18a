using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;

// The class Burn's managed host creates (BootstrapperApplicationFactory reads this attribute).
[assembly: BootstrapperApplication(typeof(PCCWPFBootstrapper.PCCWPFCustomBootstrapper))]
