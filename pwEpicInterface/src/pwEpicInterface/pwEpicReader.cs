/*
 * Implements a card-payment device for the IEpicXMLDevice host. It turns the host's XML requests
 * into a tag-based parameter string, hands that string to one of three capture paths, and maps the
 * reply back into host response XML. InitializeAsync reads the debug and mode settings and reports
 * fixed capabilities. ProcessTransactionAsync builds readerParameter from custom fields and picks
 * a path from PW_EMV_MODE. It then waits on a TaskCompletionSource that a worker thread or a
 * keypad callback completes after filling readerResponse, and passes that text to BuildResponse.
 * The fields request, pwData, readerParameter, readerResponse and tcs are shared between the async
 * method and those callbacks, so calls that overlap on one instance would share them.
 */
using Epic.Common.CreditCardSupport.Devices.XML;
using pwKeypadInterface;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AldetoExtensions;
namespace pwEpicInterface
{
    /// <summary>
    /// Device adapter whose methods hand data to one another through instance fields rather than
    /// arguments; the worker threads and the keypad callback read and write the same fields as
    /// ProcessTransactionAsync.
    /// </summary>
    public class pwEpicReader : IEpicXMLDevice
    {
        /// <summary>
        /// Set from PW_DEBUG on each call; gates every log write, including the encrypted
        /// super-debug output.
        /// </summary>
        private bool isDebug;
        /// <summary>
        /// Set from PW_SUPERDEBUG; only has an effect together with isDebug, because writeLogFile
        /// checks isDebug again.
        /// </summary>
        private bool isSuperDebug;
        /// <summary>
        /// Raw PW_EMV_MODE text; "" or "1" selects the remote-session path, "0" or "2" the
        /// on-demand reader, "3" the keypad, and anything else is rejected.
        /// </summary>
        private string EMVMode = "";
        private long MessageID;
        /// <summary>
        /// Shared with ProcessVCCOMThread, which reads TransactionType to decide whether a timeout
        /// reversal is sent.
        /// </summary>
        private TransactionRequest request = new TransactionRequest();
        private TransactionResponse response = new TransactionResponse();
        /// <summary>
        /// Per-transaction working values, replaced at the start of each transaction and again
        /// after the response is built.
        /// </summary>
        private AldetoData pwData = new AldetoData();
        /// <summary>
        /// Accumulates the tag string sent to the reader or gateway; the keypad handler and the
        /// timeout-reversal step both modify it after it is first built.
        /// </summary>
        private string readerParameter = "";
        /// <summary>
        /// Written by the worker thread or keypad handler and read by ProcessTransactionAsync once
        /// tcs completes; it holds either gateway output or a synthesized
        /// RESULT/ERRORMESSAGE/ERRORCODE error string.
        /// </summary>
        private string readerResponse = "";
        private bool UseVcCom;
        private bool UseOnDemand;
        private bool UseKeyPad;
        /// <summary>
        /// Completed exactly once per transaction by whichever capture path runs; a new instance is
        /// created before each path starts.
        /// </summary>
        private TaskCompletionSource<bool> tcs;

        public pwEpicReader()
        {
        }
        public static void Main()
        {
        }

        /// <summary>
        /// Reads the debug and mode settings, echoes the request's MessageId, and reports keyed
        /// entry, PIN entry and tokenization as supported, with signature capture not supported. No
        /// device is contacted here; the result is always built locally after a short delay.
        /// </summary>
        async Task<string> IEpicXMLDevice.InitializeAsync(string xmlRequest)
        {
            // Only the exact value "1" turns debugging on; a missing field yields "" and therefore
            // false.
            isDebug = GetEpicCustomFieldValue(xmlRequest, "PW_DEBUG") == "1" ? true : false;
            isSuperDebug = GetEpicCustomFieldValue(xmlRequest, "PW_SUPERDEBUG") == "1" ? true : false;
            EMVMode = GetEpicCustomFieldValue(xmlRequest, "PW_EMV_MODE");
            // The PW_SUPERDEBUG name/value pair is stripped before parsing, so it is absent from
            // the request object and from the logged request XML.
            xmlRequest = RemoveSuperDebugField(xmlRequest);
            InitializeResponse response = new InitializeResponse();
            InitializeRequest request = InitializeRequest.FromXML(xmlRequest);
            MessageID = request.MessageId;
            response.MessageId = MessageID;
            string ErrMsg = "";
            bool responseFlg = true;
            try
            {
                ErrMsg = "";
                if (ErrMsg.Contains("ERROR"))
                {
                    responseFlg = false;
                }
                else
                {
                    if (GetEpicCustomFieldValue(xmlRequest, "PW_DEBUG") != "1")
                        ErrMsg = "";
                }
                response.MessageId = request.MessageId;
                response.Success = responseFlg;
                response.ErrorMessage = ErrMsg;
                response.Capabilities.KeyedCardEntry = true;
                response.Capabilities.PINEntry = true;
                response.Capabilities.SignatureCapture = false;
                response.Capabilities.Tokenization = true;
                // Fixed 100 ms pause before returning; the response content does not depend on it.
                await Task.Delay(100).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Any exception replaces the partly filled response with a fresh one, so no
                // capability flags are reported on failure.
                response = new InitializeResponse();
                response.MessageId = MessageID;
                response.Success = false;
                response.ErrorMessage = ErrMsg + " [Exception] [" + e.Message + "]";
            }
            // Logged only when debugging; secrets in the request are masked, and the response
            // carries none.
            writeInitReqRes(request, response);
            return response.ToXML();
        }
        /// <summary>
        /// Builds readerParameter from the request's custom fields and runs one capture path. It
        /// then converts readerResponse into the host response. Every outcome, including missing
        /// required fields and an unknown mode, is returned as response XML rather than thrown.
        /// </summary>
        async Task<string> IEpicXMLDevice.ProcessTransactionAsync(string xmlRequest)
        {
            xmlRequest = RemoveSuperDebugField(xmlRequest);
            response = new TransactionResponse();
            // Assigns the shared request field so the worker thread can read TransactionType
            // later.
            request = TransactionRequest.FromXML(xmlRequest);
            response.MessageId = request.MessageId;

            pwData = new AldetoData();
            bool allowPartial = request.AllowPartialPayment;
            bool isTokenRequest = request.RequestToken;

            isDebug = GetEpicCustomFieldValue(xmlRequest, "PW_DEBUG") == "1" ? true : false;
            isSuperDebug = GetEpicCustomFieldValue(xmlRequest, "PW_SUPERDEBUG") == "1" ? true : false;

            pwData.PW_isEMV = false;
            // Swipe is allowed unless the field is exactly "0"; a missing field therefore allows
            // swipe.
            pwData.PW_Allow_EMV_Swipe = GetEpicCustomFieldValue(xmlRequest, "PW_EMV_ALLOWSWIPE") == "0" ? false : true;
            // A fallback request forces swipe to be allowed even when PW_EMV_ALLOWSWIPE is "0".
            pwData.PW_EMVFallback = GetEpicCustomFieldValue(xmlRequest, "PW_EMV_ISFALLBACK") == "1" ? true : false;
            if (pwData.PW_EMVFallback == true)
                pwData.PW_Allow_EMV_Swipe = true;
            // Date validation is on unless the field is exactly "0".
            pwData.PW_ValidateDate = GetEpicCustomFieldValue(xmlRequest, "PW_VALIDATE_DATE") == "0" ? false : true;

            // Two fixed decimals, for example an amount of 12.5 becomes "12.50", so AMOUNT is
            // never empty.
            pwData.Amount = request.Amount.ToString("F2");
            EMVMode = GetEpicCustomFieldValue(xmlRequest, "PW_EMV_MODE");
            // All three flags are cleared first, so a mode chosen on an earlier call never carries
            // over.
            UseVcCom = UseOnDemand = UseKeyPad = false;
            if (EMVMode == "" || EMVMode == "1")
                UseVcCom = true;
            else if (EMVMode == "0" || EMVMode == "2")
                UseOnDemand = true;
            else if (EMVMode == "3")
            {
                UseKeyPad = true;
                pwData.PW_isKeyPad = true;
            }
            // At most one flag can be set; when none is, the mode text was not one of the accepted
            // values and the else branch returns an error.
            if (UseVcCom || UseOnDemand || UseKeyPad)
            {
                try
                {
                    if (UseVcCom)
                        AddDebugMessage("Process VcCom");
                    else if (UseKeyPad)
                        AddDebugMessage("Process KeyPad");
                    else
                        AddDebugMessage("Process OnDemand");
                    // Every parameter string starts with this fixed type tag, followed by tags
                    // appended in the order below.
                    readerParameter = "<PWTYPE>EPIC</PWTYPE>";
                    // Maps the host transaction types to the reader's names; any other type
                    // throws, and the catch below turns that into an "Error" response.
                    if (request.TransactionType == "Charge") pwData.TransactionType = "SALE";
                    else if (request.TransactionType == "Preauthorization") pwData.TransactionType = "PREAUTH";
                    else if (request.TransactionType == "TokenRequest") pwData.TransactionType = "STORETOKEN";
                    else if (request.TransactionType == "Identification") pwData.TransactionType = "VERIFICATION";
                    else throw new Exception("UNKNOWN TRANSTYPE");
                    readerParameter += AppendXML("TRANSTYPE", pwData.TransactionType);
                    string connectTo = GetEpicCustomFieldValue(xmlRequest, "PW_CONNECT_TO");
                    // Required tags throw "MISSING <tag>" when empty, which aborts the transaction
                    // through the catch below with that text in the error message.
                    readerParameter += AppendReaderParameterXML("CONNECTTO", connectTo, true); 
                    pwData.PWCLIENTID = GetEpicCustomFieldValue(xmlRequest, "e_gatewayidentifier1");
                    readerParameter += AppendReaderParameterXML("PWCLIENTID", pwData.PWCLIENTID, true);
                    pwData.PWKEY = GetEpicCustomFieldValue(xmlRequest, "e_gatewayidentifier2");
                    readerParameter += AppendReaderParameterXML("PWKEY", pwData.PWKEY, true);
                    pwData.PWUSER = GetEpicCustomFieldValue(xmlRequest, "e_gatewayidentifier3");
                    readerParameter += AppendReaderParameterXML("PWUSER", pwData.PWUSER, true);
                    pwData.PWPASS = GetEpicCustomFieldValue(xmlRequest, "e_gatewayidentifier4");
                    readerParameter += AppendReaderParameterXML("PWPASS", pwData.PWPASS, true);
                    readerParameter += AppendReaderParameterXML("AMOUNT", pwData.Amount, false);
                    // Lower-cased before matching; the first matching branch wins, so a URL
                    // containing two of these markers takes the earlier one.
                    pwData.PostURL = GetEpicCustomFieldValue(xmlRequest, "PW_GATEWAY_URL").ToLower();
                    if (pwData.PostURL.Contains("zennelor.") || pwData.PostURL == "zennelor")
                        readerParameter += AppendReaderParameterXML("URL", "zennelor", true);
                    else if (pwData.PostURL.Contains("dbstage1"))
                        readerParameter += AppendReaderParameterXML("URL", "dbstage1", true);
                    else if (pwData.PostURL.Contains("jhustage1"))
                        readerParameter += AppendReaderParameterXML("URL", "jhustage1", true);
                    else if (pwData.PostURL.Contains("jhuprod1"))
                        readerParameter += AppendReaderParameterXML("URL", "jhuprod1", true);
                    else if (pwData.PostURL.Contains("localhost"))
                        readerParameter += AppendReaderParameterXML("URL", "2", true);
                    else if (pwData.PostURL.Contains(".aldeto.com"))
                    {
                        // Sends the text before the first dot of the whole URL string. For
                        // example, "abc.x.y" sends "abc"; a scheme, if present, stays in that
                        // first part.
                        string[] arr = pwData.PostURL.Split('.');
                        readerParameter += AppendReaderParameterXML("URL", arr[0], true);
                    }
                    else
                        throw new Exception("ERROR PW_GATEWAY_URL");
                    // Fixed values for every transaction: 120-second post and entry timeouts, with
                    // debit, ACH, EMV fallback and ZIP entry all off.
                    readerParameter += AppendReaderParameterXML("POSTTIMEOUT", "120", true);
                    readerParameter += AppendReaderParameterXML("ISDEBIT", "0", true);
                    readerParameter += AppendReaderParameterXML("ISACH", "0", false);
                    readerParameter += AppendReaderParameterXML("ISEMVFALLBACK", "0", true);
                    readerParameter += AppendReaderParameterXML("ENTRYTIMEOUT", "120", true);
                    readerParameter += AppendReaderParameterXML("ALLOWZIP", "0", true);

                    pwData.Res_InvoiceNumber = GetEpicCustomFieldValue(xmlRequest, "e_ordernumber");
                    // Without an order number, an invoice of 17 digits is generated: 15 digits of
                    // local date and time down to milliseconds, plus a random 0 to 98 padded to
                    // two digits.
                    if (pwData.Res_InvoiceNumber.IsNullOrEmpty())
                    {
                        Random r1 = new Random();
                        pwData.Res_InvoiceNumber = DateTime.Now.ToString("yyMMddHHmmssfff") + r1.Next(0, 99).ToString().PadLeft(2, '0');
                    }
                    readerParameter += AppendReaderParameterXML("INVOICE", pwData.Res_InvoiceNumber, true);
                    string traceNumber = "";
                    try
                    {
                        Random r2 = new Random();
                        DateTime d = DateTime.Now;
                        // Two-digit year plus the zero-padded day of the year gives 5 digits.
                        string yearAndDay = d.ToString("yy") + d.DayOfYear.ToString().PadLeft(3, '0');
                        // The time down to milliseconds (9 digits) plus a random 0 to 998 padded
                        // to 3 digits makes the trace 17 digits in total.
                        string timeAndRandom = d.ToString("HHmmssfff") + r2.Next(0, 999).ToString().PadLeft(3, '0');
                        traceNumber = yearAndDay + timeAndRandom;
                        readerParameter += AppendReaderParameterXML("PWTRACE", traceNumber, false);
                    }
                    catch { }
                    pwData.APP = GetEpicCustomFieldValue(xmlRequest, "APP");
                    readerParameter += AppendReaderParameterXML("APP", pwData.APP, false);
                    pwData.CASHDRAWERID = GetEpicCustomFieldValue(xmlRequest, "CASHDRAWERID");
                    readerParameter += AppendReaderParameterXML("CASHDRAWERID", pwData.CASHDRAWERID, false);
                    pwData.DEPTNAME = GetEpicCustomFieldValue(xmlRequest, "DEPTNAME");
                    readerParameter += AppendReaderParameterXML("DEPTNAME", pwData.DEPTNAME, false);
                    pwData.GUARACCTID = GetEpicCustomFieldValue(xmlRequest, "GUARACCTID");
                    readerParameter += AppendReaderParameterXML("GUARACCTID", pwData.GUARACCTID, false);
                    pwData.PATID = GetEpicCustomFieldValue(xmlRequest, "PATID");
                    readerParameter += AppendReaderParameterXML("PATID", pwData.PATID, false);
                    pwData.PATNAME = GetEpicCustomFieldValue(xmlRequest, "PATNAME");
                    readerParameter += AppendReaderParameterXML("PATNAME", pwData.PATNAME, false);
                    pwData.USERID = GetEpicCustomFieldValue(xmlRequest, "USERID");
                    readerParameter += AppendReaderParameterXML("USERID", pwData.USERID, false);
                    pwData.USERNAME = GetEpicCustomFieldValue(xmlRequest, "USERNAME");
                    readerParameter += AppendReaderParameterXML("USERNAME", pwData.USERNAME, false);
                    pwData.WORKSTATIONID = GetEpicCustomFieldValue(xmlRequest, "WORKSTATIONID");
                    readerParameter += AppendReaderParameterXML("WORKSTATIONID", pwData.WORKSTATIONID, false);
                    // The optional customer and context fields below are added only when
                    // non-empty, so an absent field leaves no empty tag.
                    pwData.e_address1 = GetEpicCustomFieldValue(xmlRequest, "e_address1");
                    readerParameter += AppendReaderParameterXML("e_address1", pwData.e_address1, false);
                    pwData.e_address2 = GetEpicCustomFieldValue(xmlRequest, "e_address2");
                    readerParameter += AppendReaderParameterXML("e_address2", pwData.e_address2, false);
                    pwData.e_city = GetEpicCustomFieldValue(xmlRequest, "e_city");
                    readerParameter += AppendReaderParameterXML("e_city", pwData.e_city, false);
                    pwData.e_country = GetEpicCustomFieldValue(xmlRequest, "e_country");
                    readerParameter += AppendReaderParameterXML("e_country", pwData.e_country, false);
                    pwData.e_county = GetEpicCustomFieldValue(xmlRequest, "e_county");
                    readerParameter += AppendReaderParameterXML("e_county", pwData.e_county, false);
                    pwData.e_name = GetEpicCustomFieldValue(xmlRequest, "e_name");
                    readerParameter += AppendReaderParameterXML("e_name", pwData.e_name, false);
                    pwData.e_zip = GetEpicCustomFieldValue(xmlRequest, "e_zip");
                    readerParameter += AppendReaderParameterXML("e_zip", pwData.e_zip, false);
                    pwData.e_state = GetEpicCustomFieldValue(xmlRequest, "e_state");
                    readerParameter += AppendReaderParameterXML("e_state", pwData.e_state, false);
                    pwData.e_email = GetEpicCustomFieldValue(xmlRequest, "e_email");
                    readerParameter += AppendReaderParameterXML("e_email", pwData.e_email, false);
                    pwData.e_phone = GetEpicCustomFieldValue(xmlRequest, "e_phone");
                    readerParameter += AppendReaderParameterXML("e_phone", pwData.e_phone, false);
                    string storeToken = "0";
                    if (isTokenRequest == true) storeToken = "1";
                    // Always present, since it is "1" or "0", never empty.
                    readerParameter += AppendReaderParameterXML("e_requesttoken", storeToken, false);

                    // Optional Fields
                    pwData.CUSTOMERNAME = pwData.PATNAME;
                    readerParameter += AppendReaderParameterXML("CUSTOMERNAME", pwData.CUSTOMERNAME, false);
                    pwData.DESCRIPTION = GetEpicCustomFieldValue(xmlRequest, "DESCRIPTION");
                    readerParameter += AppendReaderParameterXML("DESCRIPTION", pwData.DESCRIPTION, false);
                    pwData.SOURCE = "PWEPIC";
                    readerParameter += AppendReaderParameterXML("SOURCE", pwData.SOURCE, false);
                    pwData.CUSTOMDATA = GetEpicCustomFieldValue(xmlRequest, "CUSTOMDATA");
                    readerParameter += AppendReaderParameterXML("CUSTOMDATA", pwData.CUSTOMDATA, false);

                    // The host's EPICPMTID custom field is passed on under the PWCUSTOMID1 tag.
                    pwData.PWCUSTOMID1 = GetEpicCustomFieldValue(xmlRequest, "EPICPMTID");
                    readerParameter += AppendReaderParameterXML("PWCUSTOMID1", pwData.PWCUSTOMID1, false);
                    pwData.PWCUSTOMID2 = GetEpicCustomFieldValue(xmlRequest, "PWCUSTOMID2");
                    readerParameter += AppendReaderParameterXML("PWCUSTOMID2", pwData.PWCUSTOMID2, false);
                    pwData.PWCUSTOMID3 = GetEpicCustomFieldValue(xmlRequest, "PWCUSTOMID3");
                    readerParameter += AppendReaderParameterXML("PWCUSTOMID3", pwData.PWCUSTOMID3, false);
                    // INITPARAM is sent only in debug mode.
                    if (isDebug)
                    {
                        string val = GetEpicCustomFieldValue(xmlRequest, "PW_DEVICEINIT");
                        readerParameter += AppendReaderParameterXML("INITPARAM", val, false);
                    }
                    // PWKEY and PWPASS values are replaced with "****" in the logged copy;
                    // readerParameter itself is unchanged.
                    AddDebugMessage("Reader Parameter: \r\n" + MaskSecrets(readerParameter));
                    // Cleared so that the response cannot come from an earlier transaction if a
                    // path completes without writing it.
                    readerResponse = "";
                    if (UseVcCom == true)
                    {
                        // tcs is created before the thread starts, so the thread always finds it
                        // when it signals.
                        tcs = new TaskCompletionSource<bool>();
                        Thread thread = new Thread(new ThreadStart(ProcessVCCOMThread));
                        thread.Start();
                        // Resumes only after the worker thread sets readerResponse and completes
                        // tcs; the thread method catches its own exceptions, so it always signals.
                        await tcs.Task;
                        AddDebugMessage("VcCom Response: \r\n" + readerResponse);
                    }
                    else if (UseOnDemand == true)
                    {
                        tcs = new TaskCompletionSource<bool>();
                        Thread thread = new Thread(new ThreadStart(ProcessOnDemandThread));
                        thread.Start();
                        await tcs.Task;
                        AddDebugMessage("OnDemand Response: \r\n" + readerResponse);
                    }
                    else if (UseKeyPad == true)
                    {
                        // The handler is attached and tcs created before StartEntry, so a result
                        // raised while entry starts is still caught and awaited.
                        pwSREDKey sredkey = new pwSREDKey();
                        sredkey.ResultHandler += HandleKeypadResponse;
                        tcs = new TaskCompletionSource<bool>();
                        sredkey.StartEntry();
                        await tcs.Task;
                        AddDebugMessage("Keypad Response: \r\n" + readerResponse);
                    }
                    // BuildResponse fills the shared response object in place; its string return
                    // value is not used here.
                    BuildResponse(readerResponse, request, pwData, response);
                    // Drops the collected card and customer values once they have been copied into
                    // the response.
                    pwData = new AldetoData();
                    writeReqRes(request, response);
                    return response.ToXML();
                }
                catch (Exception e)
                {
                    response.MessageId = request.MessageId;
                    response.Result = "Error";
                    // For example, a missing PWKEY in remote-session mode yields "[FAILED PROCESS
                    // TRANS][VCCOM][MISSING PWKEY]".
                    response.ErrorMessage = "[FAILED PROCESS TRANS][" + (UseVcCom ? "VCCOM" : UseOnDemand ? "OnDemand" : "KeyPad") + "][" + e.Message + "]";
                    // An error code already set by BuildResponse is kept; only a zero code is
                    // replaced with the path's general error.
                    if (response.ErrorCode == 0) response.ErrorCode = (UseVcCom ? ERROR_ID.PW_ERROR_VCCOM : UseOnDemand ? ERROR_ID.PW_ERROR_CARDREADER_GENERAL : ERROR_ID.PW_ERROR_KEYPAD_GENERAL);
                    writeReqRes(request, response);
                    return response.ToXML();
                }
            }
            else
            {
                response.MessageId = request.MessageId;
                response.Result = "Error";
                response.ErrorMessage = "[INVALID PW_EMV_MODE]";
                if (response.ErrorCode == 0) response.ErrorCode = ERROR_ID.PW_ERROR_VCCOM;
                writeReqRes(request, response);
                // The invalid-mode reply is delayed by 300 ms before it is returned.
                await Task.Delay(300).ConfigureAwait(false);
                return response.ToXML();
            }
        }
        /// <summary>
        /// Keypad callback: it validates the keypad output, appends TRACK3 and the SREDKEY
        /// encryption type to readerParameter, and sends the transaction straight to the gateway
        /// processor. The result is whatever text the gateway returns, or an XML error string built
        /// here.
        /// </summary>
        private void HandleKeypadResponse(string msg)
        {
            try
            {
                // An empty message, a RESULT of ERROR, or a missing TRACK3 all become the same
                // error-string format, using RESTEXT as the message in the ERROR case.
                if(msg == "")
                {
                    throw new Exception("Empty Data");
                }
                if (GetXmlValue(msg, "RESULT") == "ERROR")
                {
                    throw new Exception(GetXmlValue(msg, "RESTEXT"));
                }
                if (GetXmlValue(msg, "TRACK3") == "")
                {
                    throw new Exception("Invalid Keypad Output");
                }
                pwData.Track3 = GetXmlValue(msg, "TRACK3");
                
                // Appended to the shared parameter string only after validation, so the gateway
                // receives the encrypted track data together with the fields built earlier.
                readerParameter += AppendReaderParameterXML("TRACK3", pwData.Track3, false);
                readerParameter += AppendReaderParameterXML("ENCTYPE", "SREDKEY", false);
                readerResponse = pwGatewayProcessor.pwGatewayProcessor.SendTransaction(readerParameter);
            }
            catch(Exception e)
            {
                readerResponse = "<RESULT>ERROR</RESULT><ERRORMESSAGE>[Keypad] " + e.Message + "</ERRORMESSAGE><ERRORCODE>" + ERROR_ID.PW_ERROR_KEYPAD_GENERAL.ToString() + "</ERRORCODE>";
            }
            // Signals ProcessTransactionAsync on both the success and failure paths; TrySetResult
            // ignores a second completion, and the null check skips signaling when no transaction
            // is waiting.
            tcs?.TrySetResult(true);
        }
        /// <summary>
        /// Runs on a dedicated thread. It passes readerParameter to the on-demand reader call and
        /// stores the reply, or stores an XML error string with the card-reader error code if the
        /// call throws.
        /// </summary>
        private void ProcessOnDemandThread()
        {
            try
            {
                readerResponse = "";
                readerResponse = AldetoLibrary.Ext_Ingenico_ProcessOnDemand(readerParameter);
            }
            catch (Exception e)
            {
                readerResponse = "<RESULT>ERROR</RESULT><ERRORMESSAGE>[Reader] " + e.Message + "</ERRORMESSAGE><ERRORCODE>" + ERROR_ID.PW_ERROR_CARDREADER_GENERAL.ToString() + "</ERRORCODE>";
            }
            tcs?.TrySetResult(true);
        }
        /// <summary>
        /// Runs on a dedicated thread and sends readerParameter over the remote-session channel.
        /// The two sentinel replies INITIALIZE_ERROR and PROCESS_TIMEOUT are turned into
        /// exceptions, so BuildResponse receives an XML error string instead.
        /// </summary>
        private void ProcessVCCOMThread()
        {
            try
            {
                readerResponse = "";
                readerResponse = AldetoLibrary.Ext_CitrixVCCom_Send_TransactionRequest(readerParameter);
                AddDebugMessage("Reader Response: \r\n" + readerResponse);
                if (readerResponse == "INITIALIZE_ERROR")
                    throw new Exception("INITIALIZE_ERROR");
                else if (readerResponse == "PROCESS_TIMEOUT")
                {
                    // A timeout on a charge or preauthorization first sends the same parameters
                    // with TRANSTYPE rewritten to TIMEOUTREVERSAL through the on-demand call.
                    // Failures of that reversal are ignored, and the transaction is still reported
                    // as timed out.
                    if (request.TransactionType == "Charge" || request.TransactionType == "Preauthorization")
                    {
                        // The replacement only matches the exact "<TRANSTYPE>SALE</TRANSTYPE>" or
                        // PREAUTH text built earlier; it changes the shared readerParameter.
                        readerParameter = readerParameter.Replace(("<TRANSTYPE>" + pwData.TransactionType + "</TRANSTYPE>"), "<TRANSTYPE>TIMEOUTREVERSAL</TRANSTYPE>");
                        try {AldetoLibrary.Ext_Ingenico_ProcessOnDemand(readerParameter);} catch { }
                    }
                    throw new Exception("PROCESS_TIMEOUT");
                }
            }
            catch (Exception e)
            {
                readerResponse = "<RESULT>ERROR</RESULT><ERRORMESSAGE>[VCCOM]" + e.Message + "</ERRORMESSAGE><ERRORCODE>" + ERROR_ID.PW_ERROR_VCCOM.ToString() + "</ERRORCODE>";
            }
            tcs?.TrySetResult(true);
        }
        /// <summary>
        /// Builds "tag=value&amp;" for a non-empty value and returns "" otherwise.
        /// </summary>
        private string AppendEpicValuePair(string tag, string value)
        {
            try
            {
                string out_Value = "";
                if (value != "")
                {
                    out_Value = tag + "=" + value + "&";
                }
                return out_Value;
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Wraps a value as "&lt;tag&gt;value&lt;/tag&gt;" with no escaping; an empty value
        /// produces no tag at all.
        /// </summary>
        private string AppendXML(string tag, string value)
        {
            try
            {
                string out_Value = "";
                if (value != "")
                {
                    out_Value = "<" + tag + ">" + value + "</" + tag + ">";
                }
                return out_Value;
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Empty values are either skipped or, when required is true, reported by throwing "MISSING
        /// " plus the tag name, which the caller's catch turns into the error message.
        /// </summary>
        private string AppendReaderParameterXML(string tag, string value, bool required)
        {
            if (value != "")
                return AppendXML(tag, value);
            else if (required)
                throw new Exception("MISSING " + tag);
            else
                return "";
        }
        /// <summary>
        /// Reads one of two reply formats and fills the response. A reply containing "e_status" is
        /// parsed as key=value lines split on '\n'; any other reply is read as XML tags, including
        /// the error strings built by the capture paths. The status text then decides Accept,
        /// Decline or Error.
        /// </summary>
        private string BuildResponse(string postResponse, TransactionRequest request, AldetoData pwData, TransactionResponse response)
        {
            AddDebugMessage("Build Response.");
            string card = "";
            string card4 = "";
            if (postResponse.Contains("e_status"))
            {
                pwData.Res_ResultStatus = GetValuePair(postResponse, "e_status", '\n');
                pwData.PWUniqID = GetValuePair(postResponse, "e_transactionid", '\n');
                pwData.Res_AuthCode = GetValuePair(postResponse, "e_authcode", '\n');
                pwData.Res_ResponseText = GetValuePair(postResponse, "e_message", '\n');
                pwData.Res_Token = GetValuePair(postResponse, "e_token", '\n');
                pwData.PW_isDebit = GetValuePair(postResponse, "ISDEBIT", '\n') == "1" ? true : false;
                pwData.e_name = GetValuePair(postResponse, "e_name", '\n');
                pwData.ExpDate = GetValuePair(postResponse, "EXPYYMM", '\n');
                card = GetValuePair(postResponse, "FIRSTFOUR", '\n');
                card4 = GetValuePair(postResponse, "LASTFOUR", '\n');
                pwData.PW_isEMV = false;
            }
            else
            {
                pwData.Res_ResultStatus = GetXmlValue(postResponse, "RESULT");
                pwData.PWUniqID = GetXmlValue(postResponse, "PWUNIQUEID");
                pwData.Res_AuthCode = GetXmlValue(postResponse, "AUTHCODE");
                pwData.Res_Token = GetXmlValue(postResponse, "PWTOKEN");
                pwData.Res_ResponseText = GetXmlValue(postResponse, "ERRORMESSAGE");
                string DeviceErrorCode = GetXmlValue(postResponse, "ERRORCODE");
                if (DeviceErrorCode != "")
                {
                    // A non-numeric ERRORCODE throws here, outside the try below, so the exception
                    // reaches ProcessTransactionAsync's catch.
                    response.ErrorCode = Convert.ToInt32(DeviceErrorCode);
                }
            }
            // Get Approval/Decline Status - 1 = Approved, 2 = Declined, 3 = Unknown.
            int aldeto_Result;
            // Matching is case-sensitive on exactly these spellings, so "APPROVAL" gives 1,
            // "DECLINED" gives 2, and "ERROR" or an empty status gives 3.
            if (pwData.Res_ResultStatus.Contains("APPROVAL") || pwData.Res_ResultStatus.Contains("approved"))
                aldeto_Result = 1;
            else if (pwData.Res_ResultStatus.Contains("declined") || pwData.Res_ResultStatus.Contains("DECLINED"))
                aldeto_Result = 2;
            else
                aldeto_Result = 3;
            AddDebugMessage("Switch Result Code:" + aldeto_Result.ToString());
            
            try
            {
                switch (aldeto_Result)
                {
                    case 1:
                        response.MessageId = request.MessageId;
                        response.Result = "Accept";
                        response.Amount = request.Amount;
                        response.AuthorizationCode = pwData.Res_AuthCode;
                        response.AuthorizationText = pwData.Res_ResponseText;
                        response.CardholderName = pwData.e_name;
                        response.CardBrand = GetPaymentMediaFromCardNumber(card);
                        try
                        {
                            // EXPYYMM is year then month; for example, "2712" gives month 12 and
                            // year 2027. A missing or short value leaves both fields unset without
                            // failing the approval.
                            response.CardExpirationMonth = Convert.ToInt32(pwData.ExpDate.Substring(2, 2));
                            response.CardExpirationYear = 2000 + Convert.ToInt32(pwData.ExpDate.Substring(0, 2));
                        }
                        catch { }
                        response.CardFirstFour = card;
                        response.CardLastFour = card4;
                        response.ErrorMessage = "";
                        response.IsFSACard = false;
                        response.CardType = pwData.PW_isDebit ? "Debit" : "Credit";
                        response.IsHSACard = false;
                        response.Token = pwData.Res_Token;
                        response.TransactionId = pwData.PWUniqID;
                        response.IsEMVTransaction = pwData.PW_isEMV;
                        // The transaction time is the local clock converted to UTC at the moment
                        // the response is built, in round-trip ISO 8601 form.
                        response.TransactionDateTimeUTC = DateTime.Now.ToUniversalTime().ToString("o"); // UTC
                        break;
                    case 2:
                        response.MessageId = request.MessageId;
                        response.Result = "Decline";
                        response.DeclineType = pwData.Res_ResultStatus;
                        response.ErrorMessage = pwData.Res_ResponseText;
                        response.IsEMVTransaction = pwData.PW_isEMV;
                        response.TransactionDateTimeUTC = DateTime.Now.ToUniversalTime().ToString("o"); // UTC
                        response.CardholderName = pwData.e_name;
                        break;
                    default:
                        response.MessageId = request.MessageId;
                        response.Result = "Error";
                        // A code taken from the reply's ERRORCODE is kept. Otherwise keypad
                        // transactions get the keypad general error and all others the
                        // unknown-transaction error; DeviceErrorCode mirrors the final value.
                        if (response.ErrorCode == 0) response.ErrorCode = (pwData.PW_isKeyPad ? ERROR_ID.PW_ERROR_KEYPAD_GENERAL : ERROR_ID.PW_ERROR_TRANSACTION_UNKNOWN);
                        response.ErrorMessage = pwData.Res_ResponseText;
                        response.DeviceErrorCode = response.ErrorCode;
                        response.IsEMVTransaction = pwData.PW_isEMV;
                        response.TransactionDateTimeUTC = DateTime.Now.ToUniversalTime().ToString("o"); // UTC
                        response.CardholderName = pwData.e_name;
                        break;
                }
            }
            catch(Exception e)
            {
                response.Result = "Error";
                response.ErrorMessage = " [Exception] [Error parsing response: " + e.Message + "] ";
                response.ErrorCode = ERROR_ID.PW_ERROR_PARSE_RESPONSE;
                writeReqRes(request, response);
            }
            return postResponse;
        }
        /// <summary>
        /// Finds the first occurrence of the field name anywhere in the text, then returns the
        /// first &lt;Value&gt; content after it. For example,
        /// "&lt;Name&gt;PW_DEBUG&lt;/Name&gt;&lt;Value&gt;1&lt;/Value&gt;" gives "1" for PW_DEBUG.
        /// The match is a plain substring search, and a missing field or null input gives "".
        /// </summary>
        private string GetEpicCustomFieldValue(string xml, string customFieldName)
        {
            string aldetoValue = "";
            try
            {
                int fieldPos = -1;
                fieldPos = xml.IndexOf(customFieldName);
                if (fieldPos >= 0)
                {
                    aldetoValue = GetXmlValue(xml.Substring(fieldPos), "Value");
                }
                return aldetoValue;
            }
            catch
            {
                return "";
            }
        }
        /// <summary>
        /// Returns the text between the first "&lt;tag&gt;" and the next "&lt;/tag&gt;". For
        /// example, "&lt;A&gt;x&lt;/A&gt;" with tag "A" gives "x". A missing or reversed pair gives
        /// "".
        /// </summary>
        private static string GetXmlValue(string xml, string tagName)
        {
            string val = "";
            try
            {
                int startPos = xml.IndexOf("<" + tagName + ">");
                int endPos = xml.IndexOf("</" + tagName + ">");
                if ((startPos >= 0) && (endPos > startPos))
                {
                    // The opening tag is the name plus two characters for the angle brackets, so
                    // this skips exactly "<tag>".
                    val = xml.Substring(startPos + 2 + tagName.Length);
                    endPos = val.IndexOf("</" + tagName + ">");
                    val = val.Substring(0, endPos);
                }
            }
            catch { }
            return val;
        }
        public static string GetPaymentMediaFromCardNumber(string card)
        {
            //****************************** BIN Ranges *********************************
            //VISA:		
            //Starts with 4  13 to 19 digits but usually 16 digits (13 or 16 are not required, any would be accepted)
            //
            //MasterCard:
            //51-55 or 2221-2720             16 digits
            //
            //DISCOVER:
            //Starts with 6011, 601100-601199, 622126 to 622925, 624000-626999, 628200-64899 16 digits
            //
            //American Express:
            //Starts with 34 or 37 15 digits
            //******************************************************************************
            try
            {
                // Chooses the brand from the leading digits. Any input that matches no branch, is
                // too short to index, or is empty or null falls through to "Visa"; for example,
                // "3712" gives AmericanExpress and "5612" gives Visa.
                switch (card[0])
                {
                    case '1':
                        if (card[1] == '8' && card[2] == '0' && card[3] == '0') return "Discover";
                        break;
                    case '2':
                        if (card[1] == '1' && card[2] == '3' && card[3] == '1') return "Discover";
                        if (card[1] >= '2' && card[1] <= '7') return "MasterCard";
                        break;
                    case '3':
                        if (card[1] == '4' || card[1] == '7') return "AmericanExpress";
                        if (card[1] == '0' || card[1] == '6' || card[1] == '8') return "DinersClub";
                        if (card[1] == '5') return "Discover";
                        break;
                    case '4':
                        return "Visa";
                    case '5':
                        if (new[] { '1', '2', '3', '4', '5' }.Contains(card[1])) return "MasterCard";
                        break;
                    case '6':
                        if (card[1] == '5') return "Discover";
                        if (card[1] == '7') return "MasterCard";
                        // Every card starting with 6 other than the 65 and 67 prefixes ends as
                        // Discover, or as Visa through the catch if the first six characters are
                        // not numeric.
                        if (card.Length > 6)
                        {
                            int n = Convert.ToInt32(card.Substring(0, 6));
                            if ((601100 <= n && n <= 601199) || (622126 <= n && n <= 622925) || (644000 <= n))
                                return "Discover";
                        }
                        return "Discover";
                }
                return "Visa";
            }
            catch
            {
                return "Visa";
            }
        }
        /// <summary>
        /// Reads "TAG:VALUE;" style data. The whole text is upper-cased and split on ';', and the
        /// part after the first EMVSplitter in the first entry containing the tag is returned. For
        /// example, "9F02:0010;5F2A:0840" with tag "5f2a" gives "0840".
        /// </summary>
        private static string GetEMVTagValuePair(string xml, string tagName)
        {
            string tagValue = "";
            string[] arrXML = xml.ToUpper().Split(';');
            foreach (string line in arrXML)
            {
                if (line.Contains(tagName.ToUpper()))
                {
                    try
                    {
                        tagValue = line.Split(EMVSplitter)[1].ToUpper();
                    }
                    catch
                    {
                        tagValue = "";
                    }
                    break;
                }
            }
            return tagValue;
        }
        /// <summary>
        /// Separator between an EMV tag and its value, used both when reading and when rebuilding
        /// the tag text for removal.
        /// </summary>
        public static char EMVSplitter = ':';
        /// <summary>
        /// Rebuilds "TAG:VALUE;" in upper case and removes every exact occurrence from the original
        /// text. Text stored in lower case or without the trailing ';' is returned unchanged.
        /// </summary>
        private string RemoveTagFromEMVData(string EMVData, string tagName)
        {
            try
            {
                string tagValue = GetEMVTagValuePair(EMVData, tagName);
                string fullTag = tagName.ToUpper()+EMVSplitter+tagValue+";"; // including the separator at the end of the value)
                return EMVData.Replace(fullTag, "");
            }
            catch
            {
                return EMVData;
            }
        }
        /// <summary>
        /// Splits on delim and returns the text after the first '=' of the first piece containing
        /// tagName, stopping at any second '='. For example, "e_status=APPROVAL\ne_authcode=123"
        /// with "e_authcode" gives "123"; a piece without '=' gives "".
        /// </summary>
        private string GetValuePair(string xml, string tagName, char delim)
        {
            string tagValue = "";
            string[] arrXML = xml.Split(delim);
            foreach (string line in arrXML)
            {
                if (line.Contains(tagName))
                {
                    try
                    {
                        tagValue = line.Split('=')[1];
                    }
                    catch
                    {
                        tagValue = "";
                    }
                    break;
                }
            }
            return tagValue;
        }
        /// <summary>
        /// Splits the message into fixed-length chunks, encrypts each one with
        /// Encryption.RsaEncrypt, and logs the joined result. Nothing is written unless both
        /// isSuperDebug and isDebug are set.
        /// </summary>
        private void AddSuperDebugMessage(string msgStr)
        {
            
            if (isSuperDebug)
            {
                string dataOut = "";
                List<string> result = Encryption.SplitByLength(msgStr, 117).ToList();
                for (int i = 0; i < result.Count; i++)
                {
                    dataOut += Encryption.RsaEncrypt(result[i], 25);
                }
                writeLogFile(" [AdminDebug] [" + dataOut + "] ");
            }
        }
        private void AddDebugMessage(string msgStr)
        {
            if (isDebug)
            {
                writeLogFile(" [Debug] [" + msgStr + "] ");
            }
        }
        /// <summary>
        /// Replaces the first PWKEY and PWPASS tag contents in the parameter format. In request
        /// XML, it also replaces the first &lt;Value&gt; after the first mention of each credential
        /// field name. Later occurrences of the same tag are left as they are.
        /// </summary>
        private static string MaskSecrets(string text)
        {
            if (string.IsNullOrEmpty(text))
                return text;
            foreach (string tag in new[] { "PWKEY", "PWPASS" })
                text = MaskValueAfter(text, "<" + tag + ">", "</" + tag + ">", 0);
            foreach (string field in new[] { "e_gatewayidentifier2", "e_gatewayidentifier4" })
            {
                int fieldPos = text.IndexOf(field);
                if (fieldPos >= 0)
                    text = MaskValueAfter(text, "<Value>", "</Value>", fieldPos);
            }
            return text;
        }
        /// <summary>
        /// Replaces the text between the first openTag at or after from and the next closeTag with
        /// "****". For example, "&lt;PWKEY&gt;abc&lt;/PWKEY&gt;" becomes
        /// "&lt;PWKEY&gt;****&lt;/PWKEY&gt;". If either tag is missing, the text is returned
        /// unchanged.
        /// </summary>
        private static string MaskValueAfter(string text, string openTag, string closeTag, int from)
        {
            int startPos = text.IndexOf(openTag, from);
            if (startPos < 0)
                return text;
            startPos += openTag.Length;
            int endPos = text.IndexOf(closeTag, startPos);
            if (endPos < 0)
                return text;
            return text.Substring(0, startPos) + "****" + text.Substring(endPos);
        }
        /// <summary>
        /// Only the request is masked; the response XML is logged as is.
        /// </summary>
        private void writeReqRes(TransactionRequest request, TransactionResponse response)
        {
            AddDebugMessage("\r\n**Request**\r\n" + MaskSecrets(request.ToXML()) + "\r\n**Response**\r\n" + response.ToXML() + "\r\n**End**\r\n");
        }
        private void writeInitReqRes(InitializeRequest request, InitializeResponse response)
        {
            AddDebugMessage("\r\n**InitReq**\r\n" + MaskSecrets(request.ToXML()) + "\r\n**InitRes**\r\n" + response.ToXML() + "\r\n**End**\r\n");
        }
        /// <summary>
        /// Removes only these exact adjacent name/value strings, so the field is left in place if
        /// whitespace separates the tags or the value is anything but "1" or "0".
        /// </summary>
        private string RemoveSuperDebugField(string inStr)
        {
            inStr = inStr.Replace("<Name>PW_SUPERDEBUG</Name><Value>1</Value>", "").Replace("<Name>PW_SUPERDEBUG</Name><Value>0</Value>", "");
            return inStr;
        }
        /// <summary>
        /// Appends a timestamped entry to DebugLog.txt in the process's current directory. The file
        /// is opened and closed on every call, and any I/O exception is swallowed, so logging never
        /// changes a transaction's outcome.
        /// </summary>
        private void writeLogFile(string logStr)
        {
            try
            {
                if (isDebug)
                {
                    StreamWriter sw = new StreamWriter("DebugLog.txt", true);
                    // WriteLine adds its own line break after this string's "\n", so each entry is
                    // followed by a blank line.
                    string debugStr = "[" + DateTime.Now.ToString("MM/dd/yy HH:mm:ss") + "] " + logStr + "\n";
                    sw.WriteLine(debugStr);
                    sw.Close();
                }
            }
            catch { }
        }
    }
}
