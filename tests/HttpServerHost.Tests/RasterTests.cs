/*
 * The constructor opens a two-frame TIFF and a blank 120x80 PNG once, into static sessions. Tiff
 * writes a little-endian TIFF by hand: a frame's pixels, then its directory, then a patch to the
 * previous "next directory" pointer so that it points at this one. The tests decode the served
 * images and check their sizes, a pixel, the share of watermarked pixels, tile clipping and
 * thumbnail fitting. All of these derive from the 400x300 and 200x100 frames.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using Newtonsoft.Json.Linq;
using Xunit;

// Viewing a raster document through the running server and the raster conversion stand-in: a 2-frame TIFF
// (400x300 and 200x100, each one shade of grey) and a PNG made here.
public class RasterTests : IClassFixture<Server>
{
    const string V1 = "/PCCIS/V1";
    readonly Server server;
    static string tiff, png; // the sessions, opened once for this class's server

    public RasterTests(Server server)
    {
        this.server = server;
        if (tiff != null)
            return;
        // Frame 0 is 400x300 filled with grey 200, and frame 1 is 200x100 filled with grey 60.
        tiff = server.Open(Tiff(new[] { 400, 300, 200 }, new[] { 200, 100, 60 }), "tif");
        using (var bitmap = new Bitmap(120, 80))
        using (var bytes = new MemoryStream())
        {
            bitmap.Save(bytes, ImageFormat.Png);
            png = server.Open(bytes.ToArray(), "png");
        }
    }

    // An uncompressed 8-bit grey TIFF with one frame per {width, height, grey}.
    static byte[] Tiff(params int[][] frames)
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        // "II" marks little-endian byte order, followed by the TIFF magic number 42.
        writer.Write(new byte[] { (byte)'I', (byte)'I', 42, 0 });
        // next remembers where the offset of the following directory must be written. The first
        // one is at byte 4 and holds 0 until a frame is written.
        long next = stream.Position;
        writer.Write(0);
        foreach (var frame in frames)
        {
            int width = frame[0], height = frame[1], pixels = (int)stream.Position;
            // One byte per pixel, all with the frame's grey value. For frame 0 that is 400 × 300 =
            // 120000 bytes, starting at pixels.
            writer.Write(Enumerable.Repeat((byte)frame[2], width * height).ToArray());
            int ifd = (int)stream.Position;
            // The earlier pointer is patched to this directory's offset, and writing then resumes
            // where the directory begins.
            stream.Position = next;
            writer.Write(ifd);
            stream.Position = ifd;
            // These are the standard tags: width, length, 8 bits per sample, no compression,
            // black-is-zero, strip offset, one sample per pixel, rows per strip equal to the
            // height (so one strip), and strip byte count. Type 3 means SHORT and type 4 means
            // LONG.
            var entries = new[,] { { 256, 3, width }, { 257, 3, height }, { 258, 3, 8 }, { 259, 3, 1 }, { 262, 3, 1 }, { 273, 4, pixels }, { 277, 3, 1 }, { 278, 3, height }, { 279, 4, width * height } };
            writer.Write((short)entries.GetLength(0));
            for (int i = 0; i < entries.GetLength(0); i++)
            {
                writer.Write((short)entries[i, 0]);
                writer.Write((short)entries[i, 1]);
                // Each entry has a count of 1. Its value is written as a 4-byte int, and
                // little-endian order keeps a SHORT value in the first two bytes.
                writer.Write(1);
                writer.Write(entries[i, 2]);
            }
            // The next-directory offset is left as 0, which ends the chain unless another frame
            // patches it.
            next = stream.Position;
            writer.Write(0);
        }
        return stream.ToArray();
    }

    /// <summary>
    /// Status and content type are checked before the bytes are decoded into a Bitmap.
    /// </summary>
    Bitmap Image(string path, string contentType = "image/png")
    {
        using (var response = server.Get(V1 + path))
        {
            Assert.Equal(200, (int)response.StatusCode);
            Assert.Equal(contentType, response.ContentType);
            return new Bitmap(new MemoryStream(Server.Bytes(response)));
        }
    }

    [Fact]
    public void TheDocumentAttributesCountTheFrames()
    {
        Assert.Equal(2, (int)server.Json("GET", V1 + "/Document/u" + tiff + "/Attributes")["pageCount"]);
        Assert.Equal(1, (int)server.Json("GET", V1 + "/Document/u" + png + "/Attributes")["pageCount"]);
    }

    [Fact]
    public void EachPageIsItsFrameScaledWithTheEvaluationWatermark()
    {
        using (var page = Image("/Page/u" + tiff + "/0?ContentType=png&Scale=1"))
        {
            Assert.Equal(new Size(400, 300), page.Size);
            // The bottom-left pixel must still be the frame's plain grey 200.
            Assert.Equal(Color.FromArgb(200, 200, 200), page.GetPixel(0, page.Height - 1));
            // Every pixel that differs from grey 200 counts as watermark. For 400x300 it must be
            // between 6000 (5%) and 60000 (50%).
            var marked = Enumerable.Range(0, page.Width * page.Height).Count(i => page.GetPixel(i % page.Width, i / page.Width) != Color.FromArgb(200, 200, 200));
            Assert.InRange(marked, page.Width * page.Height / 20, page.Width * page.Height / 2);
        }
        // 400x300 at Scale=0.5 is 200x150.
        using (var page = Image("/Page/u" + tiff + "/0?ContentType=png&Scale=0.5"))
            Assert.Equal(new Size(200, 150), page.Size);
        // Frame 1 at the default scale comes back at its own size of 200x100, as JPEG.
        using (var page = Image("/Page/u" + tiff + "/1?ContentType=jpeg", "image/jpeg"))
            Assert.Equal(new Size(200, 100), page.Size);
    }

    [Fact]
    public void ATileIsTheRectangleOfTheScaledPageClippedToIt()
    {
        // At Scale=0.5 the page is 200x150. A 64x32 tile at 100,50 ends at 164,82, inside the
        // page, so it keeps its size.
        using (var tile = Image("/Page/u" + tiff + "/0/Tile/100/50/64/32?ContentType=png&Scale=0.5"))
            Assert.Equal(new Size(64, 32), tile.Size);
        // A tile at 180,140 is clipped to 200 - 180 = 20 wide and 150 - 140 = 10 high.
        using (var tile = Image("/Page/u" + tiff + "/0/Tile/180/140/64/32?ContentType=png&Scale=0.5"))
            Assert.Equal(new Size(20, 10), tile.Size);
    }

    [Fact]
    public void AThumbnailFitsTheBoxKeepingTheProportions()
    {
        // The 200x100 frame fitted into 100x100 is limited by its width, giving 100x50.
        using (var thumbnail = Image("/Page/u" + tiff + "/1/100x100?ContentType=png"))
            Assert.Equal(new Size(100, 50), thumbnail.Size);
        // The 120x80 PNG fitted into 60x60 gives 60x40.
        using (var thumbnail = Image("/Page/u" + png + "/0/60x60?ContentType=png"))
            Assert.Equal(new Size(60, 40), thumbnail.Size);
    }

    [Fact]
    public void PageAttributesAreThePagesSize()
    {
        var attributes = server.Json("GET", V1 + "/Page/u" + tiff + "/1/Attributes");
        Assert.Equal(200, (int)attributes["imageWidth"]);
        Assert.Equal(100, (int)attributes["imageHeight"]);
    }

    [Fact]
    public void APagePastTheEndIsNotCreated()
    {
        // The TIFF has only frames 0 and 1, so page index 2 answers 500.
        using (var response = server.Get(V1 + "/Page/u" + tiff + "/2?ContentType=png"))
            Assert.Equal(500, (int)response.StatusCode);
    }
}
