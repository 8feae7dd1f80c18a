/*
 * Holds watermark settings as JSON-shaped objects, plus a list wrapper that can copy, search and
 * edit them. The list constructors copy by serializing to JSON and deserializing again. As a
 * result, a copy shares no WatermarkProperties objects with its source, and text replacements made
 * on the copy leave the source unchanged.
 */
using Newtonsoft.Json;
using System;
using System.Collections.Generic;

public class WatermarkProperties
{
    public String type { get; set; }
    public double? opacity { get; set; }
    public string verticalAlign { get; set; }
    public string horizontalAlign { get; set; }
    public string text { get; set; }
    public string color { get; set; }
    public string fontFamily { get; set; }
    public string fontSize { get; set; }
    public string fontWeight { get; set; }
    public string fontStyle { get; set; }
    public string textDecoration { get; set; }
    public string slope { get; set; }
    public string src { get; set; }
    public double? scale { get; set; }
    public string autoSize { get; set; }
    public string mode { get; set; }
    /// <summary>
    /// Newtonsoft.Json calls this by naming convention and leaves mode out of the serialized JSON
    /// when it is null.
    /// </summary>
    public bool ShouldSerializemode()
    {
        return this.mode != null;
    }
}

public class WatermarkPropertiesInternal
{
    public List<WatermarkProperties> watermarks { get; set; }

    public WatermarkPropertiesInternal()
    {
        this.watermarks = new List<WatermarkProperties>();
    }

    public WatermarkPropertiesInternal(WatermarkPropertiesInternal watermarkData) : this(watermarkData.watermarks)
    {
    }

    /// <summary>
    /// A null list serializes to "null" and comes back as a null watermarks list, not an empty one.
    /// </summary>
    public WatermarkPropertiesInternal(List<WatermarkProperties> watermarks)
    {
        string data = JsonConvert.SerializeObject(watermarks);
        this.watermarks = JsonConvert.DeserializeObject<List<WatermarkProperties>>(data);
    }

    public bool ContainImageWatermarks()
    {
        return ContainWatermarksOfType("image");
    }

    public bool ContainText(string text)
    {
        foreach (WatermarkProperties watermark in this.watermarks)
        {
            // Only "text" and "diagonalText" entries are searched, and the match is
            // case-sensitive. Their text must be non-null, or Contains throws.
            if (watermark.type == "text" || watermark.type == "diagonalText")
            {
                if (watermark.text.Contains(text))
                {
                    return true;
                }
            }
        }
        return false;
    }

    public void ReplaceText(string text, string newText)
    {
        foreach (WatermarkProperties watermark in this.watermarks)
        {
            if (watermark.type == "text" || watermark.type == "diagonalText")
            {
                if (watermark.text.Contains(text))
                {
                    // Every occurrence within a matching watermark is replaced, so "Copy A, A"
                    // with text "A" and newText "B" becomes "Copy B, B".
                    watermark.text = watermark.text.Replace(text, newText);
                }
            }
        }
    }

    private bool ContainWatermarksOfType(string type)
    {
        foreach (WatermarkProperties watermark in this.watermarks)
        {
            if (watermark.type == type)
            {
                return true;
            }
        }
        return false;
    }
}
