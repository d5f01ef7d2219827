using System;
using System.Linq;
using System.ServiceModel;
using System.ServiceModel.Web;

namespace Atlas.SoftwareConfiguration.Services.Contracts
{
    #region Interface Definitions
    /// <summary>
    /// This interface defines the REST interface to retrieve SAN and Device configuration parameter
    /// data from a data store. This data is defined in the K2SANDataObjects.cs file.
    /// </summary>
    /// <remarks>
    /// If you want to add additional object parameters, please do so in the K2SANDataObjects.cs 
    /// file to maintain the definition of all of the data objects in that one file.
    /// Make use of the same #region and #endregion labels as in the K2SANDataObjects.cs file
    /// to add the additional data objects.
    /// </remarks>
    [ServiceContract(Namespace = "Atlas.SoftwareConfiguration.Services.Contracts")]
    public interface IK2SANDataService
    {
        /// <summary>
        /// This method is used to get the configuraton information associated
        /// to a specific SAN.
        /// </summary>
        /// <param name="sanId">Indicates which SAN to retrieve.</param>
        /// <returns>Contains the K2SAN data object that has been defined 
        /// in the K2SANDataObjects.cs file.</returns>
        [OperationContract]
        [WebGet(UriTemplate = "/sans/san/?sanid={sanid}", BodyStyle = WebMessageBodyStyle.Bare)]
        K2SAN GetSANInfo(string sanId);

        /// <summary>
        /// This method is used to get all of the defined SANs defined in the K2 SAN Config Tool
        /// </summary>
        /// <returns>All of the defined K2Sans in K2SANList collection class.</returns>
        [WebGet(UriTemplate = "/sans", BodyStyle = WebMessageBodyStyle.Bare)]
        [OperationContract]
        K2SANList GetAllSANs();

        /// <summary>
        /// This method is used to get all of the associated devices for the specified SAN.
        /// </summary>
        /// <param name="sanId">Indicates which SAN to retrieve the assicated devices for.</param>
        /// <returns>Contains all of the K2SANDevice data objects collected in the K2SANDeviceList collection class.</returns>
        [OperationContract]
        [WebGet(UriTemplate = "/sans/san/{sanid}/devices", BodyStyle = WebMessageBodyStyle.Bare)]
        K2SANDeviceList GetAllSANDevices(string sanId);

    }


    /// <summary>
    /// This WCF interface is implemented by COM classes.
    /// </summary>
    [ServiceContract(Namespace = "Atlas.SoftwareConfiguration.Services.Contracts")]
    public interface IK2ConfigDataStore
    {
        /// <summary>
        /// This method is used by COM class to save the K2 Configuration
        /// </summary>
        /// <param name="fileName">Indicates which file name to save the configuration data to</param>
        /// <param name="xmlDataString">xml formatted data string</param>
        [OperationContract]
        [WebInvoke(UriTemplate = "/K2ConfigDataStore/{fileName}", Method="PUT", BodyStyle = WebMessageBodyStyle.Bare)]
        void SaveK2ConfigData(string fileName, string xmlDataString);

        /// <summary>
        /// This method is used by COM class to retrieve the K2 Configuration
        /// </summary>
        /// <param name="fileName">Indicates which file name to retrieve the configuration data from</param>
        [WebGet(UriTemplate = "/K2ConfigDataStore/{fileName}", BodyStyle = WebMessageBodyStyle.Bare)]
        [OperationContract]
        string RetrieveK2ConfigData(string fileName);

        /// <summary>
        /// This method is used by COM class to Remove the K2 Configuration
        /// </summary>
        /// <param name="sanId">Indicates which config file associated to saan needs to be removed.</param>
        [OperationContract]
        [WebInvoke(UriTemplate = "/K2ConfigDataStore/{sanId}", Method = "DELETE", BodyStyle = WebMessageBodyStyle.Bare)]
        void RemoveK2ConfigData(string sanId);

        /// <summary>
        /// This method is used by COM class to resync the Defined K2SAN information 
        /// </summary>
        /// <param name="xmlData">xml formatted data string</param>
        /// <param name="addOnly">If true the defined San list is added to the existing SAN list 
        /// to the K2BackupLocation
        /// Else any missing SANs on disk will be reconcile by backupup the defined SAN data</param>
        [WebInvoke(UriTemplate = "/K2ConfigDataStore/Resync", Method = "POST", BodyStyle = WebMessageBodyStyle.Bare)]
        [OperationContract]
        void ResyncSANList(string xmlData, bool addOnly);

    }
    #endregion
}
