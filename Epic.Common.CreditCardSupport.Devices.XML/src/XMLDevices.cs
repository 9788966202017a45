namespace Epic.Common.CreditCardSupport.Devices.XML
{
    using System.Runtime.Serialization;

    /// <summary>
    /// Capabilities of an XML device.
    /// </summary>
    [DataContract(Namespace = "http://schemas.payments.example/xmldevices")]
    public class Capabilities
    {
        /// <summary>
        /// If the device supports tokenization.
        /// </summary>
        [DataMember]
        public bool Tokenization
        {
            get;
            set;
        }

        /// <summary>
        /// If the device supports signature capture.
        /// </summary>
        [DataMember]
        public bool SignatureCapture
        {
            get;
            set;
        }

        /// <summary>
        /// If the device supports PIN Entry.
        /// </summary>
        [DataMember]
        public bool PINEntry
        {
            get;
            set;
        }

        /// <summary>
        /// If the device provides the ability for the employee to manually 
        /// key in card information.
        /// </summary>
        [DataMember]
        public bool KeyedCardEntry
        {
            get;
            set;
        }
    }

    /// <summary>
    /// Payment methods for an XML device.
    /// </summary>
    [DataContract(Namespace = "http://schemas.payments.example/xmldevices")]
    public class PaymentMethods
    {
        /// <summary>
        /// If the device supports paper check processing.
        /// </summary>
        [DataMember]
        public bool Check
        {
            get;
            set;
        }

        /// <summary>
        /// If the device supports credit card processing.
        /// </summary>
        [DataMember]
        public bool CreditCard
        {
            get;
            set;
        }
    }

    /// <summary>
    /// A processor-specific response returned by the XML device.
    /// </summary>
    [DataContract(Namespace = "http://schemas.payments.example/xmldevices")]
    public class ProcessorSpecificResponse
    {
        /// <summary>
        /// Initializes a new instance of the ProcessorSpecificResponse class.
        /// </summary>
        public ProcessorSpecificResponse()
        {
        }

        /// <summary>
        /// Initializes a new instance of the ProcessorSpecificResponse class.
        /// </summary>
        /// <param name="index"></param>
        /// <param name="name"></param>
        /// <param name="value"></param>
        public ProcessorSpecificResponse(int index, string name, string value)
            : this()
        {
            // Declaring this constructor removes the implicit parameterless one. The explicit
            // parameterless constructor must remain for XmlSerializer, which needs a public one.
            Index = index;
            Name = name;
            Value = value;
        }

        /// <summary>
        /// The order in which the processor-specific values are displayed.
        /// </summary>
        [DataMember]
        public int Index
        {
            // Index is not checked for uniqueness or range; duplicates or gaps are passed through
            // as given.
            get;
            set;
        }

        /// <summary>
        /// The name of the processor-specific value.
        /// </summary>
        [DataMember]
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// The processor-specific value.
        /// </summary>
        [DataMember]
        public string Value
        {
            get;
            set;
        }
    }

    /// <summary>
    /// A processor-specific custom field passed to the XML device.
    /// </summary>
    [DataContract(Namespace = "http://schemas.payments.example/xmldevices")]
    public class CustomField
    {
        /// <summary>
        /// Initializes a new instance of the CustomField class.
        /// </summary>
        public CustomField()
        {
        }

        /// <summary>
        /// Initializes a new instance of the CustomField class.
        /// </summary>
        public CustomField(string name, string value)
            : this()
        {
            Name = name;
            Value = value;
        }

        /// <summary>
        /// The name of the processor-specific value to pass to the XML device.
        /// </summary>
        [DataMember]
        public string Name
        {
            get;
            set;
        }

        /// <summary>
        /// The processor-specific value to pass to the XML device.
        /// </summary>
        [DataMember]
        public string Value
        {
            get;
            set;
        }
    }

    /// <summary>
    /// A test implementation of the IEpicXMLDevice interface intended to 
    /// demonstrate how to implement the IEpicXMLDevice interface.
    /// </summary>
    public class TestDevice : IEpicXMLDevice
    {
        /// <summary>
        /// Accepts an XML InitializeRequest, processes the request, and returns the 
        /// InitializeResponse object as an XML string.
        /// </summary>
        async System.Threading.Tasks.Task<string> IEpicXMLDevice.InitializeAsync(string xmlRequest)
        {
            // The response is created before parsing so the catch block can still return a
            // well-formed reply. If parsing fails, MessageId stays 0.
            var response = new InitializeResponse();

            try
            {
                // Null or blank XML makes FromXML return null, so the next line throws and the
                // catch reports it as invalid XML. Malformed XML throws inside FromXML itself.
                var request = InitializeRequest.FromXML(xmlRequest);
                response.MessageId = request.MessageId;
                // ConfigureAwait(false) lets the code after the delay run on a thread-pool thread
                // instead of the caller's synchronization context. A caller that blocks on the
                // returned task from a UI thread therefore does not deadlock.
                await System.Threading.Tasks.Task.Delay(2000).ConfigureAwait(false); // Simulate a transaction
                response.Success = true;
            }
            catch
            {
                // Every exception ends here, not only parse errors.
                response.Success = false;
                response.ErrorMessage = "Invalid Request XML";
            }

            // The response goes out with every capability and payment flag false. A reader using
            // InitializeResponse.FromXML will still see CreditCard as true because of
            // SetDefaultValues.
            return response.ToXML();
        }

        /// <summary>
        /// Accepts an XML TransactionRequest, processes the request, and returns the 
        /// TransactionResponse object as an XML string.
        /// </summary>
        async System.Threading.Tasks.Task<string> IEpicXMLDevice.ProcessTransactionAsync(string xmlRequest)
        {
            // As in InitializeAsync, if the request cannot be read, MessageId stays 0 and Result
            // becomes Error.
            var response = new TransactionResponse();

            try
            {
                var request = TransactionRequest.FromXML(xmlRequest);

                response.MessageId = request.MessageId;

                await System.Threading.Tasks.Task.Delay(2000).ConfigureAwait(false); // Simulate a transaction

                // MessageId 999 forces the error path. Only ErrorCode and ErrorMessage are set,
                // Result stays null, and no card details are filled in.
                if (response.MessageId == 999)
                {
                    response.ErrorCode = 999; 
                    response.ErrorMessage = "MessageId 999 cannot be processed.";
                }
                else
                {
                    // A switch on a string compares ordinally and case-sensitively against the
                    // TransactionTypeValue constants. Any other spelling or case, and null, falls
                    // to default.
                    switch (request.TransactionType)
                    {
                        case TransactionRequest.TransactionTypeValue.TokenRequest:
                            response.Token = GenerateToken();
                            response.Result = TransactionResponse.ResultValue.Accept;
                            break;

                        case TransactionRequest.TransactionTypeValue.Preauthorization:
                        case TransactionRequest.TransactionTypeValue.Charge:

                            // On this path a token is added only when RequestToken is true; a
                            // TokenRequest always receives one.
                            if (request.RequestToken)
                            {
                                response.Token = GenerateToken();
                            }

                            // Example: 12.34 * 100 = 1234, which is even, so it is accepted; 12.35
                            // gives 1235 and is declined. Fractions of a cent also decline: 12.345
                            // gives 1234.5, whose remainder 0.5 is not zero. A zero amount is
                            // accepted, and -12.35 gives a remainder of -1 and is declined.
                            if ((request.Amount * 100)%2 == 0) // Odd amounts fail
                            {
                                response.AuthorizationCode = "123456789";
                                response.AuthorizationText = "AuthorizationText";
                                response.Result = TransactionResponse.ResultValue.Accept;
                            }
                            else
                            {
                                response.Result = TransactionResponse.ResultValue.Decline;
                                response.DeclineType = TransactionResponse.DeclineTypeValue.Decline;
                            }
                            break;

                        // Identification, unrecognised types and a null type are all accepted with
                        // no authorization code and no token.
                        default:
                            response.Result = TransactionResponse.ResultValue.Accept;
                            break;
                    }

                    // The sample card details are set for every result that reaches here, declines
                    // included, but never on the 999 path.
                    response.CardBrand = "VISA";
                    response.CardExpirationMonth = 8;
                    response.CardExpirationYear = 2020;
                    response.CardFirstFour = "1234";
                    response.CardLastFour = "6789";
                    response.CardholderName = "John A. Doe, Jr.";
                    response.CardType = TransactionResponse.CardTypeValue.Credit;
                }

                // "o" is the ISO 8601 round-trip format, and with UtcNow the text ends in Z. It is
                // set on both the 999 and the normal path, but not when an exception is caught.
                response.TransactionDateTimeUTC = System.DateTime.UtcNow.ToString("o");
            }
            catch
            {
                // Card fields and TransactionDateTimeUTC stay unset here, and MessageId keeps
                // whatever was copied before the failure.
                response.Result = TransactionResponse.ResultValue.Error;
                response.ErrorMessage = "Invalid Request XML";
            }

            return response.ToXML();
        }

        /// <summary>
        /// Generates a test token.
        /// </summary>
        private string GenerateToken()
        {
            // The token is 15 random bytes decoded with the platform default encoding. Its
            // characters, and possibly its length in characters, depend on that encoding and need
            // not be printable.
            var bytes = new byte[15];
            var random = new System.Random();
            random.NextBytes(bytes);

            return System.Text.Encoding.Default.GetString(bytes);
        }
    }

    /// <summary>
    /// The device configuration passed in with an initialize or transaction request.
    /// </summary>
    [DataContract(Namespace = "http://schemas.payments.example/xmldevices")]
    public class DeviceConfiguration
    {
        private System.Collections.Generic.IList<CustomField> _CustomFields;

        /// <summary>
        /// Initializes a new instance of the DeviceConfiguration class.
        /// </summary>
        public DeviceConfiguration()
        {
            // DataContractSerializer does not run constructors when it creates objects. After
            // reading XML with no CustomFields element this list is null, so only instances built
            // in code are sure to start with an empty list.
            _CustomFields = new System.Collections.Generic.List<CustomField>();
        }

        /// <summary>
        /// Determines if the XML device is being tested by an ambulatory EHR instance, 
        /// or if it's being used with a real account just to test connectivity between 
        /// systems.
        /// </summary>
        [DataMember]
        public bool IsTestAccount
        {
            get;
            set;
        }

        /// <summary>
        /// A list of zero or more processor-specific custom fields.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        [DataMember]
        public System.Collections.Generic.IList<CustomField> CustomFields
        {
            // XMLHelper uses DataContractSerializer, which reads only DataMember. XmlIgnore here
            // and XmlArray on CustomFieldArray take effect only under XmlSerializer, which then
            // uses the array property in place of this list.
            get { return _CustomFields; }
            set { _CustomFields = value; }
        }

        [System.Xml.Serialization.XmlArray(ElementName = "CustomFields")]
        public CustomField[] CustomFieldArray
        {
            // Each read returns a new copy. Replacing a slot in the returned array leaves the list
            // unchanged, but the CustomField objects are shared.
            get { return _CustomFields == null ? null : new System.Collections.Generic.List<CustomField>(_CustomFields).ToArray(); }
            // The array itself becomes the list. An array is a fixed-size IList, so Add or Remove
            // through CustomFields afterwards throws NotSupportedException.
            set { _CustomFields = value;}
        }
    }

    /// <summary>
    /// An object that serializes/deserializes an Epic XML device initialize request.
    /// </summary>
    [DataContract(Namespace = "http://schemas.payments.example/xmldevices")]
    public class InitializeRequest
    {
        /// <summary>
        /// Initializes a new instance of the InitializeRequest class.
        /// </summary>
        public InitializeRequest()
        {
            // Configuration is null after deserializing a request that has no Configuration
            // element, because this constructor is not run then.
            Configuration = new DeviceConfiguration();
        }

        /// <summary>
        /// An increasing number that can be used to match requests/responses.
        /// </summary>
        [DataMember]
        public long MessageId
        {
            get;
            set;
        }

        /// <summary>
        /// The configuration details that apply to the specific device.
        /// </summary>
        [DataMember]
        public DeviceConfiguration Configuration
        {
            get;
            set;
        }

        /// <summary>
        /// Returns the current instance as XML.
        /// </summary>
        public string ToXML()
        {
            return XMLHelper.SerializeToXML(this);
        }

        /// <summary>
        /// Returns an InitializeRequest object from an XML string.
        /// </summary>
        /// <param name="xmlInitializeRequest"></param>
        /// <returns></returns>
        public static InitializeRequest FromXML(string xmlInitializeRequest)
        {
            // Returns null for null or whitespace input; malformed XML throws from the serializer.
            return XMLHelper.DeserializeFromXML<InitializeRequest>(xmlInitializeRequest);
        }
    }

    /// <summary>
    /// An object that serializes/deserializes an Epic XML device initialize response.
    /// </summary>
    [DataContract(Namespace = "http://schemas.payments.example/xmldevices")]
    public class InitializeResponse
    {
        /// <summary>
        /// Backing field that lets the getter replace a null left by deserialization.
        /// </summary>
        private PaymentMethods _supportedPaymentMethods;

        /// <summary>
        /// Initializes a new instance of the InitializeResponse class.
        /// </summary>
        public InitializeResponse()
        {
            // Capabilities has no such fallback, so it stays null after deserializing XML that
            // lacks it.
            this.Capabilities = new Capabilities();
            _supportedPaymentMethods = new PaymentMethods();
        }

        /// <summary>
        /// An increasing number that can be used to match requests/responses.
        /// </summary>
        [DataMember]
        public long MessageId
        {
            get;
            set;
        }

        /// <summary>
        /// Indicates if the request was successfully received and initialized.
        /// </summary>
        [DataMember]
        public bool Success
        {
            get;
            set;
        }

        /// <summary>
        /// An error message that specifies why the request has been declined.
        /// </summary>
        [DataMember]
        public string ErrorMessage
        {
            get;
            set;
        }

        /// <summary>
        /// The capabilities of the device being initialized.
        /// </summary>
        [DataMember]
        public Capabilities Capabilities
        {
            get;
            set;
        }

        /// <summary>
        /// The payment methods of the device being initialized.
        /// </summary>
        [DataMember]
        public PaymentMethods SupportedPaymentMethods
        {
            get
            {
                // This is recreated on demand because deserialization bypasses the constructor and
                // leaves the field null. SetDefaultValues relies on this getter never returning
                // null.
                if (_supportedPaymentMethods == null)
                {
                    _supportedPaymentMethods = new PaymentMethods();
                }

                return _supportedPaymentMethods;
            }

            set { _supportedPaymentMethods = value; }
        }
        
        /// <summary>
        /// Returns the current instance as XML.
        /// </summary>
        public string ToXML()
        {
            return XMLHelper.SerializeToXML(this);
        }

        /// <summary>
        /// Returns an InitializeResponse object from an XML string.
        /// </summary>
        /// <param name="xmlInitializeRequest"></param>
        /// <returns></returns>
        public static InitializeResponse FromXML(string xmlInitializeRequest)
        {
            // For null or whitespace input DeserializeFromXML returns null, and the
            // SetDefaultValues call then throws NullReferenceException. Callers must pass
            // non-blank XML.
            return XMLHelper.DeserializeFromXML<InitializeResponse>(xmlInitializeRequest).SetDefaultValues();
        }

        /// <summary>
        /// Sets default values for the response obect.
        /// </summary>
        private InitializeResponse SetDefaultValues()
        {
            // Example: a response with both flags false, or with no SupportedPaymentMethods
            // element, reads back as CreditCard only. Check true with CreditCard false is left as
            // it is. This default is applied only through FromXML, not by the constructor or by
            // ToXML.
            if (!SupportedPaymentMethods.CreditCard && !SupportedPaymentMethods.Check) // Support Credit Card if nothing is specified - for backwards compatibility.
            {
                SupportedPaymentMethods.CreditCard = true;
            }

            return this;
        }
    }

    /// <summary>
    /// An object that serializes/deserializes an Epic XML device line item.
    /// </summary>
    [DataContract(Namespace = "http://schemas.payments.example/xmldevices")]
    public class LineItem
    {
        /// <summary>
        /// The line number of this line item.
        /// </summary>
        [DataMember]
        public int LineNumber
        {
            get;
            set;
        }

        /// <summary>
        /// An ootional description of the line item.
        /// </summary>
        [DataMember]
        public string Description
        {
            get;
            set;
        }

        /// <summary>
        /// The amount of the line item.
        /// </summary>
        [DataMember]
        public decimal Amount
        {
            get;
            set;
        }
    }

    /// <summary>
    /// An object that serializes/deserializes an Epic XML device transaction request.
    /// </summary>
    [DataContract(Namespace = "http://schemas.payments.example/xmldevices")]
    public class TransactionRequest 
    {
        /// <summary>
        /// These are string constants, not an enum, so any text deserializes into PaymentMethod and
        /// TransactionType. Comparisons against these values are exact and case-sensitive.
        /// </summary>
        public static class PaymentMethodValue // See https://stackoverflow.com/a/8199222
        {
            /// <summary>
            /// Check transaction.
            /// </summary>
            public const string Check = "Check";

            /// <summary>
            /// Credit card transaction.
            /// </summary>
            public const string CreditCard = "CreditCard";
        }

        public static class TransactionTypeValue // See https://stackoverflow.com/a/8199222
        {
            /// <summary>
            /// Funds capture.
            /// </summary>
            public const string Charge = "Charge";

            /// <summary>
            /// Charge (CreditCard)
            /// </summary>
            public const string TokenRequest = "TokenRequest";

            /// <summary>
            /// Identification of a patient (no Amount).
            /// </summary>
            public const string Identification = "Identification";

            /// <summary>
            /// Funds preauthorization (so that the card holder cannot spend the funds elsewhere).
            /// </summary>
            public const string Preauthorization = "Preauthorization";
        }

        private System.Collections.Generic.IList<LineItem> _LineItems;

        /// <summary>
        /// Initializes a new instance of the TransactionRequest class.
        /// </summary>
        public TransactionRequest()
        {
            // As with InitializeRequest, these defaults exist only for instances built in code.
            // After deserialization, Configuration and LineItems are null when their elements are
            // absent.
            Configuration = new DeviceConfiguration();

            LineItems = new System.Collections.Generic.List<LineItem>();
        }

        /// <summary>
        /// An increasing number that can be used to match requests/responses.
        /// </summary>
        [DataMember]
        public long MessageId
        {
            get;
            set;
        }

        /// <summary>
        /// The type of transaction:
        /// - Charge: Funds capture.
        /// - TokenRequest: Charge (CreditCard)
        /// - Identification: Identification of a patient (no Amount).
        /// - Preauthorization: Funds preauthorization (so that the card holder cannot spend the funds elsewhere).
        /// </summary>
        [DataMember]
        public string TransactionType
        {
            get;
            set;
        }

        /// <summary>
        /// The configuration details that apply to the specific device.
        /// </summary>
        [DataMember]
        public DeviceConfiguration Configuration
        {
            get;
            set;
        }

        /// <summary>
        /// The amount of the transaction.
        /// </summary>
        [DataMember]
        public decimal Amount
        {
            get;
            set;
        }

        /// <summary>
        /// Either ``CreditCard`` or ``Check``
        /// </summary>
        [DataMember]
        public string PaymentMethod
        {
            get;
            set;
        }

        /// <summary>
        /// The 3-character currency code of the transaction
        /// Please refer to the user manual of the XML device as the integration DLL
        /// determines if a designated currency is supported.
        /// </summary>
        [DataMember]
        public string CurrencyCode
        {
            get;
            set;
        }

        /// <summary>
        /// A flag where the cardholder is able to pay a partial amount that is different from the specified Amount. 
        /// A flag where the cardholder is able to pay a partial amount that is different from the specified ``Amount``. 
        /// When set to true, the actual payment amount must be less than or equal to ``Amount``. 
        /// If this node is not specified, the actual payment amount must be equal to ``Amount``.
        /// </summary>
        [DataMember]
        public bool AllowPartialPayment
        {
            get;
            set;
        }

        /// <summary>
        /// A flag requiring the XML device to request a nonce token for the card 
        /// so that the UI can use it to request later transactions with that card.
        /// </summary>
        [DataMember]
        public bool RequestToken
        {
            get;
            set;
        }

        /// <summary>
        /// A message to display on the POS display for card-not-present transactions that use credit card numbers.
        /// </summary>
        [DataMember]
        public string DisplayMessage
        {
            get; 
            set;
        }

        /// <summary>
        /// An array of zero or more line items.
        /// </summary>
        [System.Xml.Serialization.XmlArray(ElementName = "LineItems")]
        public LineItem[] LineItemArray
        {
            // Returns a copy, as CustomFieldArray does. After the setter runs, LineItems is the
            // array itself and cannot grow.
            get { return _LineItems == null ? null : new System.Collections.Generic.List<LineItem>(_LineItems).ToArray(); }
            set { _LineItems = value;}
        }

        /// <summary>
        /// A list of zero or more line items.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        [DataMember]
        public System.Collections.Generic.IList<LineItem> LineItems
        {
            // Shares its backing field with LineItemArray, so both properties always see the same
            // items.
            get { return _LineItems; }
            set { _LineItems = value; }
        }

        /// <summary>
        /// Returns the current instance as XML.
        /// </summary>
        public string ToXML()
        {
            return XMLHelper.SerializeToXML(this); 
        }

        /// <summary>
        /// Returns a TransactionRequest object from an XML string.
        /// </summary>
        /// <param name="xmlTransactionRequest"></param>
        /// <returns></returns>
        public static TransactionRequest FromXML(string xmlTransactionRequest)
        {
            return XMLHelper.DeserializeFromXML<TransactionRequest>(xmlTransactionRequest);
        }
    }

    /// <summary>
    /// An object that serializes/deserializes an Epic XML device transaction response.
    /// </summary>
    [DataContract(Namespace = "http://schemas.payments.example/xmldevices")]
    public class TransactionResponse
    {
        /// <summary>
        /// Initializes a new instance of the TransactionResponse class.
        /// </summary>
        public TransactionResponse()
        {
            // ProcessorSpecificResponses is null after deserializing XML without that element,
            // because the constructor is skipped.
            ProcessorSpecificResponses = new System.Collections.Generic.List<ProcessorSpecificResponse>();
        }

        /// <summary>
        /// Gets the value for the BankAccountType field of an object that serializes/deserializes an Epic XML device transaction response.
        /// </summary>
        public static class BankAccountTypeValue
        {
            public const string Checking = "Checking";
            public const string Savings = "Savings";
            public const string Unknown = "Unknown";
        }

        /// <summary>
        /// Gets the value for the CardBrand field of an object that serializes/deserializes an Epic XML device transaction response.
        /// </summary>
        public static class CardBrandValue
        {
            public const string Visa = "Visa";
            public const string MasterCard = "MasterCard";
            public const string Discover = "Discover";
            public const string AmericanExpress = "AmericanExpress";
            public const string DinersClub = "DinersClub";
            public const string Other = "Other";
        }

        /// <summary>
        /// Gets the value for the CardType field of an object that serializes/deserializes an Epic XML device transaction response.
        /// </summary>
        public static class CardTypeValue
        {
            public const string Debit = "Debit";
            public const string Credit = "Credit";
        }

        /// <summary>
        /// For declined transactions, gets the value for the DeclineType field of an object that serializes/deserializes an Epic XML device transaction response.
        /// </summary>
        public static class DeclineTypeValue
        {
            /// <summary>
            /// Decline. Indicates a standard hard decline.
            /// </summary>
            public const string Decline = "Decline";

            /// <summary>
            /// AVS.
            /// </summary>
            public const string AVS = "AVS";

            /// <summary>
            /// CVV.
            /// </summary>
            public const string CVV = "CVV";

            /// <summary>
            /// Call.
            /// </summary>
            public const string Call = "Call";

            /// <summary>
            /// Expired.
            /// </summary>
            public const string Expired = "Expired";

            /// <summary>
            /// Card Error.
            /// </summary>
            public const string CardError = "CardError";

            /// <summary>
            /// AuthExpired
            /// </summary>
            public const string AuthExpired = "AuthExpired";
        }

        /// <summary>
        /// Gets the value for the Result field of an object that serializes/deserializes an Epic XML device transaction response.
        /// </summary>
        public static class ResultValue
        {
            public const string Accept = "Accept";
            public const string Decline = "Decline";
            public const string Error = "Error";
            public const string Timeout = "Timeout";
        }

        /// <summary>
        /// Gets the value for the SignatureImageFormat field of an object that serializes/deserializes an Epic XML device transaction response.
        /// </summary>
        public static class SignatureImageFormatValue
        {
            public const string PNG = "PNG";
            public const string JPEG = "JPEG";
            public const string HexidecimalPacked = "HEXPacked";
        }

        /// <summary>
        /// An increasing number that can be used to match requests/responses.
        /// </summary>
        [DataMember]
        public long MessageId
        {
            get;
            set;
        }

        /// <summary>
        /// The result of the transaction.
        /// </summary>
        [DataMember]
        public string Result
        {
            get;
            set;
        }

        /// <summary>
        /// For declined transactions, specifies what type of decline occurred.
        /// </summary>
        [DataMember]
        public string DeclineType
        {
            get;
            set;
        }

        /// <summary>
        /// If part of the transaction occurred but failed, it is indicated in the ``Result`` field. If nothing is included in structure, 
        /// it is assumed that the transaction did not complete.
        /// </summary>
        [DataMember]
        public string ErrorMessage
        {
            get;
            set;
        }

        /// <summary>
        /// If part of the transaction occurred but failed, it is indicated in the ``Result`` field. If nothing is included in structure, 
        /// it is assumed that the transaction did not complete.
        /// </summary>
        [DataMember]
        public long ErrorCode
        {
            get;
            set;
        }

        /// <summary>
        /// The device-specific error code that has occurred, if there is one.
        /// </summary>
        [DataMember]
        public long DeviceErrorCode
        {
            get;
            set;
        }

        /// <summary>
        /// The amount of the transaction.
        /// </summary>
        [DataMember]
        public decimal Amount
        {
            get;
            set;
        }

        /// <summary>
        /// The brand of the credit card.
        /// </summary>
        [DataMember]
        public string CardBrand
        {
            get;
            set;
        }

        /// <summary>
        /// The first four digits of the card number.
        /// </summary>
        [DataMember]
        public string CardFirstFour
        {
            get;
            set;
        }

        /// <summary>
        /// The last four digits of the card number.
        /// </summary>
        [DataMember]
        public string CardLastFour
        {
            get;
            set;
        }

        /// <summary>
        /// The expiration month of the card.
        /// </summary>
        [DataMember]
        public int CardExpirationMonth
        {
            get;
            set;
        }

        /// <summary>
        /// The expiration year of the card.
        /// </summary>
        [DataMember]
        public int CardExpirationYear
        {
            get;
            set;
        }

        /// <summary>
        /// The name of the card holder.
        /// </summary>
        [DataMember]
        public string CardholderName
        {
            get;
            set;
        }

        /// <summary>
        /// The type of the credit card.
        /// </summary>
        [DataMember]
        public string CardType 
        { 
            get;
            set;
        }

        /// <summary>
        /// The name of the card holder.
        /// </summary>
        [DataMember]
        public string HolderName
        {
            get;
            set;
        }

        /// <summary>
        /// The transaction reference number.
        /// </summary>
        [DataMember]
        public string TransactionId
        {
            get;
            set;
        }

        /// <summary>
        /// The authorization code returned by the card processor.
        /// </summary>
        [DataMember]
        public string AuthorizationCode
        {
            get;
            set;
        }


        /// <summary>
        /// The authorization text returned by the card processor.
        /// </summary>
        [DataMember]
        public string AuthorizationText
        {
            get;
            set;
        }


        /// <summary>
        /// A nonce token stored by the XML device - only available if the ``RequestToken`` element is present in the ``TransactionRequest``.
        /// </summary>
        [DataMember]
        public string Token
        { 
            get;
            set;
        }

        /// <summary>
        /// Identifies cards which have been issued by an authorized vendor who has tested and certified products for 
        /// compatibility with an FSA card, which may have information encoded on the magnetic strip or chip.
        /// </summary>
        [DataMember]
        public bool IsFSACard
        {
            get;
            set;
        }

        /// <summary>
        /// Identifies cards which have been issued by an authorized vendor who has tested and certified products for 
        /// compatibility with an HSA card, which may have information encoded on the magnetic strip or chip.
        /// </summary>
        [DataMember]
        public bool IsHSACard
        {
            get;
            set;
        }

        /// <summary>
        /// This element is included in the response only if the ``IsHSACard`` or ``IsFSACard`` elements have a value of true.
        /// It contains additional track data from the card that is not supported by PCI-DSS compliant systems such as Epic.
        /// </summary>
        [DataMember]
        public string NonCreditCardTrackData
        {
            get;
            set;
        }

        /// <summary>
        /// A base64-encoded image of the signature captured by the XML device.
        /// </summary>
        [DataMember]
        public string SignatureImage
        {
            get;
            set;
        }

        /// <summary>
        /// The format of the base64 string in the ``SignatureImage`` element.
        /// </summary>
        [DataMember]
        public string SignatureImageFormat
        {
            get;
            set;
        }

        /// <summary>
        /// The date and/or time of the transaction in Coordinated Universal Time (UTC). 
        /// </summary>
        [DataMember]
        public string TransactionDateTimeUTC
        {
            get;
            set;
        }

        /// <summary>
        /// A list of zero or more processor-specific responses.
        /// </summary>
        [DataMember]
        public System.Collections.Generic.IList<ProcessorSpecificResponse> ProcessorSpecificResponses
        {
            get;
            set;
        }

        /// <summary>
        /// A flag that indicates that an EMV chip was used to process this transaction.
        /// </summary>
        [DataMember]
        public bool IsEMVTransaction
        {
            get;
            set;
        }

        /// <summary>
        /// The AID (Application Identifier) used for this transaction.
        /// </summary>
        [DataMember]
        public string EMVApplicationID
        {
            get;
            set;
        }

        /// <summary>
        /// The name of the EMV application used for this transaction.
        /// </summary>
        [DataMember]
        public string EMVApplicationName
        {
            get;
            set;
        }


        /// <summary>
        /// A value indicating how the card holder account number was read. Example: PAN entry mode.
        /// </summary>
        [DataMember]
        public string EMVCardEntryMode
        {
            get;
            set;
        }

        /// <summary>
        /// A value indicating what method (if any) was used to verify the card holder.
        /// </summary>
        [DataMember]
        public string EMVCardHolderVerification
        {
            get;
            set;
        }

        /// <summary>
        /// A binary value indicating results of terminal risk management performed on a transaction by the terminal or
        /// the ICC. This can include verification that the customer is present and has possession of the card being
        /// used.
        /// </summary>
        [DataMember]
        public string EMVAuthorizationMode
        {
            get;
            set;
        }

        /// <summary>
        /// A value issued between the card and the terminal that indicates when the authorization should happen.
        /// </summary>
        [DataMember]
        public string EMVTerminalVerificationResults
        {
            get;
            set;
        }

        /// <summary>
        /// A data item that is defined by the payment system and is consumed by the card in an online transaction.
        /// </summary>
        [DataMember]
        public string EMVIssuerApplicationData
        {
            get;
            set;
        }

        /// <summary>
        /// A value representing the status of a particular set of transaction steps or functions.
        /// </summary>
        [DataMember]
        public string EMVTransactionStatusInformation
        {
            get;
            set;
        }

        /// <summary>
        /// A value representing the response to a particular application transaction request. For example, Approved,
        /// Declined, Unable To Go Online.
        /// </summary>
        [DataMember]
        public string EMVApplicationResponseCode
        {
            get;
            set;
        }

        /// <summary>
        /// For transactions using the Check payment method, indicates the account type.
        /// </summary>
        [DataMember]
        public string BankAccountType
        {
            get;
            set;
        }

        /// <summary>
        /// For transactions using the Check payment method, identifies the check number.
        /// </summary>
        [DataMember]
        public string CheckNumber
        {
            get;
            set;
        }

        /// <summary>
        /// For transactions using the Check payment method, identifies the last four digits of the account number.
        /// </summary>
        [DataMember]
        public string AccountNumberLastFour
        {
            get;
            set;
        }

        /// <summary>
        /// For transactions using the Check payment method, identifies the transit routine number.
        /// </summary>
        [DataMember]
        public string RoutingNumber
        {
            get;
            set;
        }

        /// <summary>
        /// A message to print on the receipt.
        /// </summary>
        [DataMember]
        public string ReceiptMessage
        { 
            get; 
            set;
        }

        /// <summary>
        /// Returns the current instance as XML.
        /// </summary>
        public string ToXML()
        {
            return XMLHelper.SerializeToXML(this);
        }

        /// <summary>
        /// Returns a TransactionResponse object from an XML string.
        /// </summary>
        /// <param name="xmlTransactionResponse"></param>
        /// <returns></returns>
        public static TransactionResponse FromXML(string xmlTransactionResponse)
        {
            // Blank input makes this null, and the next line then throws NullReferenceException.
            var transaction = XMLHelper.DeserializeFromXML<TransactionResponse>(xmlTransactionResponse);

            // HolderName and CardholderName are mirrored: whichever is null, empty or whitespace
            // is filled from the other. Example: CardholderName "A" and HolderName empty gives
            // both "A". If both are set and differ, or both are blank, neither changes.
            if (string.IsNullOrWhiteSpace(transaction.HolderName) && !string.IsNullOrWhiteSpace(transaction.CardholderName))
            {
                transaction.HolderName = transaction.CardholderName;
            }
            else if (string.IsNullOrWhiteSpace(transaction.CardholderName) && !string.IsNullOrWhiteSpace(transaction.HolderName))
            {
                transaction.CardholderName = transaction.HolderName;
            }

            return transaction;
        }
    }

    /// <summary>
    /// A factory class used to retrieve an Epic XML device.
    /// </summary>
    public static class XMLDeviceFactory
    {
        /// <summary>
        /// Gets an instance of an IEpicXMLDevice class resolved from the client settings.
        /// </summary>
        /// <param name="connection">The Epic client connection</param>
        /// <param name="workstationId">The Epic workstation ID</param>
        /// <param name="departmentId">The Epic department id</param>
        /// <param name="serviceAreaId">The Epic service area ID</param>
        /// <returns>An IEpicXMLDevice instance</returns>
        public static IEpicXMLDevice GetDevice(
            Epic.Core.Communication.Connection connection,
            string workstationId,
            string departmentId,
            string serviceAreaId)
        {
            // This overload always throws. Only the assemblyFile/typeName overload or
            // GetTestDevice return a device.
            throw new System.NotImplementedException("Resolving settings not yet supported - you must call the overload that specifies the assembly and class name.");
        }

        /// <summary>
        /// Gets an instance of an IEpicXMLDevice class implemented by an XML device assembly.
        /// </summary>
        /// <param name="assemblyFile">The fully-qualified name of the assembly in which the type specified by typeName is sought.</param>
        /// <param name="typeName">The fully-qualified name of the type to which to bind, which includes the type's namespace.</param>
        /// <returns>An instance of an IEpicXMLDevice class.</returns>
        public static IEpicXMLDevice GetDevice(
            string assemblyFile,
            string typeName)
        {
            var o = CreateObject(assemblyFile, typeName);
            // is is also false when o is null, so a null object takes this exception path as well.
            if (!(o is IEpicXMLDevice))
            {
                throw new System.Exception(
                    string.Format(
                        "The following class does not implement IEpicXMLDevice.\nAssembly file: {0}\nType name: {1}",
                        assemblyFile,
                        typeName));
            }

            return o as IEpicXMLDevice;
        }

        /// <summary>
        /// Gets an instance of a local test device that simulates sample responses for testing.
        /// </summary>
        /// <returns>An instance of a class that can be used to test the XML device interface.</returns>
        public static IEpicXMLDevice GetTestDevice()
        {
            return new TestDevice();
        }

        /// <summary>
        /// Creates an instance of a class implementing an IEpicXMLDevice interface.
        /// </summary>
        private static object CreateObject(string assemblyFile, string typeName)
        {
            try
            {
                // assemblyFile is resolved against the folder of the assembly containing this
                // code, not the current directory. If assemblyFile is rooted, Path.Combine returns
                // it unchanged. typeName must include the namespace, and the type needs a public
                // parameterless constructor.
                var objectHandle =
                    System.Activator.CreateInstanceFrom(
                        System.IO.Path.Combine(System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location), assemblyFile),
                        typeName);

                // Unwrap returns the created object directly when it lives in the current
                // application domain.
                return objectHandle.Unwrap();
            }
            catch (System.Exception ex)
            {
                // The original exception is kept as the inner exception and its message is copied
                // in, so callers see the cause without unwrapping.
                throw new System.Exception(
                    string.Format(
                        "Unable to create an instance of the following class.\nAssembly file: {0}\nType name: {1}\n\n{2}",
                        assemblyFile,
                        typeName,
                        ex.Message),
                    ex);
            }
        }
    }

    /// <summary>
    /// A helper class full of static methods used to serialize/deserialize XML.
    /// </summary>
    public static class XMLHelper
    {
        /// <summary>
        /// Converts an object instance into an XML representation.
        /// </summary>
        /// <param name="instance">The instance to be converted to XML.</param>
        /// <returns>An XML representation of the object instance.</returns>
        public static string SerializeToXML(object instance)
        {
            // instance must not be null. The serializer is built from the runtime type, so a
            // derived instance is written under its own contract.
            var type = instance.GetType();
            var dataContractSerializer = new System.Runtime.Serialization.DataContractSerializer(type);

            using (var stream = new System.IO.MemoryStream())
            {
                // DataContractSerializer writes UTF-8 to the stream, which matches the
                // StreamReader's default encoding below.
                dataContractSerializer.WriteObject(stream, instance);

                // The stream must be rewound; otherwise ReadToEnd starts at the end and returns an
                // empty string.
                stream.Position = 0;

                using (var reader = new System.IO.StreamReader(stream))
                {
                    return reader.ReadToEnd();
                }
            }
        }

        /// <summary>
        /// Creates a new instance of an object deserialized from an XML representation.
        /// </summary>
        /// <typeparam name="T">Type of the object to be de-serialized.</typeparam>
        /// <param name="xmlInstance">The XML representation to be converted to an object.</param>
        /// <returns>An instance of an object deserialized from XML.</returns>
        public static T DeserializeFromXML<T>(string xmlInstance)
        {
            // Null, empty or whitespace input returns default(T), which is null for these classes,
            // rather than throwing. Callers that dereference the result must check for it.
            if (string.IsNullOrWhiteSpace(xmlInstance))
            {
                return default(T);
            }
            else
            {
                var dataContractSerializer = new System.Runtime.Serialization.DataContractSerializer(typeof(T));
                // The text is turned into UTF-8 bytes before reading, so the serializer always
                // parses it as UTF-8.
                using (var stream = new System.IO.MemoryStream(System.Text.UTF8Encoding.UTF8.GetBytes(xmlInstance)))
                {
                    // The reader expects elements in the order the serializer writes them. Members
                    // without an Order are written alphabetically, and all sit in the DataContract
                    // namespace. Elements that are out of order or in another namespace are
                    // skipped, which leaves those properties at their defaults.
                    return (T)dataContractSerializer.ReadObject(stream);
                }
            }
        }
    }
}
