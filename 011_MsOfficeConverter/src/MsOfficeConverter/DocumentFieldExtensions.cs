/*
 * Extension methods that change a Word document through COM interop: they lock FillIn and Ref
 * fields, insert a two-column table at the start of the document, and shrink pictures that
 * overflow the page's text area. The field methods pass a predicate and an action to the private
 * CoreFields chain. That chain walks each section's headers, body and footers, applies the action
 * to matching fields, updates every visited field and returns how many fields it visited. Most
 * intermediate COM objects are released with Marshal.FinalReleaseComObject as soon as they are no
 * longer needed, mostly in finally blocks, so their runtime wrappers drop their Word references
 * promptly.
 */
using Microsoft.Office.Interop.Word;
using MsOfficeConverter.Data;
using MsOfficeConverter.Interfaces;
using MsOfficeConverter.Logging;
using System;
using System.Runtime.InteropServices;

namespace MsOfficeConverter
{
    internal static class DocumentFieldExtensions
    {
        /// <summary>
        /// COM error code that, when setting ShowCodes raises it, ends the walk over the current
        /// Fields collection instead of being ignored; other COM errors from that setter are
        /// swallowed.
        /// </summary>
        private const int ShowCodesErrorCode = -2146822463;

        /// <summary>
        /// Locks every FillIn field found by the walk, so Word's field updates, including the
        /// Update call CoreFields makes right after the lock, leave its result as it is. The walk
        /// also updates every other visited field, and the count CoreFields returns is discarded.
        /// </summary>
        public static void LockFillInFields(this global::Microsoft.Office.Interop.Word._Document doc)
        {
            global::Microsoft.Office.Interop.Word._Document word = doc;
            bool cond0(global::Microsoft.Office.Interop.Word.Field field)
                => field.Type == global::Microsoft.Office.Interop.Word.WdFieldType.wdFieldFillIn; // field.Type == global::Microsoft.Office.Interop.Word.WdFieldType.wdFieldFillIn
            var action0 = (global::System.Action<global::Microsoft.Office.Interop.Word.Field>)(field => field.Locked = true);
            word.CoreFields(cond0, action0);
        }

        //Используется для предотвращения обновления Mark-а, если в документе содержится FillIn и Ref
        public static void LockRefFields(this global::Microsoft.Office.Interop.Word._Document doc)
        {
            global::Microsoft.Office.Interop.Word._Document word = doc;
            // Same walk as LockFillInFields but matching Ref fields only; non-Ref fields are still
            // updated.
            Func<global::Microsoft.Office.Interop.Word.Field, bool> cond = (global::Microsoft.Office.Interop.Word.Field field) => field.Type == global::Microsoft.Office.Interop.Word.WdFieldType.wdFieldRef;
            var action = (global::System.Action<global::Microsoft.Office.Interop.Word.Field>)(field => field.Locked = true);
            word.CoreFields(cond, action);
        }

        /// <summary>
        /// Locks FillIn and Ref fields in one pass and returns the number of fields visited, which
        /// counts all fields and not just matching ones; e.g. a section whose body holds 2 FillIn,
        /// 1 Ref and 4 Page fields adds 7 to the result.
        /// </summary>
        public static int LockFillInAndRefFields(this global::Microsoft.Office.Interop.Word._Document pDoc)
        {
            return pDoc.CoreFields(
                target => target.Type == global::Microsoft.Office.Interop.Word.WdFieldType.wdFieldFillIn
                       || target.Type == global::Microsoft.Office.Interop.Word.WdFieldType.wdFieldRef,
                target => target.Locked = true);
        }

        #region ApplyWordHeader

        /// <summary>
        /// Inserts a table at the start of the document with one row per header line: column 1
        /// holds the line's first entry in bold, column 2 its second entry. It does nothing when
        /// Lines is null or empty; FontSize and FontFamily are applied only when set, while
        /// FontColor is always applied.
        /// </summary>
        public static void ApplyWordHeader(this global::Microsoft.Office.Interop.Word._Document doc, global::MsOfficeConverter.Interfaces.IWordApplication app, global::MsOfficeConverter.WordHeader header)
        {
            if(header.Lines == null || header.Lines.Count == 0)
            {
                return;
            }

            int iRows = header.Lines.Count;
            int iCols = header.Lines[0].Count; // Rows[0] and all others -- is subset
            // Only the first row's length is checked. Every row is read at indexes 0 and 1, so a
            // shorter row throws ArgumentOutOfRangeException while filling, after the table has
            // been inserted.
            if (iCols != 2)
            {
                throw new global::System.NotSupportedException(global::A.MD.B(34170));
            }

            // An empty range at position 0 makes Tables.Add place the table before any existing
            // content.
            global::Microsoft.Office.Interop.Word.Range range = doc.Range(0, 0);

            global::Microsoft.Office.Interop.Word.Tables tables = doc.Tables;
            // Когда тег header пустой, то может быть и crash
            global::Microsoft.Office.Interop.Word.Table table = tables.Add(range, iRows, iCols);
            // The Tables collection is only needed for Add, so it is released at once; the
            // returned Table is kept and released in the finally block.
            global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(tables);

            global::Microsoft.Office.Interop.Word.Column column = table.Columns.Item(1);
            float fPageColW = column.Width; // Ширина всей страницы
            float fLeftW = app.MillimetersToPoints(27f); // Ширина левой ячейки
            column.Width = fLeftW; // Left column
            global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(column);

            column = table.Columns.Item(2);
            // Right column width, assuming both new columns start equal: doubling the first
            // column's original width gives the table's full width, and the left column's share is
            // taken off. For example, two 240 pt columns with a left column of about 76.5 pt leave
            // about 403.5 pt.
            column.Width = fPageColW * 2f - fLeftW; // Right column
            global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(column);

            global::Microsoft.Office.Interop.Word.Range tableRange = table.Range;

            global::Microsoft.Office.Interop.Word.ParagraphFormat pFormat = tableRange.ParagraphFormat;
            pFormat.Alignment = Microsoft.Office.Interop.Word.WdParagraphAlignment.wdAlignParagraphLeft;
            global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(pFormat);

            var font = tableRange.Font;
            // Reset clears character formatting inherited from the insertion point; the
            // assignments that follow switch off bold, italic, strikethrough, underline, emboss,
            // engrave and outline on the whole table before the per-cell settings.
            font.Reset();
            font.Bold = 0;
            font.Italic = 0;
            font.StrikeThrough = 0;
            font.Underline = WdUnderline.wdUnderlineNone;
            font.Emboss = 0;
            font.Engrave = 0;
            font.Outline = 0;

            try
            {
                // Задание шрифта для текста
                if (header.FontSize > 0)
                {
                    // A FontSize of 0, which WordHeader keeps when no size was parsed, leaves
                    // Word's size unchanged.
                    font.Size = header.FontSize;
                }
                if (!string.IsNullOrEmpty(header.FontFamily))
                {
                    font.Name = header.FontFamily; // Times New Roman Cyr
                }
                // The order is BGR.
                font.Color = (WdColor)(header.FontColor.R + (header.FontColor.G << 8) + (header.FontColor.B << 16)); // Black=0

                // The color set above packs red into the low byte, green into the next and blue
                // into the third, so R=0x12, G=0x34, B=0x56 gives 0x563412. Rows are then filled
                // one by one, and Word's Cell indexes are 1-based, hence iRow + 1.
                for (int iRow = 0; iRow < iRows; iRow++)
                {
                    var cell = table.Cell(iRow + 1, 1);
                    var cell_range = cell.Range;
                    var cell_range_font = cell_range.Font;

                    // Only the left cell is made bold; the right cell keeps the table-wide
                    // non-bold setting.
                    cell_range_font.Bold = 1;
                    cell_range.Text = header.Lines[iRow][0];

                    global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(cell_range_font);
                    global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(cell_range);
                    global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(cell);

                    cell = table.Cell(iRow + 1, 2);
                    cell_range = cell.Range;
                    cell_range.Text = header.Lines[iRow][1];
                    global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(cell_range);
                    global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(cell);
                }
            }
            finally
            {
                // Runs whether or not filling succeeds; pFormat and the two Column objects were
                // already released after use.
                global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(tableRange);
                global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(font);
                global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(table);
                global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(range);
            }
        }
        #endregion

        #region PictureLimits

        /// <summary>
        /// Shrinks pictures that reach past the text area, taken from the document's PageSetup as
        /// page size minus margins. Floating pictures that overflow are logged whether or not they
        /// get scaled; inline pictures are logged when scaled.
        /// </summary>
        public static void ApplyPictureLimits(this global::Microsoft.Office.Interop.Word._Document doc, global::MsOfficeConverter.Logging.Logger logger)
        {
            Microsoft.Office.Interop.Word.PageSetup pageSetup = doc.PageSetup;
            // PageWidth is 595.3 for A4 portrait.
            float fWidth = pageSetup.PageWidth - pageSetup.LeftMargin - pageSetup.RightMargin;
            // Example: A4 portrait, 595.3 × 841.9 pt with 72 pt margins, gives fWidth 451.3 and
            // fHeight 697.9.
            float fHeight = pageSetup.PageHeight - pageSetup.TopMargin - pageSetup.BottomMargin;

            try
            {
                // Anchoring shapes
                global::Microsoft.Office.Interop.Word.Shapes shapes = doc.Shapes;
                try
                {
                    foreach (Microsoft.Office.Interop.Word.Shape shape in shapes)
                    {
                        try
                        {
                            // Exceptions are not caught inside this loop: the finally only
                            // releases the shape, so a COM error stops the remaining shapes and
                            // propagates out of the method.
                            shape.Select(true);
                            // Negative Left values are treated as 0 in both the overflow test and
                            // the ratio.
                            float fLeft = (shape.Left > 0 ? shape.Left : 0);
                            if (shape.Type == global::Microsoft.Office.Core.MsoShapeType.msoPicture)
                            {
                                // Overflow test: the right edge is compared with the text width
                                // and Top + Height with the text height, with Top used as read.
                                if (shape.Width + fLeft > fWidth || shape.Top + shape.Height > fHeight)
                                {
                                    shape.LockAnchor = 0; // MsoTriState

                                    if (shape.Left < pageSetup.LeftMargin) // 72
                                    {
                                        shape.Left = 0;
                                    }

                                    float wo = shape.Width;
                                    float h0 = shape.Height;
                                    shape.LockAspectRatio = global::Microsoft.Office.Core.MsoTriState.msoFalse;
                                    // The smaller of the horizontal and vertical fit factors
                                    // scales both dimensions, so the proportions stay the same.
                                    // With fWidth 451.3, fLeft 100 and Width 500 the horizontal
                                    // factor is 0.7026; with fHeight 697.9, Top 100 and Height 400
                                    // the vertical factor is 1.49. The picture therefore becomes
                                    // about 351 × 281 pt.
                                    float fRatio = Math.Min((fWidth - fLeft) / shape.Width, (fHeight - shape.Top) / shape.Height);
                                    // A ratio of 1 or more means no overflow by that measure. A
                                    // ratio of 0 or less occurs when the shape starts at or past
                                    // the right or bottom limit. Scaling is skipped in both cases.
                                    if (fRatio > 0 && fRatio < 1)
                                    {
                                        // msoFalse makes the factor apply to the current size, and
                                        // scaling from the top-left keeps Left and Top where they
                                        // are.
                                        shape.ScaleWidth(fRatio,
                                            global::Microsoft.Office.Core.MsoTriState.msoFalse,
                                            global::Microsoft.Office.Core.MsoScaleFrom.msoScaleFromTopLeft);
                                        shape.ScaleHeight(fRatio,
                                            global::Microsoft.Office.Core.MsoTriState.msoFalse,
                                            global::Microsoft.Office.Core.MsoScaleFrom.msoScaleFromTopLeft);
                                    }

                                    // Records the size before and after, the ratio and the limits
                                    // for every overflowing picture, including those left
                                    // unscaled.
                                    logger.Debug(global::A.MD.B(34289), shape.Type, wo, h0, fRatio, shape.Width, shape.Height, fWidth, fHeight);
                                }
                            }
                        }
                        finally
                        {
                            global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shape);
                        }
                    }
                }
                finally
                {
                    global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shapes);
                }

                {
                    global::Microsoft.Office.Interop.Word.InlineShapes inlineShapes = doc.InlineShapes;
                    try
                    {
                        foreach (Microsoft.Office.Interop.Word.InlineShape shape in inlineShapes)
                        {
                            try
                            {
                                if (shape.Type == global::Microsoft.Office.Interop.Word.WdInlineShapeType.wdInlineShapePicture // 3
                                    && shape.Width > fWidth)
                                {
                                    shape.Select();
                                    shape.LockAspectRatio = global::Microsoft.Office.Core.MsoTriState.msoFalse;
                                    // Используем как ограничитель только width
                                    float fRatio = fWidth / shape.Width;
                                    if (fRatio > 0)
                                    {
                                        float wo = shape.Width;
                                        float h0 = shape.Height;
                                        // ScaleWidth is a percentage; when Word reports a positive
                                        // value it is multiplied by the ratio, otherwise the
                                        // absolute Width is. For example, a 600 pt picture at
                                        // ScaleWidth 100 against a text width of 451.3 gets ratio
                                        // 0.752 and ScaleWidth 75.2.
                                        if (shape.ScaleWidth > 0)
                                        {
                                            shape.ScaleWidth *= fRatio;
                                        }
                                        else
                                        {
                                            shape.Width *= fRatio;
                                        }

                                        // Height is scaled by the same width-based ratio, so the
                                        // picture keeps its shape even though the aspect lock was
                                        // turned off above.
                                        if (shape.ScaleHeight > 0)
                                        {
                                            shape.ScaleHeight *= fRatio;
                                        }
                                        else
                                        {
                                            shape.Height *= fRatio;
                                        }

                                        logger.Debug(global::A.MD.B(34451), shape.Type, wo, h0, fRatio, shape.Width, shape.Height, fWidth, fHeight);
                                    }
                                }
                            }
                            finally
                            {
                                global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(shape);
                            }
                        }
                    }
                    finally
                    {
                        global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(inlineShapes);
                    }
                }

            }
            finally
            {
                global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(pageSetup);
            }
        }
        #endregion PictureLimits

        #region CoreFields

        /// <summary>
        /// Walks each section in the order headers, body, footers, applies pAction to every field
        /// that satisfies pPredicate, and returns the total number of fields visited. Headers are
        /// processed only when HeaderDistance is nonzero or cannot be read; footers follow the same
        /// rule with FooterDistance. When the processed headers or footers turn out empty and the
        /// distance was actually read, that distance is set to 0, and any failure in doing so is
        /// ignored.
        /// </summary>
        private static int CoreFields(this global::Microsoft.Office.Interop.Word._Document pDoc,
            Func<global::Microsoft.Office.Interop.Word.Field, bool> pPredicate,
            Action<global::Microsoft.Office.Interop.Word.Field> pAction)
        {
            Microsoft.Office.Interop.Word.Sections S = pDoc.Sections;
            // A null Sections collection yields 0 without touching the document.
            if (S == null)
            {
                return 0;
            }
            int iFields = 0;

            try
            {
                foreach (Microsoft.Office.Interop.Word.Section section in S)
                {
                    if (section != null)
                    {
                        Microsoft.Office.Interop.Word.PageSetup pSetup = section.PageSetup;
                        try
                        {
                            float hdistance;
                            try
                            {
                                hdistance = pSetup.HeaderDistance;
                            }
                            // COMException: 'Could not get the HeaderDistance property. The PageSetup collection is empty.' - Excel
                            // InvalidCastException: 'Не удается привести объект COM типа "System.__ComObject" к типу интерфейса "Microsoft.Office.Interop.Excel.PageSetup". Эта операция ClassInterfaceAttribute.AutoDual по умолчанию не поддерживается для объектов, загружаемых библиотеками COM без типов.' - Word
                            catch
                            {
                                // -1 marks an unreadable distance: the headers are still
                                // processed, but the > -0.5 test below keeps HeaderDistance from
                                // being reset.
                                hdistance = -1;
                            }
                            // A distance of exactly 0 skips this section's headers entirely,
                            // including any fields they hold.
                            if (hdistance > 0 || hdistance < 0)
                            {
                                Microsoft.Office.Interop.Word.HeadersFooters headers = section.Headers;
                                bool bEmptyHeaders;
                                try
                                {
                                    bEmptyHeaders = CoreHeadersFooters(pPredicate, pAction, headers, ref iFields);
                                }
                                finally
                                {
                                    global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(headers);
                                }
                                // Example: with a distance of 35.4 and empty headers,
                                // HeaderDistance becomes 0; with the -1 marker and empty headers,
                                // it is left alone.
                                if (bEmptyHeaders && hdistance > -0.5)
                                {
                                    // Level Up docx.
                                    try
                                    {
                                        pSetup.HeaderDistance = 0;
                                    }
                                    catch { }
                                }
                            }

                            {
                                Microsoft.Office.Interop.Word.Range pRange = section.Range;
                                try
                                {
                                    // The section's main range is processed whatever the header
                                    // and footer distances are.
                                    iFields += pRange.CoreFields(pPredicate, pAction);
                                }
                                finally
                                {
                                    global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(pRange);
                                }
                            }
                            {
                                float fDistance;
                                try
                                {
                                    fDistance = pSetup.FooterDistance;
                                }
                                catch
                                {
                                    fDistance = -1;
                                    // InvalidCastException: 'Не удается привести объект COM типа "System.__ComObject" к типу интерфейса "Microsoft.Office.Interop.Excel.PageSetup". Эта операция ClassInterfaceAttribute.AutoDual по умолчанию не поддерживается для объектов, загружаемых библиотеками COM без типов.' - Excel
                                }
                                // Same rules as the header distance: -1 marks an unreadable value,
                                // and 0 skips the footers along with their fields.
                                if (fDistance > 0 || fDistance < 0)
                                {
                                    Microsoft.Office.Interop.Word.HeadersFooters footers = section.Footers;
                                    bool bEmptyFooters;
                                    try
                                    {
                                        bEmptyFooters = CoreHeadersFooters(pPredicate, pAction, footers, ref iFields);
                                    }
                                    finally
                                    {
                                        global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(footers);
                                    }
                                    if (bEmptyFooters && fDistance > -0.5)
                                    {
                                        // Level Up docx.
                                        try
                                        {
                                            pSetup.FooterDistance = 0;
                                        }
                                        catch { }
                                    }
                                }
                            }
                        }
                        finally
                        {
                            global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(pSetup);
                        }
                    }
                }
                return iFields;
            }
            finally
            {
                global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(S);
            }
        }

        /// <summary>
        /// Runs the field walk on every HeaderFooter in the collection and adds each one's visited
        /// count to iFields. Returns true only when none of them holds a field or any text other
        /// than empty or the string it is compared with.
        /// </summary>
        private static bool CoreHeadersFooters(Func<global::Microsoft.Office.Interop.Word.Field, bool> pPredicate, Action<global::Microsoft.Office.Interop.Word.Field> pAction, Microsoft.Office.Interop.Word.HeadersFooters headers, ref int iFields)
        {
            // Предполагается, что First/Secondary Page Header-Footer per Section выключен.
            bool bEmpty = true;
            foreach (Microsoft.Office.Interop.Word.HeaderFooter header in headers)
            {
                if (header != null)
                {
                    Microsoft.Office.Interop.Word.Range range = header.Range;
                    try
                    {
                        int iSomeFields = range.CoreFields(pPredicate, pAction);
                        iFields += iSomeFields;
                        // A header counts as non-empty if it has any field, or if its Text is
                        // neither empty nor equal to the looked-up string; a header with no fields
                        // and only that string stays empty.
                        if (iSomeFields > 0 || (!string.IsNullOrEmpty(range.Text) && range.Text != global::A.MD.B(34625)))
                        {
                            bEmpty = false;
                        }
                    }
                    finally
                    {
                        global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(range);
                        // Both the range and the HeaderFooter item are released here, so the
                        // caller releases only the collection.
                        global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(header);
                    }
                }
            }

            return bEmpty;
        }

        /// <summary>
        /// Gets the range's Fields collection, runs the field walk on it and releases the
        /// collection even if the walk throws.
        /// </summary>
        private static int CoreFields(this global::Microsoft.Office.Interop.Word.Range pRange, Func<global::Microsoft.Office.Interop.Word.Field, bool> pPredicate, Action<global::Microsoft.Office.Interop.Word.Field> pAction)
        {
            var fields = pRange.Fields;
            try
            {
                return fields.CoreFields(pPredicate, pAction);
            }
            finally
            {
                global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(fields);
            }
        }

        /// <summary>
        /// Visits each field in the collection: counts it, runs pAction when pPredicate matches,
        /// then calls Update on every non-null field regardless of the predicate and turns
        /// ShowCodes off. The count includes non-matching fields and, because the increment comes
        /// before the null check, null entries too.
        /// </summary>
        private static int CoreFields(this global::Microsoft.Office.Interop.Word.Fields fields,
            Func<global::Microsoft.Office.Interop.Word.Field, bool> pPredicate,
            Action<global::Microsoft.Office.Interop.Word.Field> pAction)
        {
            int iFields = 0;
            foreach (global::Microsoft.Office.Interop.Word.Field field in fields)
            {
                iFields++;
                if (field != null)
                {
                    try
                    {
                        if (pPredicate(field))
                        {
                            pAction(field);
                        }
                        // Update runs after the action, so a field locked just before keeps its
                        // result, while unlocked fields get fresh results; the return value is not
                        // used.
                        var ok = field.Update();
                        try
                        {
                            field.ShowCodes = false; // Из режима [AltF9] выйти.
                        }
                        catch (global::System.Runtime.InteropServices.COMException e)
                        {
                            // This code ends the loop for the rest of the collection: later fields
                            // are neither counted nor updated. Any other COMException from
                            // ShowCodes is ignored and the loop goes on.
                            if (e.ErrorCode == ShowCodesErrorCode)
                            {
                                break;
                            }
                        }
                    }
                    finally
                    {
                        // Runs on every exit, including break and exceptions from the predicate,
                        // the action or Update, which propagate to the caller.
                        global::System.Runtime.InteropServices.Marshal.FinalReleaseComObject(field);
                    }
                }
            }
            return iFields;
        }

        #endregion CoreFields
    }
}
