// Stands in for the PDF conversion service (PDFCS, under /PDFCS) and the PDF processing service (PDFPS, under /PDFPS).
// A PDF renderer is not rebuilt: the document is read with PdfPig (page count, page sizes, each word's text, size and
// place), and a page is written as a plain SVG of the page's size with its words placed where they stand, or as a PNG or
// JPEG of that size (one pixel a point; "size" sets the longest side) with the words drawn; text watermarks are drawn on
// both. A document that needs a password it was not given answers 480 with error number 480000010.
// /extractPortfolioFiles writes the PDF's embedded files into "target" and lists them.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;
using Newtonsoft.Json.Linq;
using UglyToad.PdfPig;
using UglyToad.PdfPig.Exceptions;

static class Pdf
{
    public static void AddRoutes()
    {
        Program.Route("POST", "/PDFCS/documentAttributes", (r, m) => WithDocument(r.Data, document =>
            Response.Data(new JObject { ["pageCount"] = document.NumberOfPages, ["confidence"] = 100 })));
        Program.Route("POST", "/PDFCS/convert", (r, m) => WithDocument(r.Data, document => Convert(document, r.Data)));
        Program.Route("POST", "/PDFCS/info", (r, m) => Response.Data(new JObject { ["pdfcsVersion"] = "stand-in" }));
        Program.Route("POST", "/PDFPS/extractPortfolioFiles", (r, m) => WithDocument(r.Data, document => ExtractPortfolioFiles(document, r.Data)));
    }

    // Opens "src" with "password"; a missing or wrong password answers the service's password error.
    static Response WithDocument(JObject data, Func<PdfDocument, Response> answer)
    {
        PdfDocument document;
        try
        {
            document = PdfDocument.Open((string)data["src"], new ParsingOptions { Password = (string)data["password"] ?? "" });
        }
        catch (PdfDocumentEncryptedException ex)
        {
            return Response.Json(new JObject { ["data"] = new JObject { ["error"] = new JObject { ["number"] = 480000010, ["message"] = ex.Message } } }, 480, "PasswordRequired");
        }
        using (document)
            return answer(document);
    }

    static Response Convert(PdfDocument document, JObject data)
    {
        int pageNumber = (int)data["pageNumber"];
        if (pageNumber >= document.NumberOfPages)
            return Response.Json(new JObject { ["data"] = new JObject { ["error"] = new JObject { ["number"] = 480, ["message"] = "No such page." } } }, 480, "PageNotFound");
        var page = document.GetPage(pageNumber + 1);
        var words = page.GetWords().ToList();
        var watermarks = (data["watermarks"] as JArray ?? new JArray()).Cast<JObject>();
        string format = (string)data["destFormat"], dest = (string)data["dest"];
        Directory.CreateDirectory(Path.GetDirectoryName(dest));
        if (format.StartsWith("svg"))
        {
            var svg = new StringBuilder();
            svg.AppendFormat("<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"{0}\" height=\"{1}\" viewBox=\"0 0 {0} {1}\">", Number(page.Width), Number(page.Height));
            foreach (var word in words)
                svg.AppendFormat("<text x=\"{0}\" y=\"{1}\" font-size=\"{2}\" font-family=\"Helvetica\">{3}</text>",
                    Number(word.BoundingBox.Left), Number(page.Height - word.BoundingBox.Bottom), Number(word.Letters[0].PointSize), SecurityElement.Escape(word.Text));
            File.WriteAllText(dest, svg.Append(SvgWatermarks(watermarks)).Append("</svg>").ToString());
        }
        else
        {
            double scale = data["size"] != null && (int)data["size"] > 0 ? (int)data["size"] / Math.Max(page.Width, page.Height) : 1;
            using (var image = new Bitmap(Math.Max(1, (int)Math.Round(page.Width * scale)), Math.Max(1, (int)Math.Round(page.Height * scale))))
            {
                lock (Raster.TextDrawing)
                using (var graphics = Graphics.FromImage(image))
                {
                    graphics.Clear(Color.White);
                    foreach (var word in words)
                        using (var font = new Font("Arial", (float)Math.Max(1, word.Letters[0].PointSize * scale), GraphicsUnit.Pixel))
                            graphics.DrawString(word.Text, font, Brushes.Black, (float)(word.BoundingBox.Left * scale), (float)((page.Height - word.BoundingBox.Top) * scale));
                    foreach (var watermark in watermarks)
                        Raster.DrawText(graphics, image.Size, watermark);
                }
                Raster.Save(image, dest, format);
            }
        }
        return Response.Data(new JObject());
    }

    // The text watermarks as SVG text, centred on the page.
    public static string SvgWatermarks(IEnumerable<JObject> watermarks)
    {
        return string.Concat(watermarks.Where(w => (string)w["type"] == "text").Select(watermark => string.Format(
            "<text x=\"50%\" y=\"50%\" text-anchor=\"middle\" font-family=\"{0}\" font-size=\"{1}\" font-weight=\"{2}\" fill=\"{3}\" opacity=\"{4}\">{5}</text>",
            (string)watermark["fontFamily"] ?? "Arial", (string)watermark["fontSize"] ?? "12pt", (string)watermark["fontWeight"] ?? "normal", (string)watermark["color"] ?? "black",
            Number((double?)watermark["opacity"] ?? 1), SecurityElement.Escape((string)watermark["text"]).Replace("\n", " "))));
    }

    static string Number(double value)
    {
        return value.ToString("0.##", System.Globalization.CultureInfo.InvariantCulture);
    }

    static Response ExtractPortfolioFiles(PdfDocument document, JObject data)
    {
        var target = (string)data["target"];
        Directory.CreateDirectory(target);
        var files = new JArray();
        if (document.Advanced.TryGetEmbeddedFiles(out var embedded))
            foreach (var file in embedded)
            {
                var name = Path.GetFileName(file.FileSpecification ?? file.Name);
                var path = Path.Combine(target, files.Count + "_" + name);
                File.WriteAllBytes(path, file.Bytes.ToArray());
                files.Add(new JObject { ["displayName"] = name, ["filePath"] = path });
            }
        return Response.Data(new JObject { ["files"] = files });
    }
}
