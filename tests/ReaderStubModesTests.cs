/*
 * Runs the reader under other PW_EMV_MODE values through the shared Process helper of
 * pwEpicReaderTests. It checks the response fields and the error code each mode gives.
 */
using System.Threading.Tasks;
using Epic.Common.CreditCardSupport.Devices.XML;
using Xunit;
using static pwEpicInterface.Tests.pwEpicReaderTests;

namespace pwEpicInterface.Tests
{
    [Collection("PW_CARD")]
    public class VcComModeTests
    {
        [Fact]
        public async Task ChargeIsApprovedOverTheCitrixChannel()
        {
            // Card 5454545454545454=2703 carries YYMM 2703, read back as month 3 of 2027; its
            // first and last four digits happen to match.
            var response = await Process("5454545454545454=2703", "Charge", "PW_EMV_MODE", "1");
            Assert.Equal("Accept", response.Result);
            Assert.Equal("MasterCard", response.CardBrand);
            Assert.Equal("5454", response.CardFirstFour);
            Assert.Equal("5454", response.CardLastFour);
            Assert.Equal(3, response.CardExpirationMonth);
            Assert.Equal(2027, response.CardExpirationYear);
            Assert.Equal("Credit", response.CardType);
            Assert.Matches("^[0-9]{6}$", response.AuthorizationCode);
        }

        [Fact]
        public async Task CardFailingLuhnIsDeclined()
        {
            // With an empty mode the decline type is lowercase, unlike the DECLINED seen in the
            // default-mode keypad tests.
            var response = await Process(BadCard, "Charge", "PW_EMV_MODE", "");
            Assert.Equal("Decline", response.Result);
            Assert.Equal("declined", response.DeclineType);
        }

        [Fact]
        public async Task NoCardTimesOut()
        {
            // No card in this mode gives 501 with PROCESS_TIMEOUT, rather than the 200 the default
            // mode gives.
            var response = await Process("", "Charge", "PW_EMV_MODE", "1");
            Assert.Equal("Error", response.Result);
            Assert.Equal(501, response.ErrorCode);
            Assert.Contains("PROCESS_TIMEOUT", response.ErrorMessage);
        }

        [Fact]
        public async Task ChannelToAnotherHostFailsToInitialize()
        {
            // Pointing PW_CONNECT_TO away from the default localhost makes initialization fail,
            // reported as 501.
            var response = await Process(GoodCard, "Charge", "PW_EMV_MODE", "1", "PW_CONNECT_TO", "citrix.elsewhere.example");
            Assert.Equal("Error", response.Result);
            Assert.Equal(501, response.ErrorCode);
            Assert.Contains("INITIALIZE_ERROR", response.ErrorMessage);
        }
    }

    [Collection("PW_CARD")]
    public class OnDemandModeTests
    {
        [Fact]
        public async Task PreauthorizationWithRequestTokenIsApprovedWithAToken()
        {
            var response = await Process(GoodCard, new TransactionRequest { TransactionType = "Preauthorization", RequestToken = true }, "PW_EMV_MODE", "2");
            Assert.Equal("Accept", response.Result);
            // The token is TK followed by the transaction ID.
            Assert.Equal("TK" + response.TransactionId, response.Token);
        }

        [Fact]
        public async Task NoCardIsAReaderTimeout()
        {
            // Mode 0 with no card gives 317 instead.
            var response = await Process("", "Charge", "PW_EMV_MODE", "0");
            Assert.Equal("Error", response.Result);
            Assert.Equal(317, response.ErrorCode);
        }
    }
}
