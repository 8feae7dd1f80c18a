// Stands in for the HTML conversion service (HTMLCS, under /HTMLCS), the email conversion service
// ("email-conversion-service", /ECS) and the vector (CAD) conversion service (VCS, under /VCS). Converters and renderers
// are not rebuilt: the HTML one writes a PDF of the page's text (tags dropped); the email one reads the message with
// MimeKit (eml) or MsgReader (msg), writes a PDF of its headers and body, and writes its attachments named by a hash
// of their name (keeping their extension); the vector one answers one page and writes an SVG (or PNG) page that shows
// the drawing's file name and size. PDFs are written with PdfPig's builder (stubs/OfficeStandIn/StandInPdf.cs).
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;
using OfficeStandIn;

static class Documents
{
    public static void AddRoutes()
    {
        Program.Route("POST", "/HTMLCS/convert", (r, m) =>
        {
            WritePdf((string)r.Data["dest"], WithoutTags(File.ReadAllText((string)r.Data["src"])));
            return Response.Data(new JObject());
        });
        Program.Route("POST", "/ECS/convert", (r, m) => Email(r.Data, (string)r.Data["dest"], null));
        Program.Route("POST", "/ECS/extractAttachments", (r, m) => Email(r.Data, null, (string)r.Data["dest"]));
        Program.Route("POST", "/VCS/documentAttributes", (r, m) => Response.Data(new JObject { ["pageCount"] = 1, ["confidence"] = 100 }));
        Program.Route("POST", "/VCS/convert", (r, m) => Drawing(r.Data));
    }

    // The text of an HTML page: scripts and styles dropped, tags made spaces, entities decoded.
    static string WithoutTags(string html)
    {
        var text = Regex.Replace(Regex.Replace(html, @"<(script|style)\b.*?</\1\s*>", "", RegexOptions.Singleline | RegexOptions.IgnoreCase), @"<[^>]*>", " ");
        return WebUtility.HtmlDecode(text);
    }

    // A PDF of the text, its lines wrapped at 90 characters, 45 lines a page.
    static void WritePdf(string dest, string text)
    {
        var lines = new List<string>();
        foreach (var line in text.Replace("\r", "").Split('\n').Select(l => Regex.Replace(l, @"\s+", " ").Trim()))
            for (int i = 0; i == 0 || i < line.Length; i += 90)
                lines.Add(line.Substring(i, Math.Min(90, line.Length - i)));
        while (lines.Count > 1 && lines[0] == "")
            lines.RemoveAt(0);
        Directory.CreateDirectory(Path.GetDirectoryName(dest));
        StandInPdf.Write(dest, Enumerable.Range(0, (lines.Count + 44) / 45).Select(p => (IList<string>)lines.Skip(p * 45).Take(45).ToList()));
    }

    // Converts the message to a PDF at "pdf", or writes its attachments into the folder "attachments";
    // answers the attachments' names and the names they are written under.
    static Response Email(JObject data, string pdf, string attachments)
    {
        var src = (string)data["src"];
        string headers, body;
        var files = new List<Tuple<string, byte[]>>();
        if (Path.GetExtension(src).ToLowerInvariant() == ".msg")
            using (var message = new MsgReader.Outlook.Storage.Message(src))
            {
                headers = "From: " + message.Sender?.Email + "\nTo: " + message.GetEmailRecipients(MsgReader.Outlook.RecipientType.To, false, false) +
                    "\nSubject: " + message.Subject + "\nDate: " + message.SentOn;
                body = message.BodyText ?? "";
                foreach (var attachment in message.Attachments.OfType<MsgReader.Outlook.Storage.Attachment>())
                    files.Add(Tuple.Create(attachment.FileName, attachment.Data));
            }
        else
        {
            var message = MimeKit.MimeMessage.Load(src);
            headers = "From: " + message.From + "\nTo: " + message.To + "\nSubject: " + message.Subject + "\nDate: " + message.Date;
            body = message.TextBody ?? WithoutTags(message.HtmlBody ?? "");
            foreach (var attachment in message.Attachments.OfType<MimeKit.MimePart>())
                using (var bytes = new MemoryStream())
                {
                    attachment.Content.DecodeTo(bytes);
                    files.Add(Tuple.Create(attachment.FileName, bytes.ToArray()));
                }
        }
        var list = new JArray();
        using (var sha1 = SHA1.Create())
            foreach (var file in files)
            {
                var hash = string.Concat(sha1.ComputeHash(Encoding.UTF8.GetBytes(list.Count + "/" + file.Item1)).Select(b => b.ToString("x2"))) + Path.GetExtension(file.Item1);
                list.Add(new JObject { ["filename"] = file.Item1, ["filenameHash"] = hash });
                if (attachments != null)
                {
                    Directory.CreateDirectory(attachments);
                    File.WriteAllBytes(Path.Combine(attachments, hash), file.Item2);
                }
            }
        if (pdf != null)
            WritePdf(pdf, headers + "\n\n" + body + (files.Count > 0 ? "\n\nAttachments: " + string.Join(", ", files.Select(f => f.Item1)) : ""));
        return Response.Data(new JObject { ["attachments"] = list });
    }

    // The drawing's one page: its file name and size on a Letter-sized (landscape) sheet, with the text watermarks.
    static Response Drawing(JObject data)
    {
        var src = new FileInfo((string)data["src"]);
        var label = src.Name + " (" + src.Length + " bytes)";
        string dest = (string)data["dest"], format = (string)data["destFormat"];
        Directory.CreateDirectory(Path.GetDirectoryName(dest));
        if (format.StartsWith("svg"))
            File.WriteAllText(dest, "<svg xmlns=\"http://www.w3.org/2000/svg\" width=\"792\" height=\"612\" viewBox=\"0 0 792 612\"><rect x=\"36\" y=\"36\" width=\"720\" height=\"540\" fill=\"none\" stroke=\"black\"/>" +
                "<text x=\"396\" y=\"306\" text-anchor=\"middle\" font-family=\"Helvetica\" font-size=\"18\">" + SecurityElement.Escape(label) + "</text>" +
                Pdf.SvgWatermarks((data["watermarks"] as JArray ?? new JArray()).Cast<JObject>()) + "</svg>");
        else
            using (var image = new Bitmap(792, 612))
            {
                lock (Raster.TextDrawing)
                using (var graphics = Graphics.FromImage(image))
                using (var font = new Font("Arial", 18, GraphicsUnit.Pixel))
                {
                    graphics.Clear(Color.White);
                    graphics.DrawRectangle(Pens.Black, 36, 36, 720, 540);
                    graphics.DrawString(label, font, Brushes.Black, new RectangleF(0, 0, 792, 612), new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center });
                }
                Raster.Save(image, dest, format);
            }
        return Response.Data(new JObject());
    }
}
