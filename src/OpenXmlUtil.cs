/*
 * Extracts pictures placed inside cells of an .xlsx worksheet and saves them as files. The public
 * method copies the workbook to a temp file and reads two rich-data XML entries straight from the
 * zip to build the web-image list and the relationship list. ReadExcelFileDOM then opens the copy
 * with the Open XML SDK and follows each selected cell's rich value to an image part URI. A second
 * zip pass matches those URIs against xl/media entries and copies each match out. The result is
 * one "cell*path|" string, or "***" plus a message when an exception is caught.
 */
using DocumentFormat.OpenXml.Packaging;
using DocumentFormat.OpenXml.Spreadsheet;
using System;
using System.Linq;
using A        = DocumentFormat.OpenXml.Drawing;
using Xdr      = DocumentFormat.OpenXml.Drawing.Spreadsheet;
using Msorvt   = DocumentFormat.OpenXml.Office.Y2022.RichValueRel;
using System.Collections.Generic;
using DocumentFormat.OpenXml.Office2019.Excel.RichData;
using DocumentFormat.OpenXml.Office2021.Excel.RichDataWebImage;
using System.IO.Compression;
using System.IO;
using Ms      = DocumentFormat.OpenXml.Office2013.Drawing.ChartStyle;

namespace XlsxUtil
{
    /// <summary>
    /// Has only static members, so no state is shared between calls; everything moves through
    /// parameters and return values.
    /// </summary>
    public class OpenXmlUtil
    { 
        /// <summary>
        /// Reads letters as base 26 with A=1, e.g. "AB" gives 1*26+2 = 28; expects uppercase, since
        /// 'a' gives 33, and is called only with a non-empty prefix.
        /// </summary>
        private static int ColumnToNumber(string col)
        {
            return col
                .Select(c => c - 'A' + 1)
                .Aggregate((sum, next) => sum * 26 + next);
        }

        /// <summary>
        /// Strips "$" so absolute references parse like plain ones, then splits at the first digit:
        /// "$B$3" becomes "B3", the head "B" gives col 2 and the tail "3" gives row 3. Returns true
        /// only when both are at least 1.
        /// </summary>
        private static bool GetRowColFromAddr(string sAddr, ref int row, ref int col)
        {
            if (sAddr.Length <= 0)
                return false;

            sAddr = sAddr.Replace("$", "");
            for (int i = 0; i < sAddr.Length; ++i)
            {
                char c = sAddr[i];
                // Only characters before the first digit are checked here; anything after it goes
                // to Int32.Parse, so "B3X" throws FormatException instead of returning false.
                if (!char.IsLetterOrDigit(c))
                    return false;

                if (Char.IsDigit(c))
                {
                    string shead = sAddr.Substring(0, i);
                    // A leading digit leaves the head empty and scanning goes on; for "3B4" the
                    // head "3B" gives ColumnToNumber -13*26+2 = -336, which the col check rejects.
                    if (shead.Length > 0)
                    {
                        col = ColumnToNumber(shead);
                        row = Int32.Parse(sAddr.Substring(i));

                        if (col >= 1 && row >= 1)
                            return true;
                        
                        return false;
                    }
                }
            }
            // Reached for an empty string after "$" removal or for an address with no digits, such
            // as "B".
            return false;
        }

        /// <summary>
        /// A null or blank selection selects every cell. "A1:C5" is an inclusive box checked
        /// against the first corner as minimum, so a reversed "C5:A1" matches nothing. A single
        /// address must match exactly. A selection starting with ":" falls through to false.
        /// </summary>
        private static bool CellIsSelected(string sCellAddr, string sSelection)
        {
            if (sSelection == null || sSelection.Trim().Length <= 0)
                return true;

            int row = 0;
            int col = 0;
            if (!GetRowColFromAddr(sCellAddr, ref row, ref col))
                return false;

            if (row <= 0 || col <= 0)
                return false;


            // Example: cell "B3" with "A1:C5" gives row 3 within 1..5 and col 2 within 1..3, so it
            // is selected.
            int pos = sSelection.IndexOf(":");
            if (pos > 0)
            {
                string sadr1 = sSelection.Substring(0, pos);
                string sadr2 = sSelection.Substring(pos + 1);
                int row1 = 0, col1 = 0;
                int row2 = 0, col2 = 0;
                if (GetRowColFromAddr(sadr1, ref row1, ref col1) &&
                    row1 > 0 && col1 > 0 &&
                    GetRowColFromAddr(sadr2, ref row2, ref col2) &&
                    row2 > 0 && col2 > 0 &&
                    col >= col1 && col <= col2 &&
                    row >= row1 && row <= row2)
                {
                    return true;
                }
            }
            else if (pos < 0)
            {
                int r1 = 0, c1 = 0;
                if (GetRowColFromAddr(sSelection, ref r1, ref c1))
                {
                    if (r1 == row && c1 == col)
                        return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Maps each selected cell's reference to the URI of the image part behind it. A cell's vm
        /// attribute leads to a value-metadata record, whose "v" attribute indexes the rich values;
        /// the rich value's S indexes the structures, whose type picks the web or local lookup.
        /// Returns null when both lists are null or there is no workbook part, and an empty
        /// dictionary when no cell resolves.
        /// </summary>
        private static Dictionary<string, string> ReadExcelFileDOM(string fileName, string sheetName, string sSelection, WebImagesSupportingRichData wisrd, Msorvt.RichValueRels rvrs)
        {
            if (wisrd == null && rvrs == null)
                return null;

            Dictionary<string, string> dimages = new Dictionary<string, string>() ;

            // Open the spreadsheet document for read-only access.
            using (SpreadsheetDocument document = SpreadsheetDocument.Open(fileName, false))
            {
                if (document.WorkbookPart == null)
                    return null;

                WorkbookPart wbPart = document.WorkbookPart;
                // Only the first value-metadata element is used; First() throws when there is
                // none, and the caller turns that into a "***" message.
                var vm = wbPart.CellMetadataPart.Metadata.Elements<ValueMetadata>().First();
                if (vm == null)
                    return null;

                // Get the SheetID from Sheet with specified sheetName
                Sheet sheet = wbPart.Workbook.Descendants<Sheet>().FirstOrDefault(s => s.Name.Equals(sheetName));
                string sid = sheet?.Id;

                WorksheetPart wsPart =(WorksheetPart)wbPart.GetPartById(sid);
                // Only the first rich value part and the first structure part are consulted;
                // First() throws if the workbook has none.
                var richValuePart = wbPart.RdRichValueParts.First();
                var richValueStructurePart = wbPart.CT_RdRichValueStructureParts.First();
                OpenXmlPart wi = null;
                OpenXmlPart rdi = null;
                // Finds the web-image and rich-value-relationship parts by URI text and stops once
                // both are found; their child relationships later turn ids into image URIs.
                foreach (var p in wbPart.Parts)
                {
                    if (p.OpenXmlPart.Uri.ToString().IndexOf("rdRichValueWebImage.xml") > 0)
                    {
                        wi = p.OpenXmlPart;
                    }
                    else if (p.OpenXmlPart.Uri.ToString().IndexOf("richValueRel.xml") > 0)
                    {
                        rdi = p.OpenXmlPart;
                    }

                    if (wi != null && rdi != null)
                        break;
                }


                SheetData sd = wsPart.Worksheet.Elements<SheetData>().First();
                foreach (Row r in sd.Elements<Row>())
                {
                    foreach (var c in r.Elements<Cell>())
                    {
                        if (CellIsSelected(c.CellReference, sSelection))
                        { 
                            // vm is 1-based, and 0 or absent means the cell has no rich value;
                            // vm="2" reads ChildElements[1].
                            if (c.ValueMetaIndex != null && c.ValueMetaIndex > 0)
                            {
                                // The first child of the metadata block carries the "v" attribute,
                                // a 0-based index into the rich value list.
                                var vmi = vm.ChildElements[(int)c.ValueMetaIndex.Value - 1].FirstChild.GetAttribute("v", "");
                                var rv = richValuePart.RichValueData.Elements<RichValue>().ElementAt(Int32.Parse(vmi.Value));                             
                                var rvs = richValueStructurePart.RichValueStructures.Elements<RichValueStructure>().ElementAt((int)rv.S.Value);  

                                if (string.Compare(rvs.T.ToString(), "_webImage", true) == 0)
                                {
                                    // The rich value's first child is a position in the supporting
                                    // list and its second child is a kind code; web images accept
                                    // "5" or "1", local images only "5".
                                    if (string.Compare(rv.ChildElements[1].InnerText, "5", true) == 0 || string.Compare(rv.ChildElements[1].InnerText, "1", true) == 0)
                                    {
                                        if (wisrd != null)
                                        {
                                            int posIndex= Int32.Parse(rv.ChildElements[0].InnerText);
                                            // A child at that position of another element type
                                            // gives null and the cell is skipped.
                                            var wisd = wisrd.ChildElements.ElementAt(posIndex) as WebImageSupportingRichData;
                                            if (wisd == null)
                                                continue;
                                            // The blip's relationship id is looked up among the
                                            // web-image part's child parts, and the part URI
                                            // found, such as "/xl/media/image1.png", is what the
                                            // media pass compares against.
                                            string sv = wi.Parts.FirstOrDefault(s => s.RelationshipId.Equals(wisd.BlipWebImageSupportingRichDataRelationship.Id)).OpenXmlPart.Uri.ToString();
                                            if( sv != null && sv.Length>0)
                                                dimages.Add(c.CellReference, sv);
                                        }
                                    }
                                    continue;
                                }
                                else if (string.Compare(rvs.T.ToString(), "_localImage", true) == 0)
                                {
                                    if (string.Compare(rv.ChildElements[1].InnerText, "5", true) == 0)
                                    {
                                        if (rvrs != null)
                                        {
                                            int posIndex = Int32.Parse(rv.ChildElements[0].InnerText);
                                            // Local images resolve through the richValueRels list:
                                            // the position picks a relationship entry, whose Id is
                                            // then found among the richValueRel part's child
                                            // parts.
                                            var rvst = rvrs.ChildElements.ElementAt(posIndex) as Msorvt.RichValueRelRelationship;                                
                                            if (rvst != null)
                                            {
                                                string sv = rdi.Parts.FirstOrDefault(s => s.RelationshipId.Equals(rvst.Id)).OpenXmlPart.Uri.ToString();
                                                if (sv != null && sv.Length > 0)
                                                {
                                                    dimages.Add(c.CellReference, sv);
                                                }
                                            }
                                        }
                                        
                                    }
                                    continue;
                                }

                            }
                        }

                    }
                }
            }
            return dimages;
        }

        /// <summary>
        /// Gets image path from location in excel
        /// </summary>
        /// <param name="sWorkbookPath">file path</param>
        /// <param name="sWorksheet">worksheet within excel where picture is located</param>
        /// <param name="sSelection">address of cell including picture, can be null</param>
        /// <param name="sOutputDir">decompressed images are saved into this directory</param>
        /// <returns>string containing address/image file path combinations</returns>
        public static string GetImagesPathsPlacedInCell(string sWorkbookPath, string sWorksheet, string sSelection, string sOutputDir)
        {
            WebImagesSupportingRichData wisrd = null;
            Msorvt.RichValueRels rvrs = null;

            string ret = string.Empty;

            if (sWorkbookPath == null || sWorkbookPath.Length <= 0)
                return ret;

            // The comparison is exact and case-sensitive, so "Book.XLSX" and .xlsm files return an
            // empty string.
            if( Path.GetExtension(sWorkbookPath) != ".xlsx")
                return ret; 

            string sTempDocument = string.Empty;
            try
            {
                // GetTempFileName already creates an empty file at that path, so the copy must
                // overwrite it.
                sTempDocument = Path.GetTempFileName();
                File.Copy(sWorkbookPath, sTempDocument, true);
                
                // The first pass reads the two rich-data entries as raw text, not through the SDK.
                using (ZipArchive archiver = new ZipArchive(
                new FileStream(sTempDocument, FileMode.Open, FileAccess.Read, FileShare.Read), ZipArchiveMode.Read))
                {
                    foreach (var entry in archiver.Entries)
                    {
                        if (entry.FullName.StartsWith("xl/richData/rdRichValueWebImage.xml"))
                        {
                            using (StreamReader reader = new StreamReader(entry.Open()))
                            {
                                string sDoc = reader.ReadToEnd();
                                // Text before the root tag, such as the XML declaration, is cut
                                // off so the constructor gets only the root element; a missing tag
                                // makes IndexOf -1, Substring throws, and the generic catch
                                // reports it.
                                int pos = sDoc.IndexOf("<webImagesSrd ");
                                string s = sDoc.Substring(pos);
                                wisrd = new WebImagesSupportingRichData(s);
                            }
                            
                        }
                        else if (entry.FullName.StartsWith("xl/richData/richValueRel.xml"))
                        {
                            using (StreamReader reader = new StreamReader(entry.Open()))
                            {
                                string sDoc = reader.ReadToEnd();
                                int pos = sDoc.IndexOf("<richValueRels ");
                                string s = sDoc.Substring(pos);
                                rvrs = new Msorvt.RichValueRels(s);
                            }

                        }
                    }                        
                }

                //Read the sheet as a dictionary of cell names and image file path names.
                Dictionary<string, string> dimages = ReadExcelFileDOM(sTempDocument, sWorksheet, sSelection, wisrd, rvrs);
                // Nothing to extract, so the result stays empty.
                if( dimages == null || dimages.Count <= 0)
                {
                    File.Delete(sTempDocument);
                    return ret;
                }

                // For each media entry, looks for map values equal to "/" plus the entry name.
                // Several cells pointing at the same image each get their own file.
                using (ZipArchive archiver = new ZipArchive(
                    new FileStream(sTempDocument, FileMode.Open, FileAccess.Read, FileShare.Read), ZipArchiveMode.Read))
                {
                    foreach (var entry in archiver.Entries)
                    {
                        if (entry.FullName.StartsWith("xl/media/") )
                        {
                            foreach (KeyValuePair<string, string> kv in dimages)
                            {
                                string sCellAddr = kv.Key;
                                string sImageUri = kv.Value;

                                if (sImageUri != null && sImageUri.Length > 0 && string.Compare(sImageUri, @"/" + entry.FullName) == 0)
                                {
                                    // Tries suffixes _0 to _999 for the output name; an
                                    // IOException moves on to the next suffix while the output
                                    // folder exists, any other error reaches the outer catch and
                                    // comes back as a "***" message, and a successful copy stops
                                    // the loop.
                                    for (int l = 0; l < 1000; l++)
                                    {
                                        // E.g. workbook "Book.xlsx", sheet "Sheet1", cell "B3",
                                        // first try gives "Book_Sheet1_B3_0.png" in sOutputDir.
                                        // FileMode.Create overwrites an existing file, so the
                                        // suffix moves on only after an IOException, such as a
                                        // locked file.
                                        string sNewImagePath = Path.Combine(sOutputDir,
                                        Path.GetFileNameWithoutExtension(sWorkbookPath) + "_" + sWorksheet + "_" + sCellAddr + "_" + l.ToString() + Path.GetExtension(entry.FullName));
                                        try
                                        {
                                            using (FileStream fileStream = new FileStream(sNewImagePath, FileMode.Create, FileAccess.Write))
                                            {
                                                if (fileStream.CanWrite)
                                                {
                                                    using (Stream entryStream = entry.Open())
                                                        entryStream.CopyTo(fileStream);
                                                    // Each saved image adds "B3*<path>|", so the string
                                                    // ends with "|" whenever it holds at least one
                                                    // entry.
                                                    ret += sCellAddr + "*" + sNewImagePath + "|";
                                                    break;
                                                }
                                            }
                                        }
                                        catch (IOException) when (Directory.Exists(sOutputDir))
                                        {
                                            // file io exception
                                        }
                                    }
                                    continue;
                                }
							}
						}
                    }
                }

                // Normal exit: removes the temp copy before returning the collected pairs.
                if (sTempDocument.Length > 0)
                    File.Delete(sTempDocument);

            }
            catch (IOException iox)
            {
                // Covers IOExceptions from the copy, both zip passes and the SDK read; ret is
                // replaced, so pairs already gathered are dropped and the caller sees only the
                // "***" prefix and message.
                if (sTempDocument.Length > 0)
                    File.Delete(sTempDocument);
                ret = "***" + iox.Message;
                return ret;
            }
            catch (Exception x)
            {
                // Same handling for any other exception, such as parse failures, missing parts or
                // an empty First() sequence.
                if (sTempDocument.Length > 0)
                    File.Delete(sTempDocument);
                ret = "***" + x.Message;
                return ret;
            }

            return ret;
        } 
    }
}
