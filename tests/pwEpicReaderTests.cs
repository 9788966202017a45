/*
 * Drives pwEpicReader, loaded through XMLDeviceFactory, end to end against the keypad and gateway
 * stubs. The card comes from PW_CARD, each request gets a standard set of custom fields, and each
 * test reads the parsed TransactionResponse or DebugLog.txt. Cases cover initialization and
 * logging, approvals, declines, tokens, a missing card, transaction-type mapping and requests
 * rejected before the keypad. The Process helpers are public and static so other test classes can
 * reuse them.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Epic.Common.CreditCardSupport.Devices.XML;
using Xunit;

namespace pwEpicInterface.Tests
{
    // PW_CARD and DebugLog.txt are process-wide: the tests that use them never run in parallel.
    [CollectionDefinition("PW_CARD", DisableParallelization = true)]
    public class CardCollection
    {
    }

    [Collection("PW_CARD")]
    public class pwEpicReaderTests
    {
        /// <summary>
        /// GoodCard passes Luhn, and BadCard changes only the last digit so that it fails; both use
        /// the PAN=YYMM form the keypad stub hands back.
        /// </summary>
        public const string GoodCard = "4111111111111111=2812";
        public const string BadCard = "4111111111111112=2812";

        public static Task<TransactionResponse> Process(string card, string type, params string[] fields)
        {
            return Process(card, new TransactionRequest { TransactionType = type }, fields);
        }

        /// <summary>
        /// Each call loads a fresh reader from the DLL; the overload below takes a device, so a
        /// test can reuse one instance across calls.
        /// </summary>
        public static Task<TransactionResponse> Process(string card, TransactionRequest request, params string[] fields)
        {
            return Process(XMLDeviceFactory.GetDevice("pwEpicInterface.dll", "pwEpicInterface.pwEpicReader"), card, request, fields);
        }

        public static async Task<TransactionResponse> Process(IEpicXMLDevice device, string card, TransactionRequest request, params string[] fields)
        {
            // The keypad stub reads PW_CARD when entry starts, so the card must be set before the
            // request is sent. An empty value makes the stub report that no card was entered.
            Environment.SetEnvironmentVariable("PW_CARD", card);
            // MessageId 21 and Amount 12.34 are fixed so tests can check that the response echoes
            // them.
            request.MessageId = 21;
            request.Amount = 12.34m;
            // Defaults are held as name/value pairs; PW_EMV_MODE 3 is the mode the keypad tests
            // here run under.
            var values = new[] { "PW_EMV_MODE", "3", "PW_CONNECT_TO", "localhost", "e_gatewayidentifier1", "CLIENT", "e_gatewayidentifier2", "KEY",
                "e_gatewayidentifier3", "USER", "e_gatewayidentifier4", "PASS", "PW_GATEWAY_URL", "localhost", "e_ordernumber", "INV100" };
            for (int i = 0; i < values.Length; i += 2)
            {
                // A default is added only when its name is not found in fields, or when its first
                // match sits at an odd index, where values sit. Example: fields PW_EMV_MODE, 1
                // skips the default 3, and the next loop adds 1 instead.
                int given = Array.IndexOf(fields, values[i]);
                if (given < 0 || given % 2 == 1)
                    request.Configuration.CustomFields.Add(new CustomField(values[i], values[i + 1]));
            }
            // Given pairs are added after the defaults, so fields must hold an even number of
            // strings.
            for (int i = 0; i < fields.Length; i += 2)
                request.Configuration.CustomFields.Add(new CustomField(fields[i], fields[i + 1]));
            return TransactionResponse.FromXML(await device.ProcessTransactionAsync(request.ToXML()));
        }

        [Fact]
        public async Task InitializeSucceedsAndLogsTheRequestWithSecretsMasked()
        {
            // The log is deleted first so the assertions see only this run; PW_DEBUG 1 turns
            // logging on.
            File.Delete("DebugLog.txt");
            var request = new InitializeRequest { MessageId = 5 };
            request.Configuration.CustomFields.Add(new CustomField("PW_DEBUG", "1"));
            request.Configuration.CustomFields.Add(new CustomField("e_gatewayidentifier2", "SECRETKEY"));
            request.Configuration.CustomFields.Add(new CustomField("e_gatewayidentifier3", "PLAINUSER"));
            request.Configuration.CustomFields.Add(new CustomField("e_gatewayidentifier4", "SECRETPASS"));
            IEpicXMLDevice device = XMLDeviceFactory.GetDevice("pwEpicInterface.dll", "pwEpicInterface.pwEpicReader");

            var response = InitializeResponse.FromXML(await device.InitializeAsync(request.ToXML()));

            Assert.True(response.Success);
            Assert.Equal(5, response.MessageId);
            Assert.True(response.Capabilities.KeyedCardEntry);
            Assert.True(response.Capabilities.PINEntry);
            Assert.True(response.Capabilities.Tokenization);
            Assert.False(response.Capabilities.SignatureCapture);
            string log = File.ReadAllText("DebugLog.txt");
            Assert.Contains("**InitReq**", log);
            Assert.Contains("**InitRes**", log);
            // Gateway identifier 3 is logged as given, while identifiers 2 and 4 are masked.
            Assert.Contains("PLAINUSER", log);
            Assert.DoesNotContain("SECRETKEY", log);
            Assert.DoesNotContain("SECRETPASS", log);
        }

        [Fact]
        public async Task KeypadChargeIsApprovedByTheGateway()
        {
            var response = await Process(GoodCard, "Charge");
            Assert.Equal(21, response.MessageId);
            Assert.Equal("Accept", response.Result);
            Assert.Matches("^[0-9]{6}$", response.AuthorizationCode);
            // The transaction ID is a 17-digit trace, and no token comes back unless one is asked
            // for.
            Assert.Matches("^[0-9]{17}$", response.TransactionId);
            Assert.Equal(12.34m, response.Amount);
            Assert.True(string.IsNullOrEmpty(response.Token));
        }

        [Fact]
        public async Task KeypadCardFailingLuhnIsDeclined()
        {
            var response = await Process(BadCard, "Charge");
            Assert.Equal("Decline", response.Result);
            Assert.Equal("DECLINED", response.DeclineType);
            Assert.False(string.IsNullOrEmpty(response.ErrorMessage));
        }

        [Fact]
        public async Task KeypadTokenRequestGetsAToken()
        {
            var response = await Process(GoodCard, "TokenRequest");
            Assert.Equal("Accept", response.Result);
            Assert.Equal("TK" + response.TransactionId, response.Token);
        }

        [Fact]
        public async Task KeypadWithNoCardIsAnError()
        {
            var response = await Process("", "Charge");
            Assert.Equal("Error", response.Result);
            // Keypad-side failures carry error code 200 along with the stub's message text.
            Assert.Equal(200, response.ErrorCode);
            Assert.Contains("NO CARD ENTERED", response.ErrorMessage);
        }

        [Theory]
        [InlineData("Charge", "SALE")]
        [InlineData("Preauthorization", "PREAUTH")]
        [InlineData("TokenRequest", "STORETOKEN")]
        [InlineData("Identification", "VERIFICATION")]
        public async Task EachTransactionTypeIsMapped(string type, string transType)
        {
            File.Delete("DebugLog.txt");
            var response = await Process(GoodCard, type, "PW_DEBUG", "1");
            Assert.Equal("Accept", response.Result);
            string log = File.ReadAllText("DebugLog.txt");
            // The log shows the TRANSTYPE each Epic type is sent as, and the gateway key value KEY
            // never appears in a PWKEY tag.
            Assert.Contains("<TRANSTYPE>" + transType + "</TRANSTYPE>", log);
            Assert.DoesNotContain("<PWKEY>KEY</PWKEY>", log);
        }

        /// <summary>
        /// Each case fails before the keypad. Refund has no mapping, an empty client ID overrides
        /// the default CLIENT, and a gateway URL other than the default localhost is refused. The
        /// message is wrapped in [FAILED PROCESS TRANS][KeyPad][...].
        /// </summary>
        [Theory]
        [InlineData("Refund", new string[0], "UNKNOWN TRANSTYPE")]
        [InlineData("Charge", new[] { "e_gatewayidentifier1", "" }, "MISSING PWCLIENTID")]
        [InlineData("Charge", new[] { "PW_GATEWAY_URL", "https://gateway.elsewhere.example" }, "ERROR PW_GATEWAY_URL")]
        public async Task BadRequestIsRejectedBeforeTheKeypad(string type, string[] fields, string message)
        {
            var response = await Process(GoodCard, type, fields);
            Assert.Equal("Error", response.Result);
            Assert.Equal(200, response.ErrorCode);
            Assert.Equal("[FAILED PROCESS TRANS][KeyPad][" + message + "]", response.ErrorMessage);
        }

        [Fact]
        public async Task InvalidEmvModeIsAnErrorEvenAfterAKeypadCharge()
        {
            var device = XMLDeviceFactory.GetDevice("pwEpicInterface.dll", "pwEpicInterface.pwEpicReader");
            Assert.Equal("Accept", (await Process(device, GoodCard, new TransactionRequest { TransactionType = "Charge" })).Result);
            // The same instance is reused, so an earlier approval does not fix the mode.
            // PW_EMV_MODE is checked on each request, and 9 gives 501.
            var response = await Process(device, GoodCard, new TransactionRequest { TransactionType = "Charge" }, "PW_EMV_MODE", "9");
            Assert.Equal("Error", response.Result);
            Assert.Equal("[INVALID PW_EMV_MODE]", response.ErrorMessage);
            Assert.Equal(501, response.ErrorCode);
        }
    }
}
