/*
 * Tests the PDF report class against AppClass.Instance's shared dtcInfo, which ReportForSlot1
 * replaces with one slot of codes before a PDF is built. WordWrap is checked on its own as a
 * static helper.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharp.Fonts;
using SelteRio;
using Xunit;

namespace SelteRio.Tests
{
    public class PDFTests
    {
        // Every face is drawn with DejaVu Sans, as no Windows fonts are here.
        private class DejaVuFontResolver : IFontResolver
        {
            public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
            {
                return new FontResolverInfo("DejaVuSans");
            }

            public byte[] GetFont(string faceName)
            {
                // The face name is not checked: every request reads the same font file from a
                // fixed system path, which must exist where the tests run.
                return File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
            }
        }

        private static PDF ReportForSlot1(params string[] statuses)
        {
            // The resolver is global to PdfSharp; ?? keeps one already set instead of replacing it
            // on each call.
            GlobalFontSettings.FontResolver = GlobalFontSettings.FontResolver ?? new DejaVuFontResolver();
            AppClass.DTCInfo slot = new AppClass.DTCInfo();
            for (int i = 0; i < statuses.Length; i++)
            {
                // Keys run 0, 1, 2 in status order, so three statuses give the codes P0100, P0101
                // and P0102.
                slot.dtcData.Add(i, new AppClass.DTCData { dtcNumber = "P010" + i, ecuName = "PCM", distance = "120km", dtcDescription = "Mass air flow circuit", dtcStatus = statuses[i] });
            }
            AppClass.Instance.dtcInfo = new Dictionary<int, AppClass.DTCInfo> { { 1, slot } };
            return new PDF();
        }

        [Fact]
        public void ReportLeavesTheSlotsStatusCodesAsRead()
        {
            PDF pdf = ReportForSlot1("3", "03", "7");
            // The report is drawn in full; with no display here, its save dialog then fails to open
            // (WinForms cannot start).
            Assert.Throws<TypeInitializationException>(() => pdf.CreateDTCPDF(1, "SALGA2BJ7LA000001", false, DateTime.Now, "DA-VINA", "1234", "Dealer", "1 High Street", "", "Town", "", "UK", "AB1 2CD", "5", "8", "Menu", "AB12 CDE"));
            // The status strings come back unchanged, "03" keeping its leading zero, so drawing
            // the report does not rewrite slot data.
            Assert.Equal(new[] { "3", "03", "7" }, AppClass.Instance.dtcInfo[1].dtcData.Values.Select(d => d.dtcStatus));
        }

        [Fact]
        public void ReportFailurePassesOnToTheCaller()
        {
            PDF pdf = ReportForSlot1("3");
            // Here null replaces the text argument after "1234", and the exception it raises
            // reaches the test unwrapped.
            Assert.Throws<NullReferenceException>(() => pdf.CreateDTCPDF(1, "SALGA2BJ7LA000001", false, DateTime.Now, "DA-VINA", "1234", null, "1 High Street", "", "Town", "", "UK", "AB1 2CD", "5", "8", "Menu", ""));
        }

        [Fact]
        public void WordWrapBreaksAtSpacesAndPunctuationKeepsLineBreaksAndCutsLongWords()
        {
            Assert.Equal(new[] { "The quick", "brown fox", "jumps" }, PDF.WordWrap("The quick brown fox jumps", 10));
            // At width 5, "one,two.three" breaks after each punctuation mark, the mark staying on
            // the line before.
            Assert.Equal(new[] { "one,", "two.", "three" }, PDF.WordWrap("one,two.three", 5));
            Assert.Equal(new[] { "ab", "cd" }, PDF.WordWrap("ab\r\ncd", 50));
            // Words longer than the width are cut into width-sized pieces: "cdefghijklmnop" gives
            // 5, 5 and 4 characters.
            Assert.Equal(new[] { "ab", "cdefg", "hijkl", "mnop" }, PDF.WordWrap("ab cdefghijklmnop", 5));
            Assert.Equal(new[] { "" }, PDF.WordWrap("", 5));
        }
    }
}
