/*
 * Carries the data of one card payment between steps: raw and split track text, card fields, PIN
 * and EMV data, gateway credentials, entry-mode flags, request and customer fields, and the
 * gateway's response fields. The constructor fills most string properties with "" and gives the
 * flags their defaults. Most fields can therefore be read and concatenated without null checks.
 */
using System;

namespace pwEpicInterface
{
    public class AldetoData
    {

        public string Track { get; set; }
        public string Track1 { get; set; }
        public string Track2 { get; set; }
        public string Track3 { get; set; }
        public string CardNumber { get; set; }
        public string ExpDate { get; set; }
        public string CVV2 { get; set; }
        public string ServiceCode { get; set; }
        public string PinData { get; set; }
        public string PinBlock { get; set; }
        public string KSN { get; set; }
        public string Unit_SN { get; set; }
        public string EMV_Kernel { get; set; }
        /// <summary>
        /// Backing field for EMVTag, always held in uppercase once set through the property.
        /// </summary>
        private string emvtag; // field 55
        /// <summary>
        /// Uppercases on both set and get, so hex data compares the same whatever letter case the
        /// reader returned. Assigning null throws, because ToUpper is called on the value.
        /// </summary>
        public string EMVTag { get{return emvtag.ToUpper();}
                               set{emvtag = value.ToUpper();}
                             }
        private string emvtag3305; // field 57
        /// <summary>
        /// Same uppercasing and null behaviour as EMVTag, over its own backing field.
        /// </summary>
        public string EMVTag3305
        {
            get { return emvtag3305.ToUpper(); }
            set { emvtag3305 = value.ToUpper(); }
        }
        
        public string TransactionCode { get; set; }
        public string TransactionType { get; set; }

        public string PWCLIENTID { get; set; }
        public string PWKEY { get; set; }
        public string PWUSER { get; set; }
        public string PWPASS { get; set; }
        public string Amount { get; set; }

        /// <summary>
        /// Entry-mode switches. The constructor starts all of them false except PW_ValidateDate and
        /// PW_Allow_EMV_Swipe, which start true.
        /// </summary>
        public bool PW_isContactless { get; set; }
        public bool PW_isEMV { get; set; }
        public bool PW_isDebit { get; set; }
        public bool PW_EMVFallback { get; set; }
        public bool PW_isKeyed { get; set; }
        public bool PW_isKeyPad { get; set; }
        public bool PW_Allow_EMV_Swipe { get; set; }
        public bool PW_ValidateDate { get; set; }

        public string ErrMsg { get; set; }
        public string PostURL { get; set; }

        public string MID { get; set; }
        public string TID { get; set; }
        public string MerchantName { get; set; }
        public string PWUniqID { get; set; }

        /// <summary>
        /// Response fields, filled from the gateway's reply and "" until then.
        /// </summary>
        public string Res_AuthCode { get; set; }
        public string Res_InvoiceNumber { get; set; }
        public string Res_ResponseText { get; set; }
        public string Res_ResultStatus { get; set; }
        public string Res_Token { get; set; }

        public string e_transactiontype { get; set; }
        public string APP { get; set; }
        public string CASHDRAWERID { get; set; }
        public string DEPTNAME { get; set; }
        public string GUARACCTID { get; set; }
        public string PATID { get; set; }
        public string PATNAME { get; set; }
        public string USERID { get; set; }
        public string USERNAME { get; set; }
        public string WORKSTATIONID { get; set; }
        public string e_address1 { get; set; }
        public string e_city { get; set; }
        public string e_country { get; set; }
        public string e_county { get; set; }
        public string e_name { get; set; }
        public string e_address2 { get; set; }
        public string e_zip { get; set; }
        public string e_state { get; set; }
        public string e_email { get; set; }
        public string e_phone { get; set; }
        /// <summary>
        /// CUSTOMERNAME, DESCRIPTION, SOURCE, CUSTOMDATA and the three PWCUSTOMID properties are
        /// not set by the constructor and stay null until assigned.
        /// </summary>
        public string CUSTOMERNAME { get; set; }
        public string DESCRIPTION { get; set; }
        public string SOURCE { get; set; }
        public string CUSTOMDATA { get; set; }
        public string PWCUSTOMID1 { get; set; }
        public string PWCUSTOMID2 { get; set; }
        public string PWCUSTOMID3 { get; set; }
        


        /// <summary>
        /// Leaves the seven properties noted above null and sets every other string to "", so an
        /// instance can be filled piecemeal.
        /// </summary>
        public AldetoData()
        {
            this.Track = "";
            this.Track1 = "";
            this.Track2 = "";
            this.Track3 = "";
            this.CardNumber = "";
            this.ExpDate = "";
            this.CVV2 = "";
            this.ServiceCode = "";
            this.PinData = "";
            this.PinBlock = "";
            this.KSN    = "";
            // The EMV backing fields must be non-null here, since both getters call ToUpper on
            // them.
            this.emvtag = "";
            this.emvtag3305 = "";
            this.Unit_SN = "";
            this.EMV_Kernel = "";
            this.TransactionCode = "00"; // sale/purchase  default 
            this.TransactionType = "SALE"; // sale, authonly etc
            this.e_transactiontype = "";   

            this.PWCLIENTID = "";
            this.PWKEY = "";
            this.PWUSER = "";
            this.PWPASS = "";
            this.Amount = "";

            this.PW_isContactless = false;
            this.PW_isEMV = false;
            this.PW_isDebit = false;
            this.PW_EMVFallback = false;
            // Expiry-date validation and EMV swipe are on by default and must be turned off
            // explicitly.
            this.PW_ValidateDate = true;
            this.PW_isKeyed = false;
            this.PW_Allow_EMV_Swipe = true;
            this.PW_isKeyPad = false; // requesting user PIN entry

            this.ErrMsg = "";

            this.PostURL = "";
            this.MID = "";
            this.TID = "";
            this.MerchantName = "";
            this.PWUniqID = "";
            this.Res_AuthCode = "";
            this.Res_ResponseText = "";
            this.Res_InvoiceNumber = "";
            this.Res_ResultStatus = "";
            this.Res_Token = "";
            this.APP = "";
            this.CASHDRAWERID = "";
            this.DEPTNAME = "";
            this.GUARACCTID = "";
            this.PATID = "";
            this.PATNAME = "";
            this.USERID = "";
            this.USERNAME = "";
            this.WORKSTATIONID = "";
            this.e_address1 = "";
            this.e_city = "";
            this.e_country = "";
            this.e_county = "";
            this.e_name = "";
            this.e_address2 = "";
            this.e_zip = "";
            this.e_state = "";
            this.e_email = "";
            this.e_phone = "";
            
        }
    }
}
