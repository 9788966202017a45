/*
 * Stateless helpers that turn raw terminal, card and message text into usable values: named ASCII
 * control characters with XOR and parity checks, an address last line, card brand, number, expiry
 * and service code from magnetic-stripe track text, currency truncation, IPv4 to integer
 * conversion, and XML value lookup, pruning and masking. The card helpers chain together. Track
 * text yields a number, and that number must pass the Luhn check before its prefix picks a brand.
 * The XML helpers also chain, with the log-safe path wrapping, pruning and then masking a
 * fragment. No state is shared, and every method works only on its arguments.
 */
using System;
using System.Text;
using System.Globalization;
using System.Linq;
using System.Xml;
using System.Collections.Generic;
using System.Xml.Linq;
using System.Security.Cryptography;

namespace MideTra
{
    public static class MiscUtil
    {

        public static class Ascii
        {
            /// <summary>
            /// ASCII control characters by name: code points 0x00 to 0x1F plus 0x7F, for building
            /// and checking framed text.
            /// </summary>
            public const char
            NULL = '\0',
            SOH = '\x01',
            STX = '\x02',
            ETX = '\x03',
            EOT = '\x04',
            ENQ = '\x05',
            ACK = '\x06',
            BEL = '\x07',
            BS = '\x08',
            HT = '\x09',
            LF = '\x0A',
            VT = '\x0B',
            FF = '\x0C',
            CR = '\x0D',
            SO = '\x0E',
            SI = '\x0F',
            DLE = '\x10',
            DC1 = '\x11',
            DC2 = '\x12',
            DC3 = '\x13',
            DC4 = '\x14',
            NAK = '\x15',
            SYN = '\x16',
            ETB = '\x17',
            CAN = '\x18',
            EM = '\x19',
            SUB = '\x1A',
            ESC = '\x1B',
            FS = '\x1C',
            GS = '\x1D',
            RS = '\x1E',
            US = '\x1F',
            DEL = '\x7F';

            /// <summary>
            /// Returns the XOR of every byte of the ASCII-encoded input as a char. "AB" gives 0x41
            /// ^ 0x42 = 0x03, and an empty string gives NULL. Characters outside ASCII are encoded
            /// as '?' before the XOR.
            /// </summary>
            public static char CalculateLRC(string input)
            {
                byte[] input_array = System.Text.Encoding.ASCII.GetBytes(input);
                byte lrc = 0;
                for (int i = 0; i < input_array.Length; i++)
                {
                    // XOR is order-independent and self-inverse, so XORing all bytes of the input
                    // together with this result yields zero.
                    lrc ^= input_array[i];
                }
                return System.Convert.ToChar(lrc);
            }

            /// <summary>
            /// Counts the set bits among bits 0 to 6 and, if that count is odd, sets bit 7 so the
            /// byte carries an even number of ones. 0x43 has three low bits set and becomes 0xC3,
            /// while 0x41 has two and is returned as is. Bit 7 of the input is not counted and is
            /// never cleared.
            /// </summary>
            public static int CalculateEvenParity(int inputByte)
            {
                int count = 0;
                for (int n = 0; n < 7; n++)
                {
                    if ((inputByte & (1 << n)) != 0)
                    {
                        count++;
                    }
                }
                return count % 2 == 1 ? inputByte | 0x80 : inputByte;
            }
        }

        public static class Address
        {
            /// <summary>
            /// Joins the parts as "city, state zip", dropping any blank part with its separator.
            /// "A","B","1" gives "A, B 1"; "A","","1" gives "A 1"; "","B","1" gives "B 1"; all
            /// blank gives "".
            /// </summary>
            public static string BuildCityStateZip(string city, string state, string zip)
            {
                string addressLastLine = "";
                if (string.IsNullOrWhiteSpace(city))
                {
                    //City Empty 
                    if (string.IsNullOrWhiteSpace(state))
                    {
                        if (!string.IsNullOrWhiteSpace(zip))
                        {
                            //ONLY ZIP
                            addressLastLine += zip;
                        }
                    }
                    else
                    {
                        addressLastLine += state;
                        if (!string.IsNullOrWhiteSpace(zip))
                        {
                            addressLastLine += " " + zip;
                        }
                    }
                }
                else
                {
                    addressLastLine += city;
                    if (string.IsNullOrWhiteSpace(state))
                    {
                        if (!string.IsNullOrWhiteSpace(zip))
                        {
                            addressLastLine += " " + zip;
                        }
                    }
                    else
                    {
                        addressLastLine += ", " + state;
                        if (!string.IsNullOrWhiteSpace(zip))
                        {
                            addressLastLine += " " + zip ; 
                         }
                    
                    }
                }
                // Parts are appended untrimmed, so this only strips whitespace at the two ends,
                // not around the inner separators.
                addressLastLine = addressLastLine.Trim();
                return addressLastLine;
            }
        }

        public static class CreditCard
        {

            /// <summary>
            /// Returns "AMEX", "VISA", "MC", "DISC" or "UNKNOWN" from the leading digits, but only
            /// for numbers that pass IsValidCreditCard. Null, empty or Luhn-invalid numbers, and
            /// any exception, give "UNKNOWN".
            /// </summary>
            public static string GetPaymentMediaFromCardNumber(string card)
            {
                try
                {
                    if (!IsValidCreditCard(card))
                    {
                        return "UNKNOWN";
                    }

                    // Validation guarantees at least 13 digits, so card[1] and the six-digit
                    // prefix below are always in range.
                    switch (card[0])
                    {
                        case '3':
                            if (card[1] == '4' || card[1] == '7')
                            {
                                // is amex 
                                return "AMEX";
                            }
                            break;
                        case '4':
                            // is visa
                            return "VISA";
                        case '5':
                            // Second digit 1 to 5, that is prefixes 51 to 55.
                            if (new[] { '1', '2', '3', '4', '5' }.Contains(card[1]))
                            {
                                // is MC
                                return "MC";
                            }
                            break;
                        case '6':
                            if (card[1] == '5')
                            {
                                // is Discover
                                return "DISC";
                            }
                            // Prefixes starting with 6 but not 65 are checked against three
                            // six-digit ranges. For example, 622500 lies in 622126–622925 and
                            // gives "DISC", while 630000 falls through to "UNKNOWN".
                            int first6digits = Convert.ToInt32(card.Substring(0, 6));
                            if ((601100 <= first6digits && first6digits <= 601199) ||
                                (622126 <= first6digits && first6digits <= 622925) ||
                                (644000 <= first6digits && first6digits <= 649999))
                            {
                                // is Discover
                                return "DISC";
                            }
                            break;

                    }
                    return "UNKNOWN";
                }
                catch
                {
                    return "UNKNOWN";
                }
            }

            /// <summary>
            /// An empty extraction fails validation, so unreadable track text yields "UNKNOWN".
            /// </summary>
            public static string GetPaymentMediaFromTrackData(string trackData)
            {
                return GetPaymentMediaFromCardNumber(GetCardNumberFromTrackData(trackData));
            }

            /// <summary>
            /// Text containing '^' is treated as track 1, and the result is the characters between
            /// the first 'B' and the first '^', so "%B1234^X^" gives "1234". Any other text is
            /// treated as track 2, and only the digits before the first '=' are returned, so
            /// ";1234=99" gives "1234". Blank input, track 1 without 'B', or track 2 without '='
            /// give "".
            /// </summary>
            public static string GetCardNumberFromTrackData(string trackData)
            {
                if (string.IsNullOrWhiteSpace(trackData))
                {
                    return "";
                }
                bool is_track1 = trackData.Contains("^");
                bool is_track2 = !is_track1;
                if (is_track1)
                {
                    int from = trackData.IndexOf("B");
                    int to = trackData.IndexOf("^");
                    if (from <= -1 || to <= -1)
                    {
                        return "";
                    }
                    return trackData.Substring(from + 1, to - from - 1);
                }
                else if (is_track2)
                {
                    int to = trackData.IndexOf("=");
                    // Keeping only digits drops the start sentinel and any other non-digit before
                    // the separator.
                    return new string((to > -1 ? trackData.Substring(0, to) : "").Where(char.IsDigit).ToArray());
                }

                return "";

            }

            /// <summary>
            /// Applies the Luhn check to numbers of 13 to 19 characters. A null string, a length
            /// outside that range, or a non-digit character (Convert.ToInt32 throws on it) gives
            /// false.
            /// </summary>
            public static bool IsValidCreditCard(string creditCardNumber)
            {
                try
                {
                    int cardLength = creditCardNumber.Length;
                    if (cardLength < 13 || cardLength > 19)
                    {
                        return false;
                    }
                    //Luhn 10 algorithm 
                    int[] cc_split = new int[cardLength];

                    // split numbers inot into array 
                    for (int i = 0; i < cardLength; i++)
                    {
                        cc_split[i] = Convert.ToInt32(creditCardNumber.Substring(i, 1));
                    }

                    //Start with doubling every second digit from the right: 5 * 2 
                    for (int i = cardLength - 2; i >= 0; i -= 2)
                    {
                        cc_split[i] = cc_split[i] * 2 >= 10 ? (cc_split[i] * 2) - 9 : cc_split[i] * 2;
                    }

                    //Sum the digits: 1 + 2 + 2 
                    int sum = 0;
                    for (int i = 0; i < cardLength; i++)
                    {
                        sum += cc_split[i];
                    }
                    // If sum ends in 0, the check digit is correct, otherwise the card number is incorrect.
                    return sum != 0 && (sum % 10) == 0;
                }
                catch
                {
                    return false;
                }
            }

            public static string GetExpFromTrackData(string trackData)
            {
                // get the expiration date from track 1 or track 2 data
                return GetExpFromTrackDataMMYY(trackData);
            }

            /// <summary>
            /// Reads four characters after the last '=' (track 2) or, failing that, after the last
            /// '^' (track 1) as the expiry in YYMM order, so "=2512101" gives "2512". Blank input
            /// or neither separator gives "". Fewer than four characters after the separator make
            /// Substring throw.
            /// </summary>
            public static string GetExpFromTrackDataYYMM(string trackData)
            {
                // get the card expiration from trackdata in YYMM format
                if (string.IsNullOrWhiteSpace(trackData))
                {
                    return "";
                }

                // '=' is checked first, so text holding both separators is read as track 2.
                int track2_idx = trackData.LastIndexOf("=");
                if (track2_idx > -1)
                {
                    return trackData.Substring(track2_idx + 1, 2) + trackData.Substring(track2_idx + 3, 2);
                }
                int track1_idx = trackData.LastIndexOf('^');
                if (track1_idx <= -1)
                {
                    return "";
                }
                return trackData.Substring(track1_idx + 1, 2) + trackData.Substring(track1_idx + 3, 2);

            }

            /// <summary>
            /// Uses the same positions as GetExpFromTrackDataYYMM but swaps the two pairs, so
            /// "=2512101" gives "1225".
            /// </summary>
            public static string GetExpFromTrackDataMMYY(string trackData)
            {
                // get the card expiration from trackdata in MMYY format
                if (string.IsNullOrWhiteSpace(trackData))
                {
                    return "";
                }

                int track2_idx = trackData.LastIndexOf("=");
                if (track2_idx > -1)
                {
                    return trackData.Substring(track2_idx + 3, 2) + trackData.Substring(track2_idx + 1, 2);
                }
                int track1_idx = trackData.LastIndexOf('^');
                if (track1_idx <= -1)
                {
                    return "";
                }
                return trackData.Substring(track1_idx + 3, 2) + trackData.Substring(track1_idx + 1, 2);

            }

            /// <summary>
            /// Returns the three characters that follow the four expiry characters after the last
            /// '=' or, failing that, the last '^'. "=2512101" gives "101". Text too short after the
            /// separator makes Substring throw.
            /// </summary>
            public static string GetServiceCodeFromTrackData(string trackData)
            {
                // get the service code from track 1 or track 2 data
                if (string.IsNullOrWhiteSpace(trackData))
                {
                    return "";
                }

                int track2_idx = trackData.LastIndexOf("=");
                if (track2_idx > -1)
                {
                    return trackData.Substring(track2_idx + 5, 3);
                }
                int track1_idx = trackData.LastIndexOf('^');
                if (track1_idx <= -1)
                {
                    return "";
                }
                return trackData.Substring(track1_idx + 5, 3);
            }
        }
        
        public static class Currency
        {

            /// <summary>
            /// Truncates toward zero to two decimals, so 12.349 becomes 12.34 and -12.349 becomes
            /// -12.34. It then formats as currency and parses back with the current culture. That
            /// round trip also rounds further if the culture's currency format shows fewer than two
            /// decimals.
            /// </summary>
            public static decimal TrimAndConvert(decimal input)
            {
                input = Math.Truncate(100 * input) / 100;
                return decimal.Parse(string.Format("{0:C}", input), NumberStyles.Currency);
            }

        }

        public static class IpAddress
        {
            public static uint GetIpAsUInt32(string ipString)
            {
                byte[] addressBytes = System.Net.IPAddress.Parse(ipString).GetAddressBytes();
                Array.Reverse(addressBytes);
                return BitConverter.ToUInt32(addressBytes, 0);
            }

            public static string GetIpAsString(uint ipVal)
            {
                byte[] addressBytes = BitConverter.GetBytes(ipVal);
                Array.Reverse(addressBytes);
                return new System.Net.IPAddress(addressBytes).ToString();
            }
        }

        public static class Xml
        {
            /// <summary>
            /// Returns the text of the first element named tagName when it is non-blank, otherwise
            /// valOriginal. This lets optional XML fields overlay existing values.
            /// </summary>
            public static string SetValueIfAvailable(XmlDocument doc, string tagName, string valOriginal)
            {
                string xmlValue = GetXmlValue(doc, tagName);
                if (!string.IsNullOrWhiteSpace(xmlValue))
                {
                    return xmlValue;
                }
                return valOriginal;
            }

            /// <summary>
            /// Missing, blank or unparsable values all give 0, because TryParse sets its output to
            /// zero on failure.
            /// </summary>
            public static uint GetXmlValueUInt32(XmlDocument doc, string tagName)
            {
                string xmlValue = GetXmlValue(doc, tagName);
                if (string.IsNullOrWhiteSpace(xmlValue))
                {
                    return 0;
                }
                uint outVal = 0;
                uint.TryParse(xmlValue, out outVal);
                return outVal;
            }

            public static ulong GetXmlValueUInt64(XmlDocument doc, string tagName)
            {
                string xmlValue = GetXmlValue(doc, tagName);
                if (string.IsNullOrWhiteSpace(xmlValue))
                {
                    return 0;
                }
                ulong outVal = 0;
                ulong.TryParse(xmlValue, out outVal);
                return outVal;
            }

            /// <summary>
            /// Parsed with the current culture's number format. Missing, blank or unparsable values
            /// give 0.
            /// </summary>
            public static decimal GetXmlValueDecimal(XmlDocument doc, string tagName)
            {
                string xmlValue = GetXmlValue(doc, tagName);
                if (string.IsNullOrWhiteSpace(xmlValue))
                {
                    return 0;
                }
                decimal outVal = default(decimal);
                decimal.TryParse(xmlValue, out outVal);
                return outVal;
            }      
        
            /// <summary>
            /// Finds the first "&lt;tagName&gt;" and the first "&lt;/tagName&gt;" by plain text
            /// search and returns what lies between them, so "&lt;A&gt;5&lt;/A&gt;" gives "5". Tags
            /// carrying attributes or inner whitespace are not matched. No match, a closing tag
            /// before the opening one, or null input give "".
            /// </summary>
            public static string GetXmlValue(string xml, string tagName)
            {
                string val_to_return = "";
                try
                {
                    int x_outStart = xml.IndexOf("<" + tagName + ">");
                    int x_outEnd = xml.IndexOf("</" + tagName + ">");
                    if (x_outStart >= 0 && x_outEnd > x_outStart)
                    {
                        // "<" + tagName + ">" is tagName.Length + 2 characters long, so this cuts
                        // exactly past the opening tag. The closing tag is then found again in the
                        // shortened text.
                        val_to_return = xml.Substring(x_outStart + 2 + tagName.Length);
                        x_outEnd = val_to_return.IndexOf("</" + tagName + ">");
                        val_to_return = val_to_return.Substring(0, x_outEnd);
                    }
                }
                catch
                {
                }
                return val_to_return;
            }

            /// <summary>
            /// Returns the inner text, including the text of any child elements, of the first
            /// element named tagName in document order. A null document or no such element gives
            /// "".
            /// </summary>
            public static string GetXmlValue(XmlDocument doc, string tagName)
            {
                string val_to_return = "";
                try
                {
                    if(doc.GetElementsByTagName(tagName).Count != 0)
                    {
                        val_to_return = doc.GetElementsByTagName(tagName)[0].InnerText;
                    }

                }
                catch
                {
                }
                return val_to_return;
            }

            /// <summary>
            /// Wraps the fragment in one root so that several top-level elements can parse, removes
            /// empty elements, then masks credential values, giving text fit for logging. If the
            /// wrapped text does not parse, pruning returns it unchanged and masking still runs on
            /// it.
            /// </summary>
            public static string GetSafeIpcXml(string xml, bool addRoot = true)
            {
                xml = (addRoot) ? "<MAIN>" + xml + "</MAIN>" : xml;
                xml = RemoveEmptyXmlTags(xml);           
                xml = MaskIpcCredentials(xml) ;
                if (string.IsNullOrWhiteSpace(xml))
                {
                    return "";
                }
                return xml;
            }

            /// <summary>
            /// Returns the XML re-serialized with indentation, optionally without empty elements.
            /// Text that fails to parse is returned unchanged.
            /// </summary>
            public static string FormatXml(string fullXml, bool removeEmptyTags)
            {
                try
                {
                    string outXml = "";
                    if (removeEmptyTags)
                    {
                        outXml = RemoveEmptyXmlTags(fullXml);
                    }
                    else
                    {
                        outXml = XDocument.Parse(fullXml).ToString();
                    }
                    return outXml;
                }
                catch { return fullXml; }
            }

            /// <summary>
            /// Removes every element whose text content is blank. Because an element's Value joins
            /// all descendant text, a parent holding only empty children is removed too, as are
            /// elements carrying only attributes. If that empties the document, the original is
            /// re-parsed so the formatted whole is returned rather than "". Parse errors return the
            /// input as is.
            /// </summary>
            public static string RemoveEmptyXmlTags(string fullXml)
            {
                try
                {
                    XDocument doc = XDocument.Parse(fullXml);
                    doc.Descendants().Where(e => e.IsEmpty || string.IsNullOrWhiteSpace(e.Value)).Remove();
                    if (string.IsNullOrWhiteSpace(doc.ToString()))
                    {
                        doc = XDocument.Parse(fullXml);
                    }
                    return doc.ToString();
                }
                catch { return fullXml; }
            }

            /// <summary>
            /// Masks only the first occurrence of each listed tag, keeping the last 1, 2 or 4
            /// characters visible. Tag matching is case-sensitive, which is why two spellings of
            /// the client id tag appear.
            /// </summary>
            public static string MaskIpcCredentials(string xml)
            {
                // check uid & pwd
                xml = MaskXmlValue(xml, "USERID", 2);
                xml = MaskXmlValue(xml, "USER_ID", 2);
                xml = MaskXmlValue(xml, "USERPWD", 1);
                xml = MaskXmlValue(xml, "USER_PW", 1);
                xml = MaskXmlValue(xml, "CLIENT_ID", 4);
                xml = MaskXmlValue(xml, "Client_ID", 4);
                xml = MaskXmlValue(xml, "MERCHANTKEY", 4);
                return xml;
            }

            /// <summary>
            /// Replaces the text between the first "&lt;tagName&gt;" and "&lt;/tagName&gt;" with
            /// the same number of 'X' characters, leaving the last keepLast visible.
            /// "&lt;USERID&gt;abcdef&lt;/USERID&gt;" with keepLast 2 becomes
            /// "&lt;USERID&gt;XXXXef&lt;/USERID&gt;". When keepLast is 0 or not less than the value
            /// length, the whole value is masked. Without a match the input is returned unchanged.
            /// </summary>
            public static string MaskXmlValue(string xml, string tagName, int keepLast=0)
            {
                string xml_out = "";
                int xml_outStart = xml.IndexOf("<" + tagName + ">");
                int xml_outEnd = xml.IndexOf("</" + tagName + ">");
                if (xml_outStart > -1 && xml_outEnd > xml_outStart )
                {
                    xml_out += xml.Substring(0, xml_outStart + tagName.Length + 2);
                    // diff is the value length: the closing-tag index minus the index just past
                    // the opening tag.
                    int diff = xml_outEnd - ((xml_outStart + tagName.Length + 2));
                    if (keepLast == 0 || keepLast >= diff)
                    {
                        xml_out += new string('X', diff);
                        xml_out += xml.Substring(xml_outEnd);
                    }
                    else
                    {
                        xml_out += new string('X', diff-keepLast);
                        xml_out += xml.Substring(xml_outEnd - keepLast);
                    }
                    return xml_out;
                }
                return xml;               
            }

        }
    }

}
