namespace Atlas.SoftwareConfiguration.Services.K2ConfigDataStoreService {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="Atlas.SoftwareConfiguration.Services.Contracts", ConfigurationName="Atlas.SoftwareConfiguration.Services.K2ConfigDataStoreService.IK2ConfigDataStore")]
    public interface IK2ConfigDataStore {
        
        [System.ServiceModel.OperationContractAttribute(Action="Atlas.SoftwareConfiguration.Services.Contracts/IK2ConfigDataStore/SaveK2ConfigData", ReplyAction="Atlas.SoftwareConfiguration.Services.Contracts/IK2ConfigDataStore/SaveK2ConfigD" +
            "ataResponse")]
        void SaveK2ConfigData(string fileName, string xmlDataString);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="Atlas.SoftwareConfiguration.Services.Contracts/IK2ConfigDataStore/SaveK2ConfigD" +
            "ata", ReplyAction="Atlas.SoftwareConfiguration.Services.Contracts/IK2ConfigDataStore/SaveK2ConfigD" +
            "ataResponse")]
        System.IAsyncResult BeginSaveK2ConfigData(string fileName, string xmlDataString, System.AsyncCallback callback, object asyncState);
        
        void EndSaveK2ConfigData(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="Atlas.SoftwareConfiguration.Services.Contracts/IK2ConfigDataStore/RetrieveK2Config" +
            "Data", ReplyAction="Atlas.SoftwareConfiguration.Services.Contracts/IK2ConfigDataStore/RetrieveK2Config" +
            "DataResponse")]
        string RetrieveK2ConfigData(string fileName);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="Atlas.SoftwareConfiguration.Services.Contracts/IK2ConfigDataStore/RetrieveK2Config" +
            "Data", ReplyAction="Atlas.SoftwareConfiguration.Services.Contracts/IK2ConfigDataStore/RetrieveK2Config" +
            "DataResponse")]
        System.IAsyncResult BeginRetrieveK2ConfigData(string fileName, System.AsyncCallback callback, object asyncState);
        
        string EndRetrieveK2ConfigData(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="Atlas.SoftwareConfiguration.Services.Contracts/IK2ConfigDataStore/RemoveK2ConfigData" +
            "", ReplyAction="Atlas.SoftwareConfiguration.Services.Contracts/IK2ConfigDataStore/RemoveK2ConfigData" +
            "Response")]
        void RemoveK2ConfigData(string sanId);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="Atlas.SoftwareConfiguration.Services.Contracts/IK2ConfigDataStore/RemoveK2ConfigData" +
            "", ReplyAction="Atlas.SoftwareConfiguration.Services.Contracts/IK2ConfigDataStore/RemoveK2ConfigData" +
            "Response")]
        System.IAsyncResult BeginRemoveK2ConfigData(string sanId, System.AsyncCallback callback, object asyncState);
        
        void EndRemoveK2ConfigData(System.IAsyncResult result);
        
        [System.ServiceModel.OperationContractAttribute(Action="Atlas.SoftwareConfiguration.Services.Contracts/IK2ConfigDataStore/ResyncSANList", ReplyAction="Atlas.SoftwareConfiguration.Services.Contracts/IK2ConfigDataStore/ResyncSANListRes" +
            "ponse")]
        void ResyncSANList(string xmlData, bool addOnly);
        
        [System.ServiceModel.OperationContractAttribute(AsyncPattern=true, Action="Atlas.SoftwareConfiguration.Services.Contracts/IK2ConfigDataStore/ResyncSANList", ReplyAction="Atlas.SoftwareConfiguration.Services.Contracts/IK2ConfigDataStore/ResyncSANListRes" +
            "ponse")]
        System.IAsyncResult BeginResyncSANList(string xmlData, bool addOnly, System.AsyncCallback callback, object asyncState);
        
        void EndResyncSANList(System.IAsyncResult result);
    }
}
