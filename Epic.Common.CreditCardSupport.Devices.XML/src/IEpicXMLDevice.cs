namespace Epic.Common.CreditCardSupport.Devices.XML
{
    /// <summary>
    /// An Epic XML device interface intended to be implemented by a DLL loaded
    /// and called by the host application.
    /// </summary>
    public interface IEpicXMLDevice
    {
        /// <summary>
        /// Initializes the XML device.
        /// </summary>
        /// <param name="xmlRequest">An XML document containing the request to initialize the device.</param>
        /// <returns>An XML document containing the response of the XML device.</returns>
        System.Threading.Tasks.Task<string> InitializeAsync(string xmlRequest);

        /// <summary>
        /// Processes a credit card transaction on the XML device.
        /// </summary>
        /// <param name="xmlRequest">An XML document containing the request to process a credit card transaction.</param>
        /// <returns>An XML document containing the response of the XML device.</returns>
        System.Threading.Tasks.Task<string> ProcessTransactionAsync(string xmlRequest);
    }

    /// <summary>
    /// An optional interface for the Mst Credit Card CLR DLL that allows race-free initialization of indirect connection. Do not use.
    /// </summary>
    public interface IWebServiceIntegration
    {
        /// <summary>
        /// Initializes the integration for a web service call - this is necessary to have race-free initialization.
        /// </summary>
        /// <param name="connector">An initialize connection</param>
        /// <param name="initializeE0aId">The record number of I-PAY_S ZI_CRDCRD entry to use for initialize calls in the E_CRD file</param>
        /// <param name="transactionE0aId">The record number of I-PAY_S ZI_CRDCRD entry to use for transactiion calls in the E_CRD file</param>
        /// <returns>True on success, otherwise false</returns>
        bool InitializeFromVB(EEInterfaces83.IEConnector connector, string initializeE0aId, string transactionE0aId);

        /// <summary>
        /// Initializes the integration for a web service call - this is necessary to have race-free initialization.
        /// </summary>
        /// <param name="connection">An initialize connection</param>
        /// <param name="initializeE0aId">The record number of I-PAY_S ZI_CRDCRD entry to use for initialize calls in the E_CRD file</param>
        /// <param name="transactionE0aId">The record number of the I-PAY_S ZI_CRDCRD entry to use for transactiion calls in the E_CRD file</param>
        /// <returns>True on success, otherwise false</returns>
        bool Initialize(Epic.Core.Communication.Connection connection, string initializeE0aId, string transactionE0aId);
    }
}
