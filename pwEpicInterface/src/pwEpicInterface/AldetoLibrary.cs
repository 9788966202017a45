/*
 * Connects managed code to the native card-reader and virtual-channel libraries and to per-user
 * settings. Each extern method passes one ANSI string to a DLL loaded by the pwIngenicoLib path,
 * and all but one get an ANSI string back. Settings are string values under
 * HKCU\Software\AldetoReceiver, named by the REG_ constants, and read or write failures turn into
 * default results. It also reads tag values from XML text and builds request trace numbers from
 * the clock.
 */
using System;
using System.Security.Cryptography;
using System.Runtime.InteropServices;

namespace pwEpicInterface
{
    public class AldetoLibrary
    {
            /// <summary>
            /// Cdecl with ANSI marshalling: the parameter is passed as a null-terminated ANSI
            /// buffer, and the returned char pointer is copied into a managed string.
            /// </summary>
            [DllImport(@"pwIngenicoLib\pwIngenico.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.LPStr)]
            public static extern string Ext_Ingenico_ProcessOnDemand(string param);
            [DllImport(@"pwIngenicoLib\pwIngenico.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.LPStr)]
            public static extern string Ext_Ingenico_ProcessCardRead(string param);
            [DllImport(@"pwIngenicoLib\pwIngenico.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.LPStr)]
            public static extern string Ext_Ingenico_PwCustom(string param);
            /// <summary>
            /// Unlike the other imports, this one returns nothing.
            /// </summary>
            [DllImport(@"pwIngenicoLib\pwCitrixVcCom.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            public static extern void Ext_CitrixVCCom_Service_Run(string param);
            [DllImport(@"pwIngenicoLib\pwCitrixVcCom.dll", CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl)]
            [return: MarshalAs(UnmanagedType.LPStr)]
            public static extern string Ext_CitrixVCCom_Send_TransactionRequest(string param);

        /// <summary>
        /// True only when the named value is the string "1". A missing key (OpenSubKey then returns
        /// null), a missing value or a non-string value all give false.
        /// </summary>
        public static bool GetRegistryKey(string key)
        {
            try
            {
                return ((string)Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\AldetoReceiver").GetValue(key) == "1");
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Returns the string value, or null when the key exists but the value does not. A missing
        /// key or a non-string value gives "".
        /// </summary>
        public static string GetRegistryKeyStr(string key)
        {
            try
            {
                return (string)Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\AldetoReceiver").GetValue(key);
                
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Opens the key writable and sets the value. The key is never created here, so if it is
        /// missing or cannot be opened for writing, nothing is written and no error is reported.
        /// </summary>
        public static void SetRegistryKey(string key,string value)
        {
            try
            {
                Microsoft.Win32.Registry.CurrentUser.OpenSubKey(@"Software\AldetoReceiver", true).SetValue(key, value);
            }
            catch
            {
                return;
            }
        }

        /// <summary>
        /// Same plain text search as MiscUtil.Xml.GetXmlValue(string, string): the text between the
        /// first "&lt;tag&gt;" and "&lt;/tag&gt;", or "".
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
                    val_to_return = xml.Substring(x_outStart + 2 + tagName.Length);
                    x_outEnd = val_to_return.IndexOf("</" + tagName + ">");
                    val_to_return = val_to_return.Substring(0, x_outEnd);
                }
            }
            catch { }
            return val_to_return;
        }

        /// <summary>
        /// Registry value names used with the methods above.
        /// </summary>
        public static string REG_USER_LEVEL = "userlevel";
        public static string REG_CITRIX_SERV = "activeServer";
        public static string REG_VPOS_SERV = "isVPOS";
        public static string REG_ALLOW_ZIP = "allowzip";
        public static string REG_EMV_FALLBACK = "isEmvfallback";
        public static string REG_ALLOW_ACH = "isACH";
        public static string REG_ALLOW_DEBIT = "isDebit";
        public static string REG_SERVICE_CONTROL = "serviceControl";
        public static string REG_PW_COM = "pwCom";

        /// <summary>
        /// Builds a 10-digit id from the day of year padded to 3 digits, seconds and milliseconds
        /// as 5 digits, and a random 0 to 98 padded to 2. At day 45, 07.123 s and random 5 it is
        /// "045" + "07123" + "05" = "0450712305". Any exception leaves the result as "".
        /// </summary>
        public static string GenerateAldetoTraceNumber()
        {
            string requestID = "";
            try
            {
                Random rnd = new Random();
                DateTime now = DateTime.Now;
                string day = now.DayOfYear.ToString().PadLeft(3, '0');
                string time = now.ToString("ssfff") + rnd.Next(0, 99).ToString().PadLeft(2, '0'); 
                requestID = day + time;
            }
            catch { 
                //ignore 
            }
            return requestID;
        }



    }
}
