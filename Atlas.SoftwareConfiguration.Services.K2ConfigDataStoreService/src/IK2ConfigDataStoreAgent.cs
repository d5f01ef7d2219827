/*
 * Declares an agent with four store operations, each offered as a blocking method and as an Async
 * method that returns void and takes an event handler for completion instead of returning a
 * result.
 */
using System;
using Atlas.SoftwareConfiguration.Services.K2ConfigDataStoreService;
using System.ServiceModel;
using System.ComponentModel;

namespace Atlas.SoftwareConfiguration.Services.K2ConfigDataStoreService
{
    public interface IK2ConfigDataStoreAgent
    {
        void SaveDataToStore(string fileName, string xmlDataAsString);

        void SaveDataToStoreAsync(string fileName, string xmlDataAsString, EventHandler<AsyncCompletedEventArgs> callback);

        string RetrieveDataFromStore(string fileName);

        void RetrieveDataFromStoreAsync(string fileName, EventHandler<RetrieveK2ConfigDataCompletedEventArgs> callback);

        /// <summary>
        /// Removal takes a SAN identifier, not the file name that save and retrieve use.
        /// </summary>
        void RemoveDataFromStore(string sanId);

        void RemoveDataFromStoreAsync(string sanId, EventHandler<RemoveK2ConfigDataCompletedEventArgs> callback);

        void ResyncSANListFromStore(string xmlData, bool addOnly);

        void ResyncSANListFromStoreAsync(string xmlData, bool addOnly, EventHandler<ResyncSANListCompletedEventArgs> callback);
    }
}
