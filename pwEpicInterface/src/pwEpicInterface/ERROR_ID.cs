using System;
using System.Linq;

namespace pwEpicInterface
{
    /// <summary>
    /// Result codes. Negative values are device and transport results. The positive PW_ values are
    /// what this interface puts in TransactionResponse.ErrorCode, either set directly or parsed
    /// from the ERRORCODE of a reader reply.
    /// </summary>
    class ERROR_ID
    {

        // Successful return of the requested operation
        public static int RESULT_SUCCESS = 0;


        // General Error
        public static int RESULT_ERROR = -1;
        public static int RESULT_ERROR_NOT_AVAILABLE = -2;
        public static int RESULT_ERROR_UNSUPPORTED = -3;


        // Device is not initialized
        public static int RESULT_ERROR_NOT_INITIALIZED = -50;


        // Cannot communicate with the Device
        public static int RESULT_ERROR_IO_COMMUNICATION = -100;

        // Timeout occured during communication
        public static int RESULT_ERROR_TIMEOUT = -101;

        // Device is not paired via Bluetooth to the phone
        public static int RESULT_ERROR_NOT_PAIRED = -102;

        // Device is not connected via Bluetooth to the phone
        public static int RESULT_ERROR_NOT_CONNECTED = -103;

        // Device is already connected
        public static int RESULT_ERROR_ALREADY_CONNECTED = -104;


        // The response from the device is invalid
        public static int RESULT_ERROR_INVALID_RESPONSE = -150;

        // Buffer size is insufficient
        public static int RESULT_ERROR_BUFFER_SIZE = -151;

        // Input parameter is invalid
        public static int RESULT_ERROR_PARAMETER = -152;

        // Terminal is locked due to idle shutdown
        public static int RESULT_ERROR_TERMINAL_LOCKED = -153;

        // The length of a paramter is invalid
        public static int RESULT_ERROR_PARAMETER_LEN = -154;


        // Memory allocation error
        public static int RESULT_ERROR_MEMORY = -200;


        // File operation error
        public static int RESULT_ERROR_FILE_OPERATION = -201;


        // Error creating module in JVM 
        public static int RESULT_ERROR_JVM = -250;

        // Forces the uplink to send TA20 unsolicited message.
        public static int RESULT_FORCE_UNSOLICITED_MSG = -1000;

        /// <summary>
        /// PW_ codes are grouped by hundreds: 2xx keypad, 3xx card reader and card data, 4xx
        /// posting and response parsing, 5xx VcCom. The 2xx, 3xx and 5xx general codes are the
        /// fallbacks used when a path fails and no more specific code was set.
        /// </summary>
        public static int PW_ERROR_KEYPAD_GENERAL = 200;
        public static int PW_ERROR_CARDREADER_GENERAL = 300;
        public static int PW_ERROR_SET_PARAM = 301;
        public static int PW_ERROR_SET_AMT = 302;
        public static int PW_ERROR_CARDREAD = 303;  // general
        public static int PW_ERROR_CARDREAD_CANCELLED = 304;  // 0B, user cancellation
        public static int PW_ERROR_CARDREAD_DECLINED = 305; // 15
        public static int PW_ERROR_CARDREAD_OTHER = 306;
        public static int PW_ERROR_EMPTY_CARDDATA = 307;
        public static int PW_ERROR_TRACK_NOT_VALID = 308; 
        public static int PW_ERROR_CARD_EXPIRED = 309;
        public static int PW_ERROR_CARD_VALIDATION = 310;
        public static int PW_ERROR_PINENTRY = 311;
        public static int PW_ERROR_PINENTRY_CANCELLED = 312; // 15
        public static int PW_ERROR_PINENTRY_DECLINED = 313; // 15
        public static int PW_ERROR_PINENTRY_OTHER = 314; // 14
        public static int PW_ERROR_NO_PINBLOCK = 315; 
        public static int PW_ERROR_NO_KSN = 316; 
        public static int PW_ERROR_READER_TIMEOUT = 317;
        public static int PW_ERROR_NO_TRACK_SELECTED = 318;
        public static int PW_ERROR_SERVICECODE = 319;
        public static int PW_ERROR_INSERT_TO_EMV = 320;
        public static int PW_ERROR_CARD_REMOVED = 321;
        public static int PW_ERROR_CHIP_INVALID = 322;
        public static int PW_ERROR_CHIP_BLOCKED = 323;
        public static int PW_ERROR_CHIP_OTHER = 324;
        public static int PW_ERROR_EMV_3302_TIMEOUT = 325;
        public static int PW_ERROR_EMV_PAYMENT_TYPE = 326;
        public static int PW_ERROR_READ_P2PE_MSR = 330;
        public static int PW_ERROR_EMVMODE = 340;
        public static int PW_ERROR_POST_TRANS = 401;
        public static int PW_ERROR_PARSE_RESPONSE = 402;
        public static int PW_ERROR_TRANSACTION_UNKNOWN = 403;
        /// <summary>
        /// Also returned for an unrecognised PW_EMV_MODE, not only for VcCom failures.
        /// </summary>
        public static int PW_ERROR_VCCOM = 501;

    }
}
