#nullable enable
namespace MiveNia
{
    public class LicenseAttributes
    {
        /// <summary>
        /// These start as empty strings so that, under the nullable annotations, the strings are
        /// non-null after construction.
        /// </summary>
        public string v = string.Empty;         // serial number
        public string l = string.Empty;         // license id
        public int p;                           // allowed viewing sessions
        /// <summary>
        /// Nullable, so absent file types leave f null rather than an empty array.
        /// </summary>
        public int[]? f;                        // File Types
    }

    public class EvoLicenseData
    {
        public bool isValid;                            // License Valid
        public bool prizmDocEnabled;                    // Enabled just for OWI-only mode
        public bool prizmDocSharePointRestricted;       // Restrict SharePoint calls

        public bool prizmDocFormExtractionEnabled;      // License Evo PrizmDoc Per-Page Forms Extraction feature
        public bool prizmDocMSOCSConversionEnabled;     // License Evo PrizmDoc Powered by MS Conversion Services feature

        public string? solutionName;
    }

    public class EvoLicenseAttributes
    {
        public EvoLicenseData? data;
    }
}
#nullable disable
