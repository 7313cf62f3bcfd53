/*
 * Tests that call OpenXmlUtil.GetImagesPathsPlacedInCell on a sample workbook and check both the
 * returned string and the files written to a fresh output folder. A success result is a run of
 * "cell*savedPath|" entries, and each saved file is named from the workbook name, sheet, cell and
 * "_0.png". Other tests cover a cell or range selection, a sheet without pictures, a non-.xlsx
 * name and missing input or output paths.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace XlsxUtil.Tests
{
    public class OpenXmlUtilTests
    {
        private static readonly string Workbook = Path.Combine(AppContext.BaseDirectory, "data", "cells.xlsx");

        private static string NewFolder()
        {
            // The "N" format drops hyphens, and a new GUID per call keeps tests from sharing
            // output files.
            string dir = Path.Combine(Path.GetTempPath(), "xlsxutil-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        [Fact]
        public void WholeSheetSavesEveryPictureWithItsBytes()
        {
            string dir = NewFolder();
            string ret = OpenXmlUtil.GetImagesPathsPlacedInCell(Workbook, "Sheet1", null, dir);

            string[] expected = { "B2", "C3", "D4" };
            // The trailing "|" after the last entry is part of the expected string.
            Assert.Equal(string.Concat(expected.Select(c => c + "*" + Path.Combine(dir, "cells_Sheet1_" + c + "_0.png") + "|")), ret);
            using (ZipArchive zip = ZipFile.OpenRead(Workbook))
            {
                for (int i = 0; i < expected.Length; i++)
                {
                    var stored = new MemoryStream();
                    // Assumes image1 to image3 in the package belong to B2, C3 and D4 in that
                    // order.
                    using (Stream s = zip.GetEntry("xl/media/image" + (i + 1) + ".png").Open())
                        s.CopyTo(stored);
                    Assert.Equal(stored.ToArray(), File.ReadAllBytes(Path.Combine(dir, "cells_Sheet1_" + expected[i] + "_0.png")));
                }
            }
        }

        [Theory]
        [InlineData("C3", "C3")]
        [InlineData("A1:C3", "B2,C3")]
        public void SelectionPicksOnlyItsCells(string selection, string cells)
        {
            string ret = OpenXmlUtil.GetImagesPathsPlacedInCell(Workbook, "Sheet1", selection, NewFolder());

            // RemoveEmptyEntries drops the empty piece after the final "|", and each entry's cell
            // is the text before "*".
            Assert.Equal(cells, string.Join(",", ret.Split('|', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('*')[0])));
        }

        [Fact]
        public void SheetWithoutPicturesGivesEmptyAndLeavesNoTemporaryCopy()
        {
            string tmp = NewFolder();
            string old = Environment.GetEnvironmentVariable("TMPDIR");
            // Path.GetTempPath reads TMPDIR on Unix, so any temporary copy left behind would land
            // in this folder.
            Environment.SetEnvironmentVariable("TMPDIR", tmp);
            try
            {
                Assert.Equal("", OpenXmlUtil.GetImagesPathsPlacedInCell(Workbook, "Sheet2", null, NewFolder()));
                Assert.Empty(Directory.GetFiles(tmp));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TMPDIR", old);
            }
        }

        [Fact]
        public void NameNotEndingInXlsxGivesEmpty()
        {
            // The .xls file does not exist, so an empty result rather than "***" shows the name is
            // checked before the file.
            Assert.Equal("", OpenXmlUtil.GetImagesPathsPlacedInCell(Path.ChangeExtension(Workbook, ".xls"), "Sheet1", null, NewFolder()));
        }

        [Fact]
        public void MissingFileOrOutputFolderGivesErrorMessage()
        {
            Assert.StartsWith("***", OpenXmlUtil.GetImagesPathsPlacedInCell(Path.Combine(NewFolder(), "missing.xlsx"), "Sheet1", null, NewFolder()));
            Assert.StartsWith("***", OpenXmlUtil.GetImagesPathsPlacedInCell(Workbook, "Sheet1", null, Path.Combine(NewFolder(), "missing")));
        }
    }
}
