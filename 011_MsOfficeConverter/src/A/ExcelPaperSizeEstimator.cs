/*
 * Estimates a paper size and orientation for an Excel worksheet from its measured content.
 * Calculate measures the used range in inches with EstimateRawSheetSize, then
 * AdjustRawSheetSizeDueToShapes grows that size to reach the right and bottom edges of the shapes.
 * Limits clamps the result to the caller's bounds, and FindClosest runs PaperDimensions.Match over
 * the fixed table of known papers, keeping the lowest deviation in a ClosestPaper. Each COM object
 * fetched along the way is released with FinalReleaseComObject. Any exception is logged as a
 * warning and turns the result into null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using MsOfficeConverter.Interfaces;
using MsOfficeConverter.Logging;
using Excel = Microsoft.Office.Interop.Excel;
using System.Drawing;
using System.Drawing.Imaging;
using MsOfficeConverter.Utils;

namespace A {
    /// <summary>
    /// Estimates the paper size and orientation that fit the content of a worksheet.
    /// </summary>
    internal class ExcelPaperSizeEstimator {
        public ExcelPaperSizeEstimator() { }

        /// <summary>
        /// Known papers as width and height in inches; metric sizes go through Mm2In. A few entries
        /// list the longer side first (FanfoldUS, Ledger, EnvelopeB6), which only changes which
        /// orientation Match reports, since Match tries both.
        /// </summary>
        private static readonly Dictionary<Excel.XlPaperSize, PaperDimensions> __known =
              new Dictionary<Excel.XlPaperSize, PaperDimensions>() {
            { Excel.XlPaperSize.xlPaper10x14, new PaperDimensions(10.0, 14.0) },
            { Excel.XlPaperSize.xlPaper11x17, new PaperDimensions(11.0, 17.0) },
            { Excel.XlPaperSize.xlPaperA3, new PaperDimensions(Mm2In(297), Mm2In(420)) },
            { Excel.XlPaperSize.xlPaperA4, new PaperDimensions(Mm2In(210), Mm2In(297)) },
            { Excel.XlPaperSize.xlPaperA4Small, new PaperDimensions(Mm2In(210), Mm2In(297)) },
            { Excel.XlPaperSize.xlPaperA5, new PaperDimensions(Mm2In(148), Mm2In(210)) },
            { Excel.XlPaperSize.xlPaperB4, new PaperDimensions(Mm2In(250), Mm2In(353)) },
            { Excel.XlPaperSize.xlPaperB5, new PaperDimensions(Mm2In(176), Mm2In(250)) },
            { Excel.XlPaperSize.xlPaperCsheet, new PaperDimensions(17.0, 22.0) },
            { Excel.XlPaperSize.xlPaperDsheet, new PaperDimensions(22.0, 34.0) },
            { Excel.XlPaperSize.xlPaperEsheet, new PaperDimensions(34.0, 44.0) },
            { Excel.XlPaperSize.xlPaperEnvelope9, new PaperDimensions(3.875, 8.875) },
            { Excel.XlPaperSize.xlPaperEnvelope10, new PaperDimensions(4.125, 9.5) },
            { Excel.XlPaperSize.xlPaperEnvelope11, new PaperDimensions(4.5, 10.375) },
            { Excel.XlPaperSize.xlPaperEnvelope12, new PaperDimensions(4.5, 11.0) },
            { Excel.XlPaperSize.xlPaperEnvelope14, new PaperDimensions(5.0, 11.5) },
            { Excel.XlPaperSize.xlPaperEnvelopeB4, new PaperDimensions(Mm2In(250), Mm2In(353)) },
            { Excel.XlPaperSize.xlPaperEnvelopeB5, new PaperDimensions(Mm2In(176), Mm2In(250)) },
            { Excel.XlPaperSize.xlPaperEnvelopeB6, new PaperDimensions(Mm2In(176), Mm2In(125)) },
            { Excel.XlPaperSize.xlPaperEnvelopeC3, new PaperDimensions(Mm2In(324), Mm2In(458)) },
            { Excel.XlPaperSize.xlPaperEnvelopeC4, new PaperDimensions(Mm2In(229), Mm2In(324)) },
            { Excel.XlPaperSize.xlPaperEnvelopeC5, new PaperDimensions(Mm2In(162), Mm2In(229)) },
            { Excel.XlPaperSize.xlPaperEnvelopeC6, new PaperDimensions(Mm2In(114), Mm2In(162)) },
            { Excel.XlPaperSize.xlPaperEnvelopeC65, new PaperDimensions(Mm2In(114), Mm2In(229)) },
            { Excel.XlPaperSize.xlPaperEnvelopeDL, new PaperDimensions(Mm2In(110), Mm2In(220)) },
            { Excel.XlPaperSize.xlPaperEnvelopeItaly, new PaperDimensions(Mm2In(110), Mm2In(230)) },
            { Excel.XlPaperSize.xlPaperEnvelopeMonarch, new PaperDimensions(3.875, 7.5) },
            { Excel.XlPaperSize.xlPaperEnvelopePersonal, new PaperDimensions(3.625, 6.5) },
            { Excel.XlPaperSize.xlPaperExecutive, new PaperDimensions(7.5, 10.5) },
            { Excel.XlPaperSize.xlPaperFanfoldLegalGerman, new PaperDimensions(8.5, 13.0) },
            { Excel.XlPaperSize.xlPaperFanfoldStdGerman, new PaperDimensions(8.5, 12.0) },
            { Excel.XlPaperSize.xlPaperFanfoldUS, new PaperDimensions(14.875, 11.0) },
            { Excel.XlPaperSize.xlPaperFolio, new PaperDimensions(8.5, 13.0) },
            { Excel.XlPaperSize.xlPaperLedger, new PaperDimensions(17.0, 11.0) },
            { Excel.XlPaperSize.xlPaperLegal, new PaperDimensions(8.5, 14.0) },
            { Excel.XlPaperSize.xlPaperLetter, new PaperDimensions(8.5, 11.0) },
            { Excel.XlPaperSize.xlPaperLetterSmall, new PaperDimensions(8.5, 11.0) },
            { Excel.XlPaperSize.xlPaperNote, new PaperDimensions(8.5, 11.0) },
            { Excel.XlPaperSize.xlPaperQuarto, new PaperDimensions(Mm2In(215), Mm2In(275)) },
            { Excel.XlPaperSize.xlPaperStatement, new PaperDimensions(5.5, 8.5) },
            { Excel.XlPaperSize.xlPaperTabloid, new PaperDimensions(11.0, 17.0) }
        };

        /// <summary>
        /// Returns null when sheet is null, when either maximum is zero or negative, or when
        /// anything inside throws; the minimum values are not checked here. Shapes are taken into
        /// account before clamping, so a shape beyond the used range can push the size up to the
        /// maximum.
        /// </summary>
        public static PaperSizeEstimate Calculate(Excel.Worksheet sheet,
              Double pageWidthMin, Double pageHeightMin,
              Double pageWidthMax, Double pageHeightMax,
              Logger log) {
            if(sheet == null || pageWidthMax <= 0 || pageHeightMax <= 0) {
                return null;
            }
            try {
                Limits limits = new Limits(pageWidthMin, pageHeightMin, pageWidthMax, pageHeightMax);
                double rawWidth, rawHeight;
                EstimateRawSheetSize(sheet, out rawWidth, out rawHeight);
                AdjustRawSheetSizeDueToShapes(sheet, ref rawWidth, ref rawHeight);
                PaperDimensions rawSheetSizeInches = new PaperDimensions();
                // Clamp example with limits 8x10 to 17x22: a raw 5.2 x 30 inch sheet becomes 8
                // wide (raised to the minimum) and 22 high (cut to the maximum).
                rawSheetSizeInches.Width = limits.ClampWidth(rawWidth);
                rawSheetSizeInches.Height = limits.ClampHeight(rawHeight);
                // If no table entry fits the limits in either orientation, ClosestPaper keeps its
                // defaults, so the result is Letter portrait and the logged deviation is
                // Double.MaxValue.
                ClosestPaper closest = FindClosest(rawSheetSizeInches, limits);

                log.Info("Exceed.CalcSheetPageSize {0} => {1} {2}, deviation={3:R} inches, W={4:R} H={5:R}",
                      sheet.Index, closest.PaperSize, closest.Orientation, closest.Deviation, closest.Width, closest.Height);
                PaperSizeEstimate result = new PaperSizeEstimate();
                result.Size = closest.PaperSize;
                result.Orientation = closest.Orientation;
                return result;
            } catch(Exception x) {
                log.Warn("Excel paper size cannot be estimated: {0}.", x);
                return null;
            }
        }

        private static Double Mm2In(Double mm) {
            // Converts millimetres to inches; for example, 210 mm gives about 8.2677 in.
            return mm * (1.0 / 25.4);
        }

        private static Double Pt2In(Double pt) {
            // Converts points to inches at 72 points per inch; for example, 540 pt gives 7.5 in.
            return pt * (1.0 / 72);
        }

        /// <summary>
        /// Keeps the larger (isMax) or smaller value in oldValue; an equal value leaves it
        /// unchanged.
        /// </summary>
        private static void MinMax(Boolean isMax, ref Double oldValue, Double newValue) {
            if(isMax) {
                if(oldValue < newValue) {
                    oldValue = newValue; // Found better.
                }
            } else {
                if(oldValue > newValue) {
                    oldValue = newValue; // Found better.
                }
            }
        }

        /// <summary>
        /// Walks the table and keeps an entry only when its deviation is strictly lower, so on a
        /// tie the entry met first stays. Width and Height of the result hold the target size, not
        /// the paper's size, and are used only for logging.
        /// </summary>
        private static ClosestPaper FindClosest(PaperDimensions target, Limits limits) {
            ClosestPaper best = new ClosestPaper();
            foreach(KeyValuePair<Excel.XlPaperSize, PaperDimensions> i in __known) {
                Double deviation;
                Excel.XlPageOrientation orientation;
                if(i.Value.Match(target, limits, out deviation, out orientation)) {
                    if(best.Deviation > deviation) {
                        best.PaperSize = i.Key;
                        best.Orientation = orientation;
                        best.Deviation = deviation;
                        best.Width = target.Width;
                        best.Height = target.Height;
                    }
                }
                // Deviation is a sum of absolute differences and so is never negative; reaching
                // zero means an exact fit and nothing can beat it.
                if(best.Deviation <= 0) {
                    break;
                }
            }
            return best;
        }

        /// <summary>
        /// Width is the summed column width and height the summed row height of UsedRange, both
        /// converted from points to inches.
        /// </summary>
        private static void EstimateRawSheetSize(Excel.Worksheet sheet, out Double width, out Double height) {
            Excel.Range used = sheet.UsedRange;
            try {
                Excel.Range usedC = used.Columns;
                Excel.Range usedR = used.Rows;
                // Implicit call to Excel.Range.Width  and
                // Implicit call to Excel.Range.Height .
                width = Pt2In(usedC.Width); // width in inches
                height = Pt2In(usedR.Height); // height in inches
                // The column and row ranges are released only when both measurements succeed,
                // while the used range itself is always released in the finally block.
                Marshal.FinalReleaseComObject(usedC);
                Marshal.FinalReleaseComObject(usedR);
            } finally {
                Marshal.FinalReleaseComObject(used);
            }
        }

        /// <summary>
        /// Takes the largest right edge (Left + Width) and bottom edge (Top + Height) over all
        /// shapes, in points, converts them to inches, and only ever enlarges width and height. For
        /// example, a shape at Left 400 with Width 320 reaches 720 pt, which is 10 in, so a 7.5 in
        /// used width becomes 10.
        /// </summary>
        private static void AdjustRawSheetSizeDueToShapes(Excel.Worksheet sheet, ref Double width,
              ref Double height) {
            Double w = 0;
            Double h = 0;
            Excel.Shapes shapes = sheet.Shapes; // implicit call to Excel.Worksheet.Shapes
            try {
                foreach(Excel.Shape shape in shapes) {
                    try {
                        // A COMException skips only this shape. Other exceptions leave the loop
                        // and reach the catch in Calculate. Each shape is released in finally
                        // either way.
                        MinMax(true, ref w, shape.Left + shape.Width);
                        MinMax(true, ref h, shape.Top + shape.Height);
                    } catch(COMException) {
                        // Lets try to process remaining shapes at least.
                    } finally {
                        Marshal.FinalReleaseComObject(shape);
                    }
                }
            } finally {
                Marshal.FinalReleaseComObject(shapes);
            }

            MinMax(true, ref width, Pt2In(w));
            MinMax(true, ref height, Pt2In(h));
        }

        #region inner classes

        /// <summary>
        /// See <see cref="ExcelPaperSizeEstimator.FindClosest"/>.
        /// </summary>
        class Limits {
            /// <summary>
            /// Inclusive minimum and maximum width and height in inches, shared by the clamping in
            /// Calculate and the fit test in Match.
            /// </summary>
            public Limits(Double MinW, Double MinH, Double MaxW, Double MaxH) {
                this.MinW = MinW;
                this.MinH = MinH;
                this.MaxW = MaxW;
                this.MaxH = MaxH;
            }
            public Double MinW { get; set; }
            public Double MinH { get; set; }
            public Double MaxW { get; set; }
            public Double MaxH { get; set; }

            /// <summary>
            /// Values above MaxW become MaxW, and values below MinW are raised to MinW.
            /// </summary>
            public Double ClampWidth(Double W) {
                return W <= MaxW ? Math.Max(W, MinW) : MaxW;
            }

            public Double ClampHeight(Double H) {
                return H <= MaxH ? Math.Max(H, MinH) : MaxH;
            }

            /// <summary>
            /// Both bounds are inclusive, so a paper exactly at the minimum or maximum fits.
            /// </summary>
            public Boolean Fits(Double W, Double H) {
                return FitsWidth(W) && FitsHeight(H);
            }

            private Boolean FitsWidth(Double W) {
                return MinW <= W && W <= MaxW;
            }

            private Boolean FitsHeight(Double H) {
                return MinH <= H && H <= MaxH;
            }
        }

        /// <summary>
        /// See <see cref="ExcelPaperSizeEstimator.__known" />.
        /// </summary>
        class PaperDimensions {
            /// <summary>
            /// Zero-size default, used for the clamped target and as the base of ClosestPaper.
            /// </summary>
            public PaperDimensions() { Width = 0; Height = 0; }

            public PaperDimensions(Double Width, Double Height) { this.Width = Width; this.Height = Height; }

            public Double Width { get; set; }
            public Double Height { get; set; }

            /// <summary>
            /// Double.MinValue marks an orientation that the limits reject. best1 compares the
            /// paper upright with the target; best2 compares it rotated, so paper width is measured
            /// against target height. On a tie, landscape wins because the portrait test is a
            /// strict less-than. Example with limits 0 to 20: an A4 paper against a target of 11.69
            /// x 8.27 gives 6.84 upright and 0 rotated, so the result is landscape with deviation
            /// 0. Returns false, with deviation MaxValue, when neither orientation fits.
            /// </summary>
            public Boolean Match(PaperDimensions target, Limits limits, out Double deviation, out Excel.XlPageOrientation orientation) {
                Double best1 = Double.MinValue;
                Double best2 = Double.MinValue;
                deviation = Double.MaxValue;
                orientation = Excel.XlPageOrientation.xlPortrait;
                if(limits.Fits(this.Width, this.Height)) {
                    best1 = Math.Abs(this.Width - target.Width) + Math.Abs(this.Height - target.Height);
                }
                if(limits.Fits(this.Height, this.Width)) {
                    best2 = Math.Abs(this.Width - target.Height) + Math.Abs(this.Height - target.Width);
                }
                if(best1 > Double.MinValue) {
                    if(best2 > Double.MinValue) {
                        deviation = Math.Min(best1, best2);
                        orientation = best1 < best2 ? Excel.XlPageOrientation.xlPortrait : Excel.XlPageOrientation.xlLandscape;
                    } else {
                        deviation = best1;
                        orientation = Excel.XlPageOrientation.xlPortrait;
                    }
                    return true;
                }
                if(best2 > Double.MinValue) {
                    deviation = best2;
                    orientation = Excel.XlPageOrientation.xlLandscape;
                    return true;
                }
                return false;
            }


        }

        /// <summary>
        /// See <see cref="ExcelPaperSizeEstimator.FindClosest(PaperDimensions, Limits)" />.
        /// </summary>
        class ClosestPaper : PaperDimensions {
            /// <summary>
            /// Starts at Letter portrait with deviation MaxValue, so the first paper that fits
            /// always replaces it.
            /// </summary>
            internal ClosestPaper() {
                PaperSize = Excel.XlPaperSize.xlPaperLetter;
                Orientation = Excel.XlPageOrientation.xlPortrait;
                Deviation = Double.MaxValue;
            }

            public Excel.XlPaperSize PaperSize { get; set; }
            public Excel.XlPageOrientation Orientation { get; set; }
            public Double Deviation { get; set; }
        }

        #endregion
    }

    /// <summary>
    /// Paper size and orientation estimated by <see cref="ExcelPaperSizeEstimator.Calculate"/>.
    /// </summary>
    internal class PaperSizeEstimate {
        public PaperSizeEstimate() { }

        public Excel.XlPaperSize Size { get; set; }
        public Excel.XlPageOrientation Orientation { get; set; }
    }
}
