/*
 * Tests that XMLDeviceFactory loads a device class by DLL and class name and rejects a missing
 * file or a class that is no device. It also tests that the factory's built-in test device answers
 * from the message ID, the amount and the transaction type.
 */
using System;
using System.Threading.Tasks;
using Epic.Common.CreditCardSupport.Devices.XML;
using Xunit;

namespace pwEpicInterface.Tests
{
    public class XMLDeviceFactoryTests
    {
        [Fact]
        public void GetDeviceLoadsTheReaderFromItsDllBesideTheFactory()
        {
            Assert.IsType<pwEpicReader>(XMLDeviceFactory.GetDevice("pwEpicInterface.dll", "pwEpicInterface.pwEpicReader"));
        }

        [Fact]
        public void GetDeviceRejectsAClassThatIsNoDevice()
        {
            // Assert.Throws matches the exact type, so the factory must throw Exception itself,
            // not a subclass.
            var e = Assert.Throws<Exception>(() => XMLDeviceFactory.GetDevice("pwEpicInterface.dll", "pwEpicInterface.AldetoData"));
            Assert.Contains("does not implement IEpicXMLDevice", e.Message);
        }

        [Fact]
        public void GetDeviceReportsAMissingFile()
        {
            var e = Assert.Throws<Exception>(() => XMLDeviceFactory.GetDevice("missing.dll", "pwEpicInterface.pwEpicReader"));
            Assert.Contains("Unable to create an instance", e.Message);
        }
    }

    public class TestDeviceTests
    {
        /// <summary>
        /// Builds a request, sends its XML to the factory's test device and parses the reply.
        /// </summary>
        private static async Task<TransactionResponse> Process(long messageId, string type, decimal amount)
        {
            var request = new TransactionRequest { MessageId = messageId, TransactionType = type, Amount = amount };
            return TransactionResponse.FromXML(await XMLDeviceFactory.GetTestDevice().ProcessTransactionAsync(request.ToXML()));
        }

        [Fact]
        public async Task EvenCentChargeIsAcceptedAndOddDeclined()
        {
            // The test device decides by the cents: 10.02 is even and accepted with a fixed
            // authorization code, while 10.01 is odd and declined.
            var even = await Process(1, "Charge", 10.02m);
            Assert.Equal("Accept", even.Result);
            Assert.Equal("123456789", even.AuthorizationCode);
            var odd = await Process(2, "Charge", 10.01m);
            Assert.Equal("Decline", odd.Result);
            Assert.Equal("Decline", odd.DeclineType);
        }

        [Fact]
        public async Task TokenRequestGetsAToken()
        {
            var response = await Process(3, "TokenRequest", 0m);
            Assert.Equal("Accept", response.Result);
            Assert.False(string.IsNullOrEmpty(response.Token));
        }

        [Fact]
        public async Task MessageId999IsNotProcessed()
        {
            // Message ID 999 yields error code 999 and no result at all.
            var response = await Process(999, "Charge", 10m);
            Assert.Equal(999, response.ErrorCode);
            Assert.Null(response.Result);
        }

        [Fact]
        public async Task InvalidXmlGivesAnError()
        {
            // <bad/> is not a transaction request, so an Error result comes back instead of an
            // exception.
            var response = TransactionResponse.FromXML(await XMLDeviceFactory.GetTestDevice().ProcessTransactionAsync("<bad/>"));
            Assert.Equal("Error", response.Result);
            Assert.Equal("Invalid Request XML", response.ErrorMessage);
        }
    }
}
