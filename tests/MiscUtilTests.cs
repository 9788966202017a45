/*
 * Tests MiscUtil's static helpers with fixed inputs. They cover ASCII framing values, card
 * validation and track parsing, and city/state/ZIP joining. They also cover cent truncation under
 * a forced thread culture, IPv4 conversion, and reading, masking and formatting XML.
 */
using System.Globalization;
using System.Threading;
using System.Xml;
using MideTra;
using Xunit;

namespace pwEpicInterface.Tests
{
    public class MiscUtilAsciiTests
    {
        [Fact]
        public void LrcIsTheXorOfAllBytes()
        {
            // Worked: 0x02 ^ 0x41 ^ 0x42 ^ 0x43 ^ 0x03 = 0x41, so STX and ETX take part in the
            // XOR. An empty string gives the XOR identity, 0.
            Assert.Equal('A', MiscUtil.Ascii.CalculateLRC(MiscUtil.Ascii.STX + "ABC" + MiscUtil.Ascii.ETX));
            Assert.Equal('\0', MiscUtil.Ascii.CalculateLRC(""));
        }

        [Fact]
        public void EvenParitySetsBit7OnlyWhenTheLowSevenBitsCountOdd()
        {
            // 0x41 is 1000001, two set bits, so it stays as it is; 0x43 is 1000011, three set
            // bits, so bit 7 is added to give 0xC3.
            Assert.Equal(0x41, MiscUtil.Ascii.CalculateEvenParity(0x41));
            Assert.Equal(0xC3, MiscUtil.Ascii.CalculateEvenParity(0x43));
        }

        [Fact]
        public void ControlCodesHoldTheirAsciiCodes()
        {
            Assert.Equal('\n', MiscUtil.Ascii.LF);
            Assert.Equal('\v', MiscUtil.Ascii.VT);
            Assert.Equal('\f', MiscUtil.Ascii.FF);
            Assert.Equal('\r', MiscUtil.Ascii.CR);
            Assert.Equal(0x0E, MiscUtil.Ascii.SO);
            Assert.Equal(0x0F, MiscUtil.Ascii.SI);
            Assert.Equal(0x1F, MiscUtil.Ascii.US);
        }
    }

    public class MiscUtilCreditCardTests
    {
        /// <summary>
        /// Both tracks carry the same card. Track 1 is laid out as %B PAN ^ name ^ YYMM followed by
        /// service code 101; track 2 as ; PAN = YYMM followed by 101.
        /// </summary>
        private const string Track1 = "%B4111111111111111^DOE/JANE^2812101000000000?";
        private const string Track2 = ";4111111111111111=28121010000000000?";

        /// <summary>
        /// A brand is named only for a card that passes validation. The last digit of
        /// 4111111111111112 breaks Luhn, and 6200000000000005 passes Luhn but lies outside the
        /// 622126 prefix. The Diners number gives UNKNOWN here, although pwEpicReader names it
        /// DinersClub.
        /// </summary>
        [Theory]
        [InlineData("4111111111111111", "VISA")]
        [InlineData("5555555555554444", "MC")]
        [InlineData("378282246310005", "AMEX")]
        [InlineData("6500000000000002", "DISC")]
        [InlineData("6221260000000000", "DISC")]
        [InlineData("6200000000000005", "UNKNOWN")]
        [InlineData("30569309025904", "UNKNOWN")]
        [InlineData("4111111111111112", "UNKNOWN")]
        public void BrandComesFromAValidCardNumber(string card, string brand)
        {
            Assert.Equal(brand, MiscUtil.CreditCard.GetPaymentMediaFromCardNumber(card));
        }

        /// <summary>
        /// Twelve digits are too short and a letter fails. Thirteen zeros sum to 0 under Luhn yet
        /// are rejected, so length and Luhn alone do not decide. Null gives false instead of
        /// throwing.
        /// </summary>
        [Theory]
        [InlineData("4111111111111111", true)]
        [InlineData("411111111111", false)]
        [InlineData("41111111111111A1", false)]
        [InlineData("0000000000000", false)]
        [InlineData(null, false)]
        public void IsValidCreditCardAppliesLengthAndLuhn(string card, bool valid)
        {
            Assert.Equal(valid, MiscUtil.CreditCard.IsValidCreditCard(card));
        }

        [Theory]
        [InlineData(Track1)]
        [InlineData(Track2)]
        public void CardNumberExpiryAndServiceCodeComeFromEitherTrack(string track)
        {
            Assert.Equal("4111111111111111", MiscUtil.CreditCard.GetCardNumberFromTrackData(track));
            Assert.Equal("VISA", MiscUtil.CreditCard.GetPaymentMediaFromTrackData(track));
            Assert.Equal("2812", MiscUtil.CreditCard.GetExpFromTrackDataYYMM(track));
            // MMYY swaps the YYMM halves, turning 2812 into 1228, and the getter without a suffix
            // gives the same MMYY form.
            Assert.Equal("1228", MiscUtil.CreditCard.GetExpFromTrackDataMMYY(track));
            Assert.Equal("1228", MiscUtil.CreditCard.GetExpFromTrackData(track));
            Assert.Equal("101", MiscUtil.CreditCard.GetServiceCodeFromTrackData(track));
        }

        [Fact]
        public void TrackWithoutSeparatorsGivesNothing()
        {
            // Input missing a track's start sentinel or its separators gives empty strings, not an
            // exception; a lone space does the same.
            Assert.Equal("", MiscUtil.CreditCard.GetCardNumberFromTrackData(""));
            Assert.Equal("", MiscUtil.CreditCard.GetCardNumberFromTrackData("4111111111111111"));
            Assert.Equal("", MiscUtil.CreditCard.GetCardNumberFromTrackData("%4111^DOE"));
            Assert.Equal("", MiscUtil.CreditCard.GetExpFromTrackDataYYMM("4111111111111111"));
            Assert.Equal("", MiscUtil.CreditCard.GetServiceCodeFromTrackData(" "));
        }
    }

    public class MiscUtilAddressCurrencyIpTests
    {
        /// <summary>
        /// City and state are joined by ", " and the ZIP follows after one space. Null or
        /// whitespace-only parts are left out along with their separators.
        /// </summary>
        [Theory]
        [InlineData("Boston", "MA", "02101", "Boston, MA 02101")]
        [InlineData("Boston", "MA", "", "Boston, MA")]
        [InlineData("Boston", "", "02101", "Boston 02101")]
        [InlineData("Boston", " ", null, "Boston")]
        [InlineData("", "MA", "02101", "MA 02101")]
        [InlineData(null, "MA", "", "MA")]
        [InlineData("", "", "02101", "02101")]
        [InlineData("", null, " ", "")]
        public void CityStateZipJoinsWhatIsPresent(string city, string state, string zip, string line)
        {
            Assert.Equal(line, MiscUtil.Address.BuildCityStateZip(city, state, zip));
        }

        [Fact]
        public void TrimAndConvertCutsToWholeCents()
        {
            // The culture is saved and restored in finally because it stays set on the test thread
            // for later tests.
            var culture = Thread.CurrentThread.CurrentCulture;
            Thread.CurrentThread.CurrentCulture = new CultureInfo("en-US");
            try
            {
                // Truncation, not rounding: 12.349 gives 12.34 and -1.239 gives -1.23, cutting
                // toward zero. de-DE gives the same result, so a comma decimal separator does not
                // change it.
                Assert.Equal(12.34m, MiscUtil.Currency.TrimAndConvert(12.349m));
                Assert.Equal(1234.56m, MiscUtil.Currency.TrimAndConvert(1234.567m));
                Assert.Equal(-1.23m, MiscUtil.Currency.TrimAndConvert(-1.239m));
                Thread.CurrentThread.CurrentCulture = new CultureInfo("de-DE");
                Assert.Equal(1234.56m, MiscUtil.Currency.TrimAndConvert(1234.567m));
            }
            finally
            {
                Thread.CurrentThread.CurrentCulture = culture;
            }
        }

        [Fact]
        public void IpAddressGoesToUInt32AndBack()
        {
            Assert.Equal(0x7F010203u, MiscUtil.IpAddress.GetIpAsUInt32("127.1.2.3"));
            Assert.Equal("127.1.2.3", MiscUtil.IpAddress.GetIpAsString(0x7F010203u));
        }
    }

    public class MiscUtilXmlTests
    {
        private static XmlDocument Document()
        {
            var doc = new XmlDocument();
            // E is empty and N is not a number, so the fallback paths get exercised.
            doc.LoadXml("<R><S>abc</S><U>42</U><L>12345678901</L><D>1.5</D><E></E><N>x</N></R>");
            return doc;
        }

        [Fact]
        public void ValuesComeFromADocument()
        {
            var doc = Document();
            Assert.Equal("abc", MiscUtil.Xml.GetXmlValue(doc, "S"));
            Assert.Equal("", MiscUtil.Xml.GetXmlValue(doc, "missing"));
            Assert.Equal(42u, MiscUtil.Xml.GetXmlValueUInt32(doc, "U"));
            // Non-numeric, empty and missing values all read as zero rather than throwing.
            Assert.Equal(0u, MiscUtil.Xml.GetXmlValueUInt32(doc, "N"));
            Assert.Equal(0u, MiscUtil.Xml.GetXmlValueUInt32(doc, "missing"));
            Assert.Equal(12345678901ul, MiscUtil.Xml.GetXmlValueUInt64(doc, "L"));
            Assert.Equal(0ul, MiscUtil.Xml.GetXmlValueUInt64(doc, "E"));
            Assert.Equal(1.5m, MiscUtil.Xml.GetXmlValueDecimal(doc, "D"));
            Assert.Equal(0m, MiscUtil.Xml.GetXmlValueDecimal(doc, "missing"));
            // Returns the document's value when the tag holds text, and the given default when the
            // tag is empty.
            Assert.Equal("abc", MiscUtil.Xml.SetValueIfAvailable(doc, "S", "orig"));
            Assert.Equal("orig", MiscUtil.Xml.SetValueIfAvailable(doc, "E", "orig"));
        }

        [Fact]
        public void ValueComesFromAString()
        {
            Assert.Equal("1", MiscUtil.Xml.GetXmlValue("<A>1</A>", "A"));
            // A closing tag that comes before the opening tag gives empty.
            Assert.Equal("", MiscUtil.Xml.GetXmlValue("</A><A>", "A"));
        }

        [Fact]
        public void SafeIpcXmlDropsEmptyTagsAndMasksCredentials()
        {
            // The user ID keeps its last two chars, the password its last one and the merchant key
            // its last four. Empty tags are dropped, and the result is wrapped in MAIN.
            string xml = MiscUtil.Xml.GetSafeIpcXml("<USERID>jsmith</USERID><NOTE></NOTE><USERPWD>secret</USERPWD><MERCHANTKEY>ABCDEFGH</MERCHANTKEY><AMOUNT>5</AMOUNT>");
            Assert.StartsWith("<MAIN>", xml);
            Assert.Contains("<USERID>XXXXth</USERID>", xml);
            Assert.Contains("<USERPWD>XXXXXt</USERPWD>", xml);
            Assert.Contains("<MERCHANTKEY>XXXXEFGH</MERCHANTKEY>", xml);
            Assert.Contains("<AMOUNT>5</AMOUNT>", xml);
            Assert.DoesNotContain("NOTE", xml);
        }

        [Fact]
        public void FormatXmlIndentsOrDropsEmptyTagsAndLeavesBadXmlAlone()
        {
            // Carriage returns are stripped so the expected text holds for any line ending. The
            // indent is two spaces, and true drops empty elements.
            Assert.Equal("<a>\n  <b>1</b>\n  <c></c>\n</a>", MiscUtil.Xml.FormatXml("<a><b>1</b><c></c></a>", false).Replace("\r", ""));
            Assert.Equal("<a>\n  <b>1</b>\n</a>", MiscUtil.Xml.FormatXml("<a><b>1</b><c></c></a>", true).Replace("\r", ""));
            // Unparseable XML comes back unchanged, and entities stay escaped after formatting.
            Assert.Equal("<a><b>", MiscUtil.Xml.FormatXml("<a><b>", false));
            Assert.Equal("<a>\n  <b>A&amp;B &lt;1&gt;</b>\n</a>", MiscUtil.Xml.FormatXml("<a><b>A&amp;B &lt;1&gt;</b></a>", false).Replace("\r", ""));
            Assert.Equal("<a>\n  <b>A&amp;B &lt;1&gt;</b>\n</a>", MiscUtil.Xml.FormatXml("<a><b>A&amp;B &lt;1&gt;</b><c></c></a>", true).Replace("\r", ""));
        }

        [Theory]
        [InlineData(4, "<PAN>XXXXXXXXXXXX1111</PAN>")]
        [InlineData(0, "<PAN>XXXXXXXXXXXXXXXX</PAN>")]
        [InlineData(16, "<PAN>XXXXXXXXXXXXXXXX</PAN>")]
        public void MaskXmlValueKeepsTheLastN(int keepLast, string masked)
        {
            // keepLast 4 leaves twelve X followed by 1111; 0 and 16, the full length, both mask
            // every digit. Text around the tag is kept, and other tags are left untouched.
            Assert.Equal("x" + masked + "y", MiscUtil.Xml.MaskXmlValue("x<PAN>4111111111111111</PAN>y", "PAN", keepLast));
            Assert.Equal("<CVV>123</CVV>", MiscUtil.Xml.MaskXmlValue("<CVV>123</CVV>", "PAN", keepLast));
        }
    }
}
