/*
 * Render settings for Flash and HTML5 output, with a static list of accepted time zone ids.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

public class DocumentFlashRenderProperties
{
    public int optimizationLevel { get; set; }
}

public class DocumentHtml5RenderProperties
{
    /// <summary>
    /// Built once when the type loads: "UTC" comes first, then each system zone id, and Distinct
    /// drops a second "UTC".
    /// </summary>
    public static readonly string[] ValidValuesForEmailTimeZone =
        new[] { "UTC" }.Concat(TimeZoneInfo.GetSystemTimeZones().Select(z => z.Id)).Distinct().ToArray();

    public int rasterResolution { get; set; }
    public bool alwaysUseRaster { get; set; }
    public int? svgMaxImageSize { get; set; }
    public double? vectorTolerance { get; set; }
    public string timeZone { get; set; }

    [JsonIgnore] public double VectorToleranceMin { get { return 0.0; } }
    [JsonIgnore] public double VectorToleranceMax { get { return 1.0; } }
}
