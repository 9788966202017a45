/*
 * Checks that the XML contract types survive ToXML followed by FromXML. It also checks the
 * defaults FromXML applies: credit card is turned on when no payment method is set, each
 * holder-name field is filled from the other, and blank input gives null.
 */
using System.Linq;
using Epic.Common.CreditCardSupport.Devices.XML;
using Xunit;

namespace pwEpicInterface.Tests
{
    public class XmlContractsTests
    {
        [Fact]
        public void RequestsGoToXmlAndBackWithCustomFieldsAndLineItems()
        {
            var init = new InitializeRequest { MessageId = 7 };
            // Configuration already exists on a new request, so flags and custom fields can be set
            // without creating it.
            init.Configuration.IsTestAccount = true;
            init.Configuration.CustomFields.Add(new CustomField("PW_EMV_MODE", "3"));
            var initBack = InitializeRequest.FromXML(init.ToXML());
            Assert.Equal(7, initBack.MessageId);
            Assert.True(initBack.Configuration.IsTestAccount);
            Assert.Equal("3", initBack.Configuration.CustomFields.Single(f => f.Name == "PW_EMV_MODE").Value);

            var transaction = new TransactionRequest { MessageId = 8, TransactionType = "Charge", Amount = 12.34m, RequestToken = true };
            transaction.Configuration.CustomFields.Add(new CustomField("e_ordernumber", "INV1"));
            // Line items and custom fields come back as lists; Single also proves that no extra
            // entry appears along the way.
            transaction.LineItems.Add(new LineItem { LineNumber = 1, Description = "Copay", Amount = 12.34m });
            var back = TransactionRequest.FromXML(transaction.ToXML());
            Assert.Equal(8, back.MessageId);
            Assert.Equal("Charge", back.TransactionType);
            Assert.Equal(12.34m, back.Amount);
            Assert.True(back.RequestToken);
            Assert.Equal("INV1", back.Configuration.CustomFields.Single().Value);
            Assert.Equal("Copay", back.LineItems.Single().Description);
            Assert.Equal(12.34m, back.LineItems.Single().Amount);
        }

        [Fact]
        public void ResponsesGoToXmlAndBack()
        {
            var init = new InitializeResponse { MessageId = 3, Success = true, ErrorMessage = "none" };
            init.Capabilities.Tokenization = true;
            var initBack = InitializeResponse.FromXML(init.ToXML());
            Assert.Equal(3, initBack.MessageId);
            Assert.True(initBack.Success);
            Assert.True(initBack.Capabilities.Tokenization);
            // A capability left unset reads back false.
            Assert.False(initBack.Capabilities.PINEntry);

            // Amount and CardExpirationYear check that decimal and integer fields keep their
            // values through XML.
            var transaction = new TransactionResponse { MessageId = 4, Result = "Accept", AuthorizationCode = "123456", Amount = 5.5m, CardExpirationYear = 2028 };
            transaction.ProcessorSpecificResponses.Add(new ProcessorSpecificResponse(1, "TRACE", "42"));
            var back = TransactionResponse.FromXML(transaction.ToXML());
            Assert.Equal(4, back.MessageId);
            Assert.Equal("Accept", back.Result);
            Assert.Equal("123456", back.AuthorizationCode);
            Assert.Equal(5.5m, back.Amount);
            Assert.Equal(2028, back.CardExpirationYear);
            Assert.Equal("42", back.ProcessorSpecificResponses.Single().Value);
        }

        [Fact]
        public void InitializeResponseTurnsCreditCardOnOnlyWhenNoPaymentMethodIsSet()
        {
            // A response with no payment method set reads back with CreditCard true. Once Check is
            // set, CreditCard stays false, so the default applies only when nothing is set.
            Assert.True(InitializeResponse.FromXML(new InitializeResponse().ToXML()).SupportedPaymentMethods.CreditCard);

            var checkOnly = new InitializeResponse();
            checkOnly.SupportedPaymentMethods.Check = true;
            var back = InitializeResponse.FromXML(checkOnly.ToXML());
            Assert.True(back.SupportedPaymentMethods.Check);
            Assert.False(back.SupportedPaymentMethods.CreditCard);
        }

        [Fact]
        public void TransactionResponseFillsEachHolderNameFromTheOther()
        {
            // When one holder name is empty it is filled from the other; when both are set, each
            // keeps its own value.
            var fromCardholder = TransactionResponse.FromXML(new TransactionResponse { CardholderName = "Jane Doe" }.ToXML());
            Assert.Equal("Jane Doe", fromCardholder.HolderName);

            var fromHolder = TransactionResponse.FromXML(new TransactionResponse { HolderName = "John Roe" }.ToXML());
            Assert.Equal("John Roe", fromHolder.CardholderName);

            var both = TransactionResponse.FromXML(new TransactionResponse { HolderName = "A", CardholderName = "B" }.ToXML());
            Assert.Equal("A", both.HolderName);
            Assert.Equal("B", both.CardholderName);
        }

        [Fact]
        public void EmptyXmlGivesNoRequest()
        {
            // Whitespace-only XML gives null rather than throwing, so callers must check the
            // result.
            Assert.Null(TransactionRequest.FromXML(" "));
        }
    }
}
