using SelteRio;
using Xunit;

namespace SelteRio.Tests
{
    public class PDFTests
    {
        [Fact]
        public void WordWrapBreaksAtSpacesAndPunctuationKeepsLineBreaksAndCutsLongWords()
        {
            Assert.Equal(new[] { "The quick", "brown fox", "jumps" }, PDF.WordWrap("The quick brown fox jumps", 10));
            Assert.Equal(new[] { "one,", "two.", "three" }, PDF.WordWrap("one,two.three", 5));
            Assert.Equal(new[] { "ab", "", "cd" }, PDF.WordWrap("ab\r\ncd", 50));
            Assert.Equal(new[] { "ab", "cdefg", "hijkl", "mnop" }, PDF.WordWrap("ab cdefghijklmnop", 5));
            Assert.Equal(new[] { "" }, PDF.WordWrap("", 5));
        }
    }
}
