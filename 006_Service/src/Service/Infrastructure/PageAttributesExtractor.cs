using System;
using System.Globalization;
using System.IO;
using System.Xml;
using NLog;
using Ninject;

namespace Service.Infrastructure
{
    internal class PageAttributesExtractor
    {
        private static Logger logger = LogManager.GetCurrentClassLogger();

        /// <summary>
        /// Tries SVG first for SVG types, then PNG when the type is exactly "png". If nothing
        /// yields a positive width and height, it throws.
        /// </summary>
        public static String ExtractPageAttributes (Stream intermediatePageStream, String requestedFileType)
        {
            // Check if the requested file type is vector type and then extract the page attributes
            // from the SVG image
            if (ContentType.IsSvg(requestedFileType))
            {
                String svgPageAttributes;
                try
                {
                    svgPageAttributes = ConstructSvgPageAttributes (intermediatePageStream);
                }
                catch (XmlException ex)
                {
                    // Some SVG requests are served a PNG page, so a stream that is not XML is read
                    // again as PNG.
                    logger.Error (ex, "Failed to retrive SVG page attributes, now checking for alternate PNG attributes");  
                    // Reposition the stream to the beginning
                    intermediatePageStream.Seek(0, SeekOrigin.Begin);
                    // A PNG fallback that fails here still returns null and falls through to the
                    // exception below.
                    svgPageAttributes = ConstructPngPageAttributes (intermediatePageStream);
                }

                if (!String.IsNullOrEmpty(svgPageAttributes))
                {
                    return svgPageAttributes;
                } 
                else
                {
                    logger.Warn ("SVG page attributes could not be extracted.");
                }
            }

            if (requestedFileType == "png")
            {
                var pngPageAttributes = ConstructPngPageAttributes (intermediatePageStream);

                if (!String.IsNullOrEmpty(pngPageAttributes))
                {
                    return pngPageAttributes;
                }
                else
                {
                    logger.Warn ("PNG page attributes could not be extracted'.");
                }
            }

            throw new Exception ("Failed to extract page attributes");
        }

        private static String ConstructSvgPageAttributes (Stream svgStream)
        {
            using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
            {
                timer.Begin ("Time|InternalImaging|PageAttributes|svg");
                
                // -1 marks not found. Any result of 0 or less returns null.
                int imageWidth = -1;
                int imageHeight = -1;

                using (XmlReader reader = XmlReader. Create (svgStream))
                {
                    // Starting at the beginning node now check for width/height
                    // In all cases it has been at most at element index 3 so quit after 5 elements.
                    for (int i = 0; i < 5 && reader.Read(); i++)
                    {
                        if (reader.NodeType == XmlNodeType.Element &&
                            reader.Name == "svg")
                        {
                            // We found it, can stop now.
                            String widthValue = reader.GetAttribute ("width");

                            // Along with expected numeric values, we have also seen PX and PT...ignore them
                            if (widthValue.ToLower().EndsWith("pt") || widthValue.ToLower().EndsWith("px"))
                            {
                                // Strips the two-letter unit, for example "612pt" becomes "612".
                                widthValue = widthValue.Remove (widthValue.Length - 2);
                            }
                            
                            double width;
                            // Can occasionally get values that are not parsable as an int - parse as double (note: assumes invariant culture, as Svc is not set up for globalization)
                            Double.TryParse (widthValue, NumberStyles.Float, CultureInfo.InvariantCulture, out width);
                            // Rounds fractional sizes up, for example 612.5 becomes 613.
                            imageWidth = (int) Math.Ceiling (width);

                            String heightValue = reader.GetAttribute ("height");

                            // Along with expected numeric values, we have also seen PX and PT...ignore them
                            if (heightValue.ToLower().EndsWith("pt") || heightValue.ToLower().EndsWith("px"))
                            {
                                heightValue = heightValue.Remove (heightValue.Length - 2);
                            }

                            double height;
                            // Can occasionally get values that are not parsable as an int - parse as double (note: assumes invariant culture, as Svc is not set up for globalization)
                            Double.TryParse (heightValue, NumberStyles.Float, CultureInfo.InvariantCulture, out height);
                            imageHeight = (int)Math.Ceiling (height);
                            break;
                        }
                    }
                }

                if (imageWidth <= 0 || imageHeight <= 0)
                {
                    return null;
                }

                logger.Info ("Internal SVG parser found width={0} and height={1}", imageWidth, imageHeight);

                // SVG pages always report a bit depth of 16 and a resolution of 90 in both
                // directions.
                return String.Format ("{{\"version\":\"7.1\",\"contentType\":\"jpeg,png,svg\"," +
                    "\"imageBitDepth\":16,\"imageHeight\":{1},\"imageWidth\":{0}," +
                    "\"imageXResolution\":90,\"imageYResolution\":90}}", imageWidth, imageHeight);
            }
        }

        /// <summary>
        /// Walks PNG chunks from the start of the stream. It reads width and height from IHDR and
        /// the physical resolution from pHYs, and stops at IEND or at the first malformed chunk.
        /// </summary>
        private static String ConstructPngPageAttributes (Stream pngStream)
        {
            using (var timer = PccHandler.Kernel.Get<IStatisticsTimer>())
            {
                timer.Begin ("Time|InternalImaging|PageAttributes|png");

                int imageWidth = -1;
                int imageHeight = -1;
                // Stays 0 when there is no pHYs chunk or its unit is not metres.
                int imageXResolution = 0; // Pixels/Inch
                int imageYResolution = 0; // Pixels/Inch

                // Make sure this really is PNG
                byte[] readData = new byte[4];
                // The eight-byte PNG signature is checked in two 4-byte reads.
                if (pngStream.Read (readData, 0, 4) < 4)
                {
                    return null;
                }
                if (readData[0] != 0x89 || readData[1] != 0x50 ||
                    readData[2] != 0x4E || readData[3] != 0x47)
                {
                    return null;
                }

                if (pngStream.Read (readData, 0, 4) < 4)
                {
                    return null;
                }
                if (readData[0] != 0x0d || readData[1] != 0x0a ||
                    readData[2] != 0x1a || readData[3] != 0x0a)
                {
                    return null;
                }

                // The first chunk starts right after the 8-byte signature.
                long chunkStart = 8;
                long pngSize = pngStream.Length;
                while (true)
                {
                    // Seeking to each chunk start skips whatever part of the previous chunk was
                    // not read.
                    pngStream.Seek (chunkStart, SeekOrigin.Begin);
                    // Read chunk size
                    int dataLength;
                    // Lengths are big-endian. A length with its top bit set wraps negative when
                    // read and is rejected here.
                    if (ReadIntFromPngStream (pngStream, out dataLength) || dataLength < 0)
                    {
                        // Error reading value, bail
                        break;
                    }
                    // Add 12 to take into account the type, CRC and length.
                    dataLength += 12;
                    // A chunk running past the end of the stream ends the walk and keeps whatever
                    // has been found so far.
                    if (chunkStart + dataLength > pngSize)
                    {
                        // Invalid file
                        break;
                    }

                    // Now read the chunk type
                    if (pngStream.Read (readData, 0, 4) < 4)
                    {
                        break;
                    }

                    // All we care about right now are the IHDR (for width and height) and the
                    // pHYs chunk (for pixels dimensions)

                    if (readData[0] == 'I' && readData[1] == 'H' &&
                        readData[2] == 'D' && readData[3] == 'R')
                    {
                        int parsedWidth;
                        int parsedHeight;
                        // Read width and height
                        if (ReadIntFromPngStream (pngStream, out parsedWidth) ||
                            ReadIntFromPngStream (pngStream, out parsedHeight))
                        {
                            // error reading, bail out
                            break;
                        }

                        imageWidth = parsedWidth;
                        imageHeight = parsedHeight;
                    }

                    if (readData[0] == 'I' && readData[1] == 'E' &&
                        readData[2] == 'N' && readData[3] == 'D')
                    {
                        break;
                    }

                    if (readData[0] == 'p' && readData[1] == 'H' &&
                        readData[2] == 'Y' && readData[3] == 's')
                    {
                        int parsedXPixelSize;
                        int parsedYPixelSize;
                        // Read pixels per unit along x and y
                        if (ReadIntFromPngStream (pngStream, out parsedXPixelSize) ||
                            ReadIntFromPngStream (pngStream, out parsedYPixelSize))
                        {
                            // error reading, bail out
                            break;
                        }
                        // read the units byte (1 for m, 0 for unknown)
                        if (pngStream.ReadByte () == 0x01)
                        {
                            // Known units, set the variables
                            // Convert to pix/inch
                            imageXResolution = (int) Math.Round (parsedXPixelSize * 0.0254);
                            imageYResolution = (int) Math.Round (parsedYPixelSize * 0.0254);
                        }
                    }

                    // advance to the next chunk
                    chunkStart += dataLength;
                }

                if (imageWidth <= 0 || imageHeight <= 0)
                {
                    return null;
                }

                logger.Info ("Internal PNG parser found width={0}, height={1}, xres={2}, and yres={3}", imageWidth, imageHeight, imageXResolution, imageYResolution);

                return String.Format ("{{\"version\":\"7.1\",\"contentType\":\"jpeg,png\"," +
                    "\"imageBitDepth\":8,\"imageHeight\":{1},\"imageWidth\":{0}," +
                    "\"imageXResolution\":{2},\"imageYResolution\":{3}}}",
                    imageWidth, imageHeight, imageXResolution, imageYResolution);
            }
        }

        /// <summary>
        /// Reads a 4-byte big-endian int. Note that it returns true on failure (end of stream) and
        /// false on success.
        /// </summary>
        private static Boolean ReadIntFromPngStream (Stream input, out int valueToRead)
        {
            int newValue = 0;
            for (int i = 0; i < 4; i++)
            {
                int nextByte = input.ReadByte ();
                if (nextByte < 0)
                {
                    valueToRead = 0;
                    return true;
                }
                newValue = newValue * 256 + nextByte;
            }
            valueToRead = newValue;
            return false;
        }
    }
}
