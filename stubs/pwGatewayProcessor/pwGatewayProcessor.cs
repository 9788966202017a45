// Stand-in for the payment gateway and its client, which can't be had here. It answers from the
// request: the card (TRACK3, PAN=YYMM) is approved when its number passes the Luhn check, else declined.
using System;
using System.Linq;

namespace pwGatewayProcessor
{
    public static class pwGatewayProcessor
    {
        public static string SendTransaction(string request)
        {
            string card = Value(request, "TRACK3").Split('=')[0];
            if (!PassesLuhn(card))
                return "<RESULT>DECLINED</RESULT><ERRORMESSAGE>INVALID CARD NUMBER</ERRORMESSAGE>";
            string trace = Value(request, "PWTRACE");
            int authCode = 0;
            foreach (char c in request)
                authCode = (authCode * 31 + c) % 1000000;
            string response = "<RESULT>APPROVAL</RESULT><PWUNIQUEID>" + trace + "</PWUNIQUEID><AUTHCODE>" + authCode.ToString("D6") + "</AUTHCODE>";
            if (Value(request, "e_requesttoken") == "1" || Value(request, "TRANSTYPE") == "STORETOKEN")
                response += "<PWTOKEN>TK" + trace + "</PWTOKEN>";
            return response;
        }

        private static bool PassesLuhn(string number)
        {
            if (number.Length < 13 || !number.All(char.IsDigit))
                return false;
            int sum = 0;
            for (int i = 0; i < number.Length; i++)
            {
                int digit = number[number.Length - 1 - i] - '0';
                if (i % 2 == 1)
                    digit = digit * 2 > 9 ? digit * 2 - 9 : digit * 2;
                sum += digit;
            }
            return sum % 10 == 0;
        }

        private static string Value(string xml, string tag)
        {
            int start = xml.IndexOf("<" + tag + ">");
            int end = xml.IndexOf("</" + tag + ">");
            return start >= 0 && end > start ? xml.Substring(start + tag.Length + 2, end - start - tag.Length - 2) : "";
        }
    }
}
