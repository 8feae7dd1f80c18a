/*
 * Prepares an Excel workbook for conversion: formulas matching one of four search texts and also
 * containing a marker are overwritten, and on request file name and path codes are removed from
 * page headers and footers. ProcessWorkbook first tries to clear the workbook's Final flag, then
 * asks IsProcessingRequired about each worksheet; if one qualifies, CloneWorkbookContent rebuilds
 * the content in a new workbook, the original is closed and released, and the caller's ref is
 * pointed at the copy. After that every unprotected worksheet is cleaned in place. COM references
 * are released explicitly, and WorksheetCollection caches worksheet references so they can be
 * released together.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading;

namespace MsOfficeConverter.Spreadsheets
{
	using Excel = Microsoft.Office.Interop.Excel;

	// common operations
	internal class WorkbookPreprocessor
	{
		/// <summary>
		/// Header and footer codes; RemoveFields strips the four file name and path codes, while
		/// detection below uses only the two lower-case ones.
		/// </summary>
		internal const string PageNumberCode = "&P";
		internal const string PageCountCode = "&N";
		const string FileNameLowerCode = "&f";
		const string FileNameCode = "&F";
		const string PathLowerCode = "&z";
		const string PathCode = "&Z";

		/// <summary>
		/// Search texts for Range.Find; a found cell counts only if its formula also contains
		/// AddInMarker.
		/// </summary>
		const string FceInteriorFormula = "<.'!'>[OLK.XLA]MSONFCE.INTERIOR";
		const string FceInteriorFormulaShort = "<'!'>[OLK.XLA]MSONFCE.INTERIOR";
		const string FloodCellInteriorFormula = "<'!'>[OLK.XLA]MSONFLOODCELL.INTERIOR";
		const string FolderRotationInteriorFormula = "<'!'>[OLK.XLA]FORMFLDRROTATION.INTERIOR";
		const string AddInMarker = "*<OLK.XLA>";

		/// <summary>
		/// Detection compares ignoring case, so these two codes also match their upper-case forms.
		/// </summary>
		static readonly string[] FileHeaderCodes = new[] { FileNameLowerCode, PathLowerCode };

		public static void ProcessWorkbook(ref Excel.Workbook workbook, bool processHeaderFooter, MsOfficeConverter.Logging.Logger logger)
		{
			try
			{
				// A failure here is only logged, and processing goes on with the flag as it was.
				workbook.Final = false;
			}
			catch
			{
				logger.Warn("Failed to unmark as final a spreadsheet file.");
			}

			bool processed = false;

			// The collection owns the worksheet references it yields, so the loop bodies never
			// release them.
			using (var COMObjects = new WorksheetCollection(workbook.Sheets))
			{
				foreach (Excel.Worksheet worksheet in COMObjects)
				{
					// IsProcessingRequired may also unprotect the sheet it checks; the scan stops
					// at the first sheet that qualifies, so later sheets are not examined.
					if (IsProcessingRequired(
	                       workbook,
	                       worksheet,
	                       processHeaderFooter,
	                       logger
	                   ))
					{
						processed = true;
						break;
					}
				}

				logger.Debug("WB Processed: {0}", processed);

				if (processed)
				{
					logger.Debug("Processing spreadsheet");

					var stopwatch = Stopwatch.StartNew();

					// Kept so the original can still be closed after the ref parameter points at
					// the clone; if cloning throws, the assignment never happens and the caller
					// keeps the original.
					var originalWorkbook = workbook;
					try
					{
						workbook = CloneWorkbookContent(
	                            workbook,
	                            logger
	                        );
					}
					catch (Exception ex)
					{
						throw new Exception("Failed to clone the file content.", ex);
					}
					try
					{
						// Saved true with SaveChanges false closes the original without writing
						// it; the release in the finally runs even if Close throws.
						originalWorkbook.Saved = true;
						originalWorkbook.Close(
						    false,
						    Type.Missing,
						    false
						);
					} finally
					{
						Marshal.FinalReleaseComObject(originalWorkbook);
					}

					// Releases the cached original worksheets and their Sheets collection and
					// points the next enumeration at the clone; this also drops the partial cache
					// left by the early break above, while an unprocessed run scanned every sheet
					// and left a complete cache.
					COMObjects.Reset(workbook.Sheets);

					logger.Debug("Spreadsheet processing: {0} ms", stopwatch.ElapsedMilliseconds);
				}

				foreach (Excel.Worksheet worksheet in COMObjects)
				{
					// Protected sheets are left untouched; only unprotected ones are edited in
					// place.
					if (worksheet.ProtectContents)
						continue;

					int index = worksheet.Index;

					logger.Debug("WS Processing: {0}", index);

					Excel.Range usedRange = worksheet.UsedRange;
					try
					{
						// Runs for every unprotected sheet, whether or not the workbook was
						// cloned.
						ReplaceAddInFormulas(usedRange);

						// The continue still runs the finally, so usedRange is released.
						if (!processHeaderFooter)
							continue;

						var pageSetup = worksheet.PageSetup;
						try
						{
							logger.Debug("WS {0}: Modifying page header/footer start ", index);
							var modified = RemoveHeaderFooterFields(pageSetup);
							logger.Debug(
								modified
									? "WS {0}: Modifying page header/footer end. Modified: True"
									: "WS {0}: Modifying page header/footer end. Modified: False",
								index
							);
						}
						finally
						{
							Marshal.FinalReleaseComObject(pageSetup);
						}
					}
					finally
					{
						Marshal.FinalReleaseComObject(usedRange);

						logger.Debug("WS Processing End: {0}", index);
					}
				}
			}
		}

		/// <remarks>
		/// Function is case insensitive.
		/// </remarks>
		public static bool HeaderFooterContains(Excel.PageSetup pageSetup, string text)
		{
			return HeaderFooterContainsAny(
	           pageSetup,
	           new[] { text }
	       );
		}

		static bool HeaderFooterContainsAny(Excel.PageSetup pageSetup, ICollection<string> texts)
		{
			// The six header and footer sections are checked in turn; null or empty ones are
			// skipped, and the first section holding any of the texts as a substring returns true.
			foreach (var p in new[] {
				pageSetup.LeftHeader,
				pageSetup.CenterHeader,
				pageSetup.RightHeader,
				pageSetup.LeftFooter,
				pageSetup.CenterFooter,
				pageSetup.RightFooter
			})
			{
				if (string.IsNullOrEmpty(p))
					continue;

				foreach (var r in texts)
				{
					if (p.IndexOf(r, StringComparison.OrdinalIgnoreCase) >= 0)
						return true;
				}
			}
			return false;
		}

		static bool ContainsMarkedFormula(Excel.Range range, string what, string marker)
		{
			// Only the first cell Find returns is examined.
			var found = range.Find(
	            what,
	            Missing.Value,
	            Excel.XlFindLookIn.xlFormulas,
	            Missing.Value,
	            Missing.Value,
	            Excel.XlSearchDirection.xlNext,
	            Missing.Value,
	            Missing.Value,
	            Missing.Value
	        );
			if (found == null)
				return false;
			var formula = found.Formula as string;
			// The marker must appear after the first character of the formula; a formula beginning
			// with it does not count. The found cell is released before returning.
			bool result = formula != null && formula.IndexOf(marker, StringComparison.OrdinalIgnoreCase) > 0;
			Marshal.FinalReleaseComObject(found);
			return result;
		}

		static void ReplaceMarkedFormulas(Excel.Range range, string what, string marker)
		{
			var found = range.Find(
	            what,
	            Missing.Value,
	            Excel.XlFindLookIn.xlFormulas,
	            Missing.Value,
	            Missing.Value,
	            Excel.XlSearchDirection.xlNext,
	            Missing.Value,
	            Missing.Value,
	            Missing.Value
	        );

			// The loop ends when FindNext returns null or comes back to the first match left
			// unchanged; overwritten cells no longer hold the search text, so they are not found
			// again. Example: matches at A1 (marked), B2 (unmarked), C3 (marked): A1 and C3 are
			// overwritten, B2 is recorded, and the search stops when it wraps back to B2.
			string firstFoundAddress = null;
	        while (found != null)
	        {
	            if (firstFoundAddress == found.get_Address(Missing.Value, Missing.Value, Excel.XlReferenceStyle.xlA1, Missing.Value, Missing.Value))
	            {
	                // We have looped.
	                Marshal.FinalReleaseComObject(found);
	                break;
	            }

	            bool replaced = false;
	            var formula = found.Formula as string;
	            if (formula != null)
	            {
	                if (formula.IndexOf(marker, StringComparison.OrdinalIgnoreCase) > 0)
	                {
	                    // The whole formula is overwritten with the fixed text, not just the
	                    // matched part.
	                    found.Formula = "XXXl";
	                    replaced = true;
	                }
	            }

	            // Only an unchanged match can anchor the wrap check, since an overwritten cell
	            // would not be found again.
	            if (!replaced && firstFoundAddress == null)
	            {
	                firstFoundAddress = found.get_Address(Missing.Value, Missing.Value, Excel.XlReferenceStyle.xlA1, Missing.Value, Missing.Value);
	            }

	            // FindNext continues after the current cell, so found is released only once next
	            // has been obtained.
	            var next = range.FindNext(found);
				Marshal.FinalReleaseComObject(found);
	            found = next;
			}
		}

		static void ReplaceAddInFormulas(Excel.Range range)
		{
			// Only a boolean false skips the search; true or any non-boolean value reaches
			// SpecialCells.
			var hasFormula = range.HasFormula;
			if (!(hasFormula is bool && !(bool)hasFormula))
			{
				var formulaCells = range.SpecialCells(
	               Excel.XlCellType.xlCellTypeFormulas,
	               Missing.Value
	           );
				try
				{
					// All four search texts are looked for within the formula cells only, with the
					// same marker.
					ReplaceMarkedFormulas(formulaCells, FceInteriorFormula, AddInMarker);
					ReplaceMarkedFormulas(formulaCells, FceInteriorFormulaShort, AddInMarker);
					ReplaceMarkedFormulas(formulaCells, FloodCellInteriorFormula, AddInMarker);
					ReplaceMarkedFormulas(formulaCells, FolderRotationInteriorFormula, AddInMarker);
				}
				finally
				{
					Marshal.FinalReleaseComObject(formulaCells);
				}
			}
		}

		static bool RemoveHeaderFooterFields(Excel.PageSetup pageSetup)
		{
			// Each section is read, stripped and written back only when RemoveFields changed it,
			// so untouched sections are never assigned.
			bool bool_modified_result = false;

			string value_candidate = null;

			// LeftHeader
			value_candidate = pageSetup.LeftHeader;
			if (RemoveFields(ref value_candidate))
			{
				pageSetup.LeftHeader = value_candidate;
				bool_modified_result = true;
			}

			// CenterHeader
			value_candidate = pageSetup.CenterHeader;
			if (RemoveFields(ref value_candidate))
			{
				pageSetup.CenterHeader = value_candidate;
				bool_modified_result = true;
			}

			// RightHeader
			value_candidate = pageSetup.RightHeader;
			if (RemoveFields(ref value_candidate))
			{
				pageSetup.RightHeader = value_candidate;
				bool_modified_result = true;
			}

			// LeftFooter
			value_candidate = pageSetup.LeftFooter;
			if (RemoveFields(ref value_candidate))
			{
				pageSetup.LeftFooter = value_candidate;
				bool_modified_result = true;
			}

			// CenterFooter
			value_candidate = pageSetup.CenterFooter;
			if (RemoveFields(ref value_candidate))
			{
				pageSetup.CenterFooter = value_candidate;
				bool_modified_result = true;
			}

			// RightFooter
			value_candidate = pageSetup.RightFooter;
			if (RemoveFields(ref value_candidate))
			{
				pageSetup.RightFooter = value_candidate;
				bool_modified_result = true;
			}

			// True when at least one of the six sections was rewritten.
			return bool_modified_result;
		}

		static bool RemoveFields(ref string text)
		{
			// Null or empty text is left as it is and reports no change.
			if (string.IsNullOrEmpty(text))
				return false;

			// Plain case-sensitive replacements. Example: "Page &P - &F" becomes "Page &P - " and
			// true is returned; page number and page count codes are kept.
			var result = text
				.Replace(FileNameLowerCode, string.Empty)
				.Replace(FileNameCode, string.Empty)
				.Replace(PathLowerCode, string.Empty)
				.Replace(PathCode, string.Empty);
			bool modified = result != text;
			text = result;
			return modified;
		}

		/// <summary>
		/// A "random" fail may happen when accessing the Columns property.
		/// </summary>
		static Excel.Range GetColumns(Excel.Range range)
		{
			// At most 11 attempts: the first plus 10 retries, each after a 50 ms sleep, about 500
			// ms of waiting in all. Any other COM error, or the eleventh failure, is rethrown.
			var retryCount = 10;

			while (true)
			{
				try
				{
					return range.Columns;
				}
				catch (COMException ex)
				{
					if (ex.ErrorCode == unchecked((int)0x80010108u)) // RPC_E_DISCONNECTED
					{
						if (--retryCount >= 0)
						{
							Thread.Sleep(50);
							continue;
						}
					}
					throw;
				}
			}
		}

		/// <summary>
		/// A "random" fail may happen when accessing the Rows property.
		/// </summary>
		static Excel.Range GetRows(Excel.Range range)
		{
			// Same retry rule as GetColumns: at most 11 attempts, 50 ms apart, only for the
			// disconnected error.
			var retryCount = 10;

			while (true)
			{
				try
				{
					return range.Rows;
				}
				catch (COMException ex)
				{
					if (ex.ErrorCode == unchecked((int)0x80010108u)) // RPC_E_DISCONNECTED
					{
						if (--retryCount >= 0)
						{
							Thread.Sleep(50);
							continue;
						}
					}
					throw;
				}
			}
		}

		static Excel.Workbook CloneWorkbookContent(Excel.Workbook workbook, MsOfficeConverter.Logging.Logger logger)
		{
			Excel.Workbook newWorkbook;
			// The new workbook is created in the same Excel instance as the source; the Workbooks
			// collection is released whether Add returns or throws.
			var workbooks = workbook.Application.Workbooks;
			try
			{
			    newWorkbook = workbooks.Add(
	                Missing.Value
	            );
			}
			finally
			{
				Marshal.FinalReleaseComObject(workbooks);
			}

			var existingWorksheets = workbook.Sheets;
			var newWorksheets = newWorkbook.Sheets;

			// The new workbook's first sheet is the anchor: every added or copied sheet goes
			// before it, so sheets land in source order and the anchor stays last.
			var sheet = (Excel.Worksheet)newWorksheets[1];
			// Built from the current tick count in hex, so the anchor's name differs from the
			// source names copied later.
			sheet.Name = "<MissingName_" + DateTime.Now.Ticks.ToString("X");

			var fileName = System.IO.Path.GetFileName(workbook.FullName);
			// Formulas in the new sheets that begin with either prefix are rewritten in the third
			// pass; for Book.xlsx these are =[Book.xlsx] and ='[Book.xlsx].
			var extern1 = "=[" + fileName + "]";
			var extern2 = "='[" + fileName + "]";

			// 1-based position of the current source sheet; since pass one keeps positions
			// aligned, the same index addresses the matching sheet in the new workbook.
			int sheetIndex = 0;

			try
			{
				// Pass one builds the sheet layout: a blank worksheet for each source worksheet,
				// and the chart itself for each chart sheet.
				try
				{
					// Copy charts.
					foreach (var sheetObject in existingWorksheets)
					{
						try
						{
							++sheetIndex;
							var worksheet = sheetObject as Excel.Worksheet;
							if (worksheet != null)
							{
								// Only a worksheet at the same position is created here; its
								// content is filled in pass two.
								var addedWorksheet = (Excel.Worksheet)newWorksheets.Add(
							        sheet,
							        Missing.Value,
							        Missing.Value,
							        Missing.Value
							    );
								Marshal.FinalReleaseComObject(addedWorksheet);
							}
							else if ((sheetObject as Excel.Chart) is Excel.Chart c)
							{
								Excel.Chart nc = null;

								try
								{
									// Sheet count before copying, used to tell whether Copy added
									// a sheet.
									var c1 = newWorksheets.Count;

									// Very hidden charts are not copied.
									if (c.Visible != Excel.XlSheetVisibility.xlSheetVeryHidden)
									{
										c.Copy(
	                                        sheet,
	                                        Missing.Value
	                                    );
									}

									// An unchanged count means nothing was copied, as with a very
									// hidden chart; a very hidden chart is added instead so later
									// indexes still line up.
									if (c1 == newWorksheets.Count)
									{
										// chart was not copied
										// so a very hidden one is added in its place
										nc = newWorksheets.Add(
									        sheet,
									        Type.Missing,
									        Type.Missing,
									        Excel.XlSheetType.xlChart
									    ) as Excel.Chart;
										nc.Visible = Excel.XlSheetVisibility.xlSheetVeryHidden;
									}
									else
	                                {
	                                    // The copied chart sits at sheetIndex and takes the source
	                                    // chart's visibility.
	                                    object newSheet = newWorksheets[sheetIndex];
	                                    try
	                                    {
	                                        nc = newSheet as Excel.Chart;
	                                        if (nc != null)
	                                        { nc.Visible = c.Visible; }
	                                    }
	                                    finally
	                                    {
	                                        Marshal.FinalReleaseComObject(newSheet);

	                                        // Cleared so the outer finally does not release the
	                                        // same object a second time.
	                                        nc = null;
	                                    }
	                                }
								}
								finally
								{
									if (nc != null)
										Marshal.FinalReleaseComObject(nc);
								}
							}
						}
						finally
						{
							// Each source sheet is released after its pass; the next pass
							// enumerates the collection again.
							if (sheetObject != null)
								Marshal.FinalReleaseComObject(sheetObject);
						}
					}

					// Copy non chart worksheets.
					sheetIndex = 0;
					foreach (var sheetObject in existingWorksheets)
					{
						try
						{
							++sheetIndex;

							// Chart sheets were handled in pass one, but sheetIndex still counts
							// them so indexes match.
							var oldWorksheet = sheetObject as Excel.Worksheet;
							if (oldWorksheet == null)
								continue;

							logger.Debug($"Original worksheet: {sheetIndex}");

							var oldRange = oldWorksheet.UsedRange;

							var newWorksheet = (Excel.Worksheet)newWorksheets[sheetIndex];

							var newRange = newWorksheet.UsedRange;
							try
							{
								// The source used range is copied into the new sheet's used range,
								// then the source name is taken over; the anchor's distinct name
								// keeps that rename from clashing.
								var result = oldRange.Copy(newRange);
								newWorksheet.Name = oldWorksheet.Name;

			                    Excel.Range oldRangeColumns = null;
			                    Excel.Range newRangeColumns = null;
			                    try
			                    {
			                        // Widths are set one column at a time across the used range,
			                        // column i of the source onto column i of the destination.
			                        oldRangeColumns = GetColumns(oldRange);
			                        newRangeColumns = GetColumns(newRange);
								    var count1 = oldRangeColumns.Count;
			                        logger.Debug($"Old Range Columns: {count1}");
								    for (var i = 1; i <= count1; ++i)
								    {
			                            Excel.Range oldCol = null;
			                            Excel.Range newCol = null;
			                            try
			                            {
			                                oldCol = oldRangeColumns[i];
			                                newCol = newRangeColumns[i];
										    newCol.ColumnWidth = oldCol.ColumnWidth;
									    }
									    catch (COMException ex)
									    {
										    // A disconnected error on one column is logged and
										    // that column skipped; any other COM error aborts the
										    // clone.
										    if (ex.ErrorCode != unchecked((int)0x80010108u)) // RPC_E_DISCONNECTED
											    throw;

										    logger.Warn($"Copying range: {i}: RPC_E_DISCONNECTED exception");
									    }
									    finally
									    {
			                                if (newCol != null)
			                                { Marshal.FinalReleaseComObject(newCol); }
			                                if (oldCol != null)
			                                { Marshal.FinalReleaseComObject(oldCol); }
									    }
								    }
			                    }
			                    finally
			                    {
			                        if (newRangeColumns != null)
			                        { Marshal.FinalReleaseComObject(newRangeColumns); }
			                        if (oldRangeColumns != null)
			                        { Marshal.FinalReleaseComObject(oldRangeColumns); }
			                    }

			                    Excel.Range oldRangeRows = null;
			                    Excel.Range newRangeRows = null;
			                    try
			                    {
			                        // Row heights follow the same pattern and error rule as the
			                        // column widths.
			                        oldRangeRows = GetRows(oldRange);
			                        newRangeRows = GetRows(newRange);
			                        var count2 = oldRangeRows.Count;
			                        logger.Debug($"Old Range Rows: {count2}");
			                        for (var i = 1; i <= count2; ++i)
								    {
			                            Excel.Range oldRow = null;
			                            Excel.Range newRow = null;
			                            try
			                            {
			                                oldRow = oldRangeRows[i];
			                                newRow = newRangeRows[i];
										    newRow.RowHeight = oldRow.RowHeight;
									    }
									    catch (COMException ex)
									    {
										    if (ex.ErrorCode != unchecked((int)0x80010108u)) // RPC_E_DISCONNECTED
											    throw;

										    logger.Warn($"Copying range: {i}: RPC_E_DISCONNECTED exception");
									    }
									    finally
									    {
			                                if (newRow != null)
			                                { Marshal.FinalReleaseComObject(newRow); }
			                                if (oldRow != null)
			                                { Marshal.FinalReleaseComObject(oldRow); }
									    }
								    }
			                    }
			                    finally
			                    {
			                        if (newRangeRows != null)
			                        { Marshal.FinalReleaseComObject(newRangeRows); }
			                        if (oldRangeRows != null)
			                        { Marshal.FinalReleaseComObject(oldRangeRows); }
			                    }

							    // Visibility is applied after content and sizes have been copied.
							    newWorksheet.Visible = oldWorksheet.Visible;
							}
							finally
							{
								Marshal.FinalReleaseComObject(oldRange);
								Marshal.FinalReleaseComObject(newWorksheet);
								Marshal.FinalReleaseComObject(newRange);
							}
						    logger.Debug($"Copied worksheet: {sheetIndex}");
						}
						finally
						{
							if (sheetObject != null)
							{
								Marshal.FinalReleaseComObject(sheetObject);
							}
						}
					}

					// Fix formulas.
					sheetIndex = 0;
					// Pass three rewrites formulas in the new sheets that begin with a reference
					// to the source file name.
					foreach (var sheetObject in existingWorksheets)
					{
						try
						{
							++sheetIndex;

							var oldWorksheet = sheetObject as Excel.Worksheet;
							if (oldWorksheet == null)
								continue;

							logger.Debug($"Fixing worksheet formulas: {sheetIndex}");

							var newWorksheet = (Excel.Worksheet)newWorksheets[sheetIndex];

							var newRange = newWorksheet.UsedRange;
							try
							{
				                var hasFormulaObject = newRange.HasFormula;
								// Same guard as in ReplaceAddInFormulas: only a boolean false
								// skips SpecialCells.
								if (!(hasFormulaObject is bool && !(bool)hasFormulaObject))
								{
									var formulaCells = newRange.SpecialCells(
				                        Excel.XlCellType.xlCellTypeFormulas,
				                        Missing.Value
				                    );
									try
									{
										foreach (Excel.Range cell in formulaCells)
										{
											try
											{
												var formula = cell.Formula as string;
												if (string.IsNullOrEmpty(formula))
													continue;
												// Only a reference at the very start is rewritten.
												// With Book.xlsx, extern1 is 12 characters, so
												// =[Book.xlsx]Sheet1!A1 loses 11 characters from
												// index 1 and becomes =Sheet1!A1.
												if (formula.StartsWith(extern1))
												{
													cell.Formula = formula.Remove(1, extern1.Length - 1);
												}
												else
												if (formula.StartsWith(extern2))
												{
													// The quoted form keeps =' and drops [Book.xlsx], so
													// ='[Book.xlsx]My Sheet'!A1 becomes ='My Sheet'!A1.
													cell.Formula = formula.Remove(2, extern2.Length - 2);
												}
											}
											finally
											{
												Marshal.FinalReleaseComObject(cell);
											}
										}
									}
									finally
									{
										Marshal.FinalReleaseComObject(formulaCells);
									}
								}
							}
							finally
							{
								Marshal.FinalReleaseComObject(newWorksheet);
								Marshal.FinalReleaseComObject(newRange);
							}
							logger.Debug($"Fixed worksheet formulas: {sheetIndex}");
						}
						finally
						{
							if (sheetObject != null)
							{
								Marshal.FinalReleaseComObject(sheetObject);
							}
						}
					}
				}
				catch
				{
					// On any failure the new workbook reference is released and the error
					// rethrown, so ProcessWorkbook wraps it and the caller keeps the source.
					Marshal.FinalReleaseComObject(newWorkbook);
					throw;
				}
			}
			finally
			{
				// Runs on success and failure alike; the anchor sheet itself stays in the returned
				// workbook.
				Marshal.FinalReleaseComObject(sheet);
				Marshal.FinalReleaseComObject(newWorksheets);
				Marshal.FinalReleaseComObject(existingWorksheets);
			}

			return newWorkbook;
		}

		static bool IsProcessingRequired(Excel.Workbook workbook, Excel.Worksheet worksheet, bool processHeaderFooter, MsOfficeConverter.Logging.Logger logger)
		{
			// Shortcuts: an unprotected sheet in a workbook not marked final never qualifies, and
			// a protected sheet in a final workbook always does, with no scan. The other two
			// combinations go on to the formula and header/footer checks.
			if (!worksheet.ProtectContents)
			{
				if (!workbook.Final)
					return false;
			}

			if (worksheet.ProtectContents)
			{
				if (workbook.Final)
					return true;
			}

			bool processingRequired;
			var usedRange = worksheet.UsedRange;
			try
			{
				// Stops at the first search text that matches.
				processingRequired = ContainsMarkedFormula(usedRange, FceInteriorFormula, AddInMarker)
					|| ContainsMarkedFormula(usedRange, FceInteriorFormulaShort, AddInMarker)
					|| ContainsMarkedFormula(usedRange, FloodCellInteriorFormula, AddInMarker)
					|| ContainsMarkedFormula(usedRange, FolderRotationInteriorFormula, AddInMarker);

				if (!processingRequired)
				{
					// Headers and footers are checked only when requested and no formula matched.
					if (processHeaderFooter)
					{
						var pageSetup = worksheet.PageSetup;
						try
						{
							processingRequired = HeaderFooterContainsAny(
	                               pageSetup,
	                               FileHeaderCodes
	                           );
						}
						finally
						{
							Marshal.FinalReleaseComObject(pageSetup);
						}
					}
				}

				if (processingRequired)
				{
					// A protected sheet reaches this point only when the workbook was not final at
					// the check above, so after a successful empty-password unprotect the result
					// normally becomes false and the sheet, now unprotected, is cleaned in place
					// by ProcessWorkbook instead of forcing a clone.
					if (worksheet.ProtectContents)
					{
						try
						{
							worksheet.Unprotect(string.Empty);
							// Real processing will happen if the workbook is marked as "Final".
							processingRequired = workbook.Final;
						}
						catch (Exception ex)
						{
							// If unprotecting fails, the result stays true and the workbook is
							// cloned.
							logger.Debug(
								"Index: {0}, Failed to unprotect the worksheet. Exception: {1}", 
								worksheet.Index, 
								ex.Message
							);
						}
					}
				}
			}
			finally
			{
				Marshal.FinalReleaseComObject(usedRange);
			}
			return processingRequired;
		}

		/// <summary>
		/// Enumerates only the Worksheet members of a Sheets collection and owns their COM
		/// references: they are cached on first enumeration and released together by Reset or
		/// Dispose, while chart sheets met on the way are released at once.
		/// </summary>
		private class WorksheetCollection : Disposable, IEnumerable<Excel.Worksheet>
		{
			private Excel.Sheets sheets;

			private List<Excel.Worksheet> worksheets;

			public WorksheetCollection(Excel.Sheets sheets)
			{
				this.sheets = sheets;
			}

			IEnumerator IEnumerable.GetEnumerator()
			{
				return GetEnumerator();
			}

			public IEnumerator<Excel.Worksheet> GetEnumerator()
			{
				// Later enumerations replay the cache without rereading Sheets; if the first
				// enumeration stopped early, the cache holds only the sheets yielded so far.
				if (worksheets != null)
				{
					foreach (var c in worksheets)
					{
						yield return c;
					}
				}
				else
				{
					// The list fills while yielding, so a sheet enters the cache only as the
					// caller advances.
					worksheets = new List<Excel.Worksheet>(sheets.Count);
					foreach (var c in sheets)
					{
						if (!(c is Excel.Worksheet d))
						{
							Marshal.FinalReleaseComObject(c);
							continue;
						}

						worksheets.Add(d);
						yield return d;
					}
				}
			}

			/// <summary>
			/// Releases every cached worksheet and the current Sheets, then takes newSheets;
			/// Dispose calls this with null.
			/// </summary>
			public void Reset(Excel.Sheets newSheets)
			{
				if (worksheets != null)
				{
					foreach (var c in worksheets)
					{
						Marshal.FinalReleaseComObject(c);
					}

					worksheets = null;
				}

				if (sheets != null)
				{
					Marshal.FinalReleaseComObject(sheets);
				}

				sheets = newSheets;
			}

			protected override void Dispose(bool disposing)
			{
				try
				{
					if (!Disposed)
					{
						// References are released only on an explicit Dispose, not on the
						// finalizer path.
						if (disposing)
						{
							Reset(null);
						}
					}
				}
				finally
				{
					base.Dispose(disposing);
				}
			}
		}
	}
}
