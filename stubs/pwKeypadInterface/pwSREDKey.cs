// Stand-in for the SRED keypad, a device that can't be had here. The keyed card comes from the
// environment variable PW_CARD (track-2 style PAN=YYMM, e.g. 4111111111111111=2812).
using System;

namespace pwKeypadInterface
{
    public class pwSREDKey
    {
        public event Action<string> ResultHandler;

        public void StartEntry()
        {
            string card = Environment.GetEnvironmentVariable("PW_CARD");
            if (string.IsNullOrEmpty(card))
                ResultHandler?.Invoke("<RESULT>ERROR</RESULT><RESTEXT>NO CARD ENTERED</RESTEXT>");
            else
                ResultHandler?.Invoke("<RESULT>OK</RESULT><TRACK3>" + card + "</TRACK3>");
        }
    }
}
