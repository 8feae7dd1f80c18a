// Stands in for the raster conversion service (RCS, under /RCS): reads the source image with System.Drawing
// (libgdiplus under Mono), counts its pages (frames), and writes real PNG/JPEG pages (with the text watermarks
// it is given drawn on them), scaled pages and tiles at "dest".
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

static class Raster
{
    public static void AddRoutes()
    {
        Program.Route("POST", "/RCS/documentAttributes", (r, m) =>
        {
            using (var image = Load((string)r.Data["src"]))
                return Response.Data(new JObject { ["pageCount"] = PageCount(image), ["confidence"] = 100 });
        });
        Program.Route("POST", "/RCS/convert", (r, m) => Convert(r.Data));
        Program.Route("POST", "/RCS/scale", (r, m) => Scale(r.Data, null));
        Program.Route("POST", "/RCS/tile", (r, m) => Scale(r.Data, new Rectangle((int)r.Data["x"], (int)r.Data["y"], (int)r.Data["width"], (int)r.Data["height"])));
        Program.Route("POST", "/RCS/info", (r, m) => Response.Data(new JObject { ["rcsVersion"] = "stand-in" }));
    }

    // The image, read whole so that the file stays free.
    public static Image Load(string path)
    {
        return Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
    }

    // libgdiplus draws text on one thread at a time only.
    public static readonly object TextDrawing = new object();

    // The image's frames: pages (tiff) or time frames (gif).
    public static FrameDimension Frames(Image image)
    {
        return new FrameDimension(image.FrameDimensionsList[0]);
    }

    public static int PageCount(Image image)
    {
        try { return image.GetFrameCount(Frames(image)); }
        catch (Exception) { return 1; }
    }

    public static void Save(Image image, string dest, string format)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(dest));
        image.Save(dest, format == "jpeg" || format == "jpg" ? ImageFormat.Jpeg : ImageFormat.Png);
    }

    // A page of the source as png or jpeg, with the watermarks drawn on it.
    static Response Convert(JObject data)
    {
        using (var image = Load((string)data["src"]))
        {
            int pageNumber = (int)data["pageNumber"];
            if (pageNumber >= PageCount(image))
                return Response.Json(new JObject { ["errorCode"] = "PageNotFound" }, 480, "PageNotFound");
            if (pageNumber > 0)
                image.SelectActiveFrame(Frames(image), pageNumber);
            using (var page = new Bitmap(image.Width, image.Height))
            {
                using (var graphics = Graphics.FromImage(page))
                {
                    graphics.Clear(Color.White);
                    graphics.DrawImage(image, 0, 0, image.Width, image.Height);
                    foreach (JObject watermark in data["watermarks"] as JArray ?? new JArray())
                        DrawText(graphics, page.Size, watermark);
                }
                Save(page, (string)data["dest"], (string)data["destFormat"]);
            }
        }
        return Response.Data(new JObject());
    }

    // A text watermark ("text" or "diagonalText"): its font, size ("72pt", "20px"), weight, style, colour and opacity,
    // placed by its horizontal and vertical alignment (centre when not given), or along the page's diagonal.
    public static void DrawText(Graphics graphics, Size page, JObject watermark)
    {
        var type = (string)watermark["type"];
        if (type != "text" && type != "diagonalText")
            return;
        var size = Regex.Match((string)watermark["fontSize"] ?? "12pt", @"^(?<n>[\d.]+)(?<unit>px)?");
        var style = ((string)watermark["fontWeight"] == "bold" ? FontStyle.Bold : FontStyle.Regular) | ((string)watermark["fontStyle"] == "italic" ? FontStyle.Italic : FontStyle.Regular);
        var color = (string)watermark["color"];
        var argb = Color.FromArgb((int)(255 * ((double?)watermark["opacity"] ?? 1)), color == null ? Color.Black : ColorTranslator.FromHtml(color));
        lock (TextDrawing)
        using (var font = new Font((string)watermark["fontFamily"] ?? "Arial", float.Parse(size.Groups["n"].Value), style, size.Groups["unit"].Success ? GraphicsUnit.Pixel : GraphicsUnit.Point))
        using (var brush = new SolidBrush(argb))
        using (var format = new StringFormat())
        {
            format.Alignment = Align((string)watermark["horizontalAlign"], "left", "right");
            format.LineAlignment = Align((string)watermark["verticalAlign"], "top", "bottom");
            var state = graphics.Save();
            var area = new RectangleF(0, 0, page.Width, page.Height);
            if (type == "diagonalText")
            {
                format.Alignment = format.LineAlignment = StringAlignment.Center;
                graphics.TranslateTransform(page.Width / 2f, page.Height / 2f);
                graphics.RotateTransform((float)(-Math.Atan2(page.Height, page.Width) * 180 / Math.PI));
                area.Offset(-page.Width / 2f, -page.Height / 2f);
            }
            graphics.DrawString((string)watermark["text"], font, brush, area, format);
            graphics.Restore(state);
        }
    }

    static StringAlignment Align(string value, string near, string far)
    {
        return value == near ? StringAlignment.Near : value == far ? StringAlignment.Far : StringAlignment.Center;
    }

    // The page scaled by "scale", or the rectangle of it given (in the scaled page's pixels).
    static Response Scale(JObject data, Rectangle? tile)
    {
        using (var image = Load((string)data["src"]))
        {
            double scale = (double)data["scale"];
            int width = Math.Max(1, (int)Math.Round(image.Width * scale)), height = Math.Max(1, (int)Math.Round(image.Height * scale));
            var area = Rectangle.Intersect(tile ?? new Rectangle(0, 0, width, height), new Rectangle(0, 0, width, height));
            if (area.IsEmpty)
                return Response.Json(new JObject { ["errorCode"] = "InvalidInput" }, 480, "InvalidInput");
            using (var result = new Bitmap(area.Width, area.Height))
            {
                using (var graphics = Graphics.FromImage(result))
                {
                    graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                    graphics.DrawImage(image, new Rectangle(-area.X, -area.Y, width, height));
                }
                Save(result, (string)data["dest"], (string)data["destFormat"]);
            }
        }
        return Response.Data(new JObject());
    }
}
