/*
 * Tests AldetoLibrary's registry settings under HKCU Software\AldetoReceiver, its single-tag XML
 * reader and its trace numbers. It also tests how pwEpicReader names card brands from the leading
 * digits.
 */
using System;
using Microsoft.Win32;
using Xunit;

namespace pwEpicInterface.Tests
{
    public class AldetoLibraryTests
    {
        [Fact]
        public void SettingIsWrittenAndReadBackUnderAldetoReceiver()
        {
            // The key is created first because, as the end of the test shows, SetRegistryKey
            // writes only into a key that already exists.
            Registry.CurrentUser.CreateSubKey(@"Software\AldetoReceiver").Dispose();
            try
            {
                AldetoLibrary.SetRegistryKey(AldetoLibrary.REG_ALLOW_DEBIT, "1");
                Assert.True(AldetoLibrary.GetRegistryKey(AldetoLibrary.REG_ALLOW_DEBIT));
                Assert.Equal("1", AldetoLibrary.GetRegistryKeyStr(AldetoLibrary.REG_ALLOW_DEBIT));
                AldetoLibrary.SetRegistryKey(AldetoLibrary.REG_ALLOW_DEBIT, "0");
                Assert.False(AldetoLibrary.GetRegistryKey(AldetoLibrary.REG_ALLOW_DEBIT));
            }
            finally
            {
                Registry.CurrentUser.DeleteSubKeyTree(@"Software\AldetoReceiver", false);
            }
            // With the key deleted the write is dropped: the flag reads false and the string reads
            // empty, and neither call throws.
            AldetoLibrary.SetRegistryKey(AldetoLibrary.REG_ALLOW_DEBIT, "1");
            Assert.False(AldetoLibrary.GetRegistryKey(AldetoLibrary.REG_ALLOW_DEBIT));
            Assert.Equal("", AldetoLibrary.GetRegistryKeyStr(AldetoLibrary.REG_ALLOW_DEBIT));
        }

        [Fact]
        public void GetXmlValueReadsOneTag()
        {
            Assert.Equal("APPROVAL", AldetoLibrary.GetXmlValue("<RESULT>APPROVAL</RESULT>", "RESULT"));
            // Without a closing tag the value is empty.
            Assert.Equal("", AldetoLibrary.GetXmlValue("<RESULT>APPROVAL", "RESULT"));
        }

        [Fact]
        public void TraceNumberIsDayOfYearThenSecondsMillisecondsAndTwoRandomDigits()
        {
            string trace = AldetoLibrary.GenerateAldetoTraceNumber();
            Assert.Matches("^[0-9]{10}$", trace);
            Assert.Equal(DateTime.Now.DayOfYear.ToString("D3"), trace.Substring(0, 3));
            // Digits 4 and 5 are seconds, so they lie between 0 and 59; the digits after them are
            // only checked for being digits.
            Assert.InRange(int.Parse(trace.Substring(3, 2)), 0, 59);
        }
    }

    public class pwEpicReaderCardBrandTests
    {
        /// <summary>
        /// Range edges are covered: 2221 and 2720 give MasterCard, while 1800, 2131 and 3530 give
        /// Discover. An unmatched prefix such as 9, or an empty number, falls back to Visa.
        /// </summary>
        [Theory]
        [InlineData("1800000000000002", "Discover")]
        [InlineData("2131000000000008", "Discover")]
        [InlineData("2221000000000009", "MasterCard")]
        [InlineData("2720990000000007", "MasterCard")]
        [InlineData("378282246310005", "AmericanExpress")]
        [InlineData("30569309025904", "DinersClub")]
        [InlineData("3530111333300000", "Discover")]
        [InlineData("4111111111111111", "Visa")]
        [InlineData("5555555555554444", "MasterCard")]
        [InlineData("6500000000000002", "Discover")]
        [InlineData("6761000000000006", "MasterCard")]
        [InlineData("6011111111111117", "Discover")]
        [InlineData("9000000000000000", "Visa")]
        [InlineData("", "Visa")]
        public void BrandIsNamedFromTheLeadingDigits(string card, string brand)
        {
            Assert.Equal(brand, pwEpicReader.GetPaymentMediaFromCardNumber(card));
        }
    }
}
