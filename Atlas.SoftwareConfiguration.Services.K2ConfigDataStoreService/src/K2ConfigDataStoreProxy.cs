using System;
using System.Collections.Generic;
using System.Linq;
using Atlas.SoftwareConfiguration.ServiceAccess;
using System.ServiceModel.Channels;

namespace Atlas.SoftwareConfiguration.Services.K2ConfigDataStoreService
{
	/// <summary>
	/// Defines the K2 Config Data Store service settings
	/// </summary>
	public class K2ConfigDataStoreServiceConfiguration : BaseServiceConfiguration
	{
		/// <summary>
		/// Creates a new instance of the K2 Config Data Store service configuration
		/// </summary>
		public K2ConfigDataStoreServiceConfiguration() :
			base("BasicHttpBinding",
			"localhost",
			"8735",
			"K2ConfigInfoService/DataStore")
		{
		}

		/// <summary>
		/// Gets the file name for the configuration file
		/// </summary>
		protected override String FileName
		{
			get { return System.Reflection.Assembly.GetExecutingAssembly().GetName().Name; }
		}
	}

	/// <summary>
	/// Defines the K2 Config Data Store agent.
	/// </summary>
	public class K2ConfigDataStoreAgent : IK2ConfigDataStoreAgent
	{
		private const string ENDPOINTNAME = "BasicHttpBinding_IK2ConfigDataStore";
		public IClientServiceAccessConfiguration _config = null;
		private string _serviceHost = String.Empty;

		/// <summary>
		/// Creates a new instance of the K2ConfigDataStoreAgent
		/// </summary>
		/// <param name="configuration"></param>
		public K2ConfigDataStoreAgent(IClientServiceAccessConfiguration configuration)
		{
			_config = configuration;
		}

		/// <summary>
		/// Creates a new instance of the K2ConfigDataStoreAgent
		/// </summary>
		public K2ConfigDataStoreAgent()
		{
			try
			{
				_serviceHost = CommonServiceAccess.GetSoftwareConfigurationServicesHost();
			}
			catch (Exception)
			{ }
		}

		/// <summary>
		/// Method validates the state of the K2 Config Data Store agent.  The service
		/// must be completely configured and ready.
		/// </summary>
		private void CheckValidState()
		{
			if (_config != null)
			{
				if (_config.VerifyEndpointConfiguration(ENDPOINTNAME) == false)
					throw new InvalidOperationException("Service endpoint is not configured or misconfigured");
			}
			else if (_serviceHost == String.Empty)
				throw new InvalidOperationException("Service host is not configured");
		}

		/// <summary>
		/// Method creates an instance of the Datastore proxy object
		/// </summary>
		/// <returns></returns>
		private K2ConfigDataStoreClient GetProxy()
		{
			K2ConfigDataStoreClient proxy = null;

			if (_config != null)
				proxy = new K2ConfigDataStoreClient(ENDPOINTNAME);
			else if (_serviceHost != String.Empty)
				proxy = new K2ConfigDataStoreClient(
					CommonServiceAccess.GetDefaultBasicHttpBindingConfiguration(),
					new System.ServiceModel.EndpointAddress(GetUrl()));
			return proxy;
		}
		
		/// <summary>
		/// Method constructs a URL from the service host information
		/// </summary>
		/// <returns>Returns URL representing the server and port for the serivce</returns>
		private string GetUrl()
		{
			return string.Format("http://{0}:8735/K2ConfigInfoService/DataStore", _serviceHost);
		}

		/// <summary>
		/// Method saves K2Config xmldata to the XML Store
		/// </summary>
		/// <param name="fileName">potentially a SAN</param>
		/// <param name="xmlDataAsString">xml output from K2 Config Data Info</param>
		public void SaveDataToStore(String fileName, String xmlDataAsString)
		{
			K2ConfigDataStoreClient proxy = null;
			try
			{
				CheckValidState();
				proxy = GetProxy();
				proxy.SaveK2ConfigData(fileName, xmlDataAsString);
				proxy.Close();
			}
			catch (System.InvalidOperationException ex)
			{
				throw new Exception("Operation failed", ex);
			}
			catch (System.ServiceModel.FaultException ex)
			{
				if (proxy != null)
					proxy.Abort();

				throw new Exception("A fault occurred", ex);
			}
			catch (System.ServiceModel.CommunicationException ex)
			{
				if (proxy != null)
					proxy.Abort();

				throw new Exception("A communication error occurred", ex);
			}
			catch (System.TimeoutException ex)
			{
				if (proxy != null)
					proxy.Abort();

				throw new Exception("A timeout error occurred", ex);
			}
		}

		public void SaveDataToStoreAsync(String fileName, String xmlDataAsString, EventHandler<System.ComponentModel.AsyncCompletedEventArgs> callback)
		{
			K2ConfigDataStoreClient proxy = null;
			try
			{
				CheckValidState();
				proxy = GetProxy();
				proxy.SaveK2ConfigDataCompleted += callback;
				proxy.SaveK2ConfigDataAsync(fileName, xmlDataAsString);
			}
			catch (System.InvalidOperationException ex)
			{
				if (proxy != null)
					proxy.Abort();

				throw new Exception("Operation failed", ex);
			}
		}

		/// <summary>
		/// Method retrieves XML data for a particular file name
		/// </summary>
		/// <param name="fileName">potentially a SAN</param>
		/// <returns>an xml string that service can operate on</returns>
		public String RetrieveDataFromStore(string fileName)
		{
			K2ConfigDataStoreClient proxy = null;
			string outXml = string.Empty;
			try
			{
				CheckValidState();
				proxy = GetProxy();
				outXml = proxy.RetrieveK2ConfigData(fileName);
			}
			catch (System.InvalidOperationException ex)
			{
				throw new Exception("Operation failed", ex);
			}
			catch (System.ServiceModel.FaultException ex)
			{
				if (proxy != null)
					proxy.Abort();

				throw new Exception("A fault occurred", ex);
			}
			catch (System.ServiceModel.CommunicationException ex)
			{
				if (proxy != null)
					proxy.Abort();

				throw new Exception("A communication error occurred", ex);
			}
			catch (System.TimeoutException ex)
			{
				if (proxy != null)
					proxy.Abort();

				throw new Exception("A timeout error occurred", ex);
			}
			return outXml;
		}

		public void RetrieveDataFromStoreAsync(String fileName, EventHandler<RetrieveK2ConfigDataCompletedEventArgs> callback)
		{
			K2ConfigDataStoreClient proxy = null;
			try
			{
				CheckValidState();
				proxy = GetProxy();
				proxy.RetrieveK2ConfigDataCompleted += callback;
				proxy.RetrieveK2ConfigDataAsync(fileName);
			}
			catch (System.InvalidOperationException ex)
			{
				if (proxy != null)
					proxy.Abort();

				throw new Exception("Operation failed", ex);
			}
		}

		/// <summary>
		/// Method removes XML data given some SAN id
		/// </summary>
		/// <param name="sanId">potentially a SAN</param>
		public void RemoveDataFromStore(string sanId)
		{
			K2ConfigDataStoreClient proxy = null;
			try
			{
				CheckValidState();
				proxy = GetProxy();
				proxy.RemoveK2ConfigData(sanId);
			}
			catch (System.InvalidOperationException ex)
			{
				throw new Exception("Operation failed", ex);
			}
			catch (System.ServiceModel.FaultException ex)
			{
				if (proxy != null)
					proxy.Abort();

				throw new Exception("A fault occurred", ex);
			}
			catch (System.ServiceModel.CommunicationException ex)
			{
				if (proxy != null)
					proxy.Abort();

				throw new Exception("A communication error occurred", ex);
			}
			catch (System.TimeoutException ex)
			{
				if (proxy != null)
					proxy.Abort();

				throw new Exception("A timeout error occurred", ex);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}
		
		public void RemoveDataFromStoreAsync(string sanId, EventHandler<RemoveK2ConfigDataCompletedEventArgs> callback)
		{
			K2ConfigDataStoreClient proxy = null;
			try
			{
				CheckValidState();
				proxy = GetProxy();
				proxy.RemoveK2ConfigDataCompleted += callback;
				proxy.RemoveK2ConfigDataAsync(sanId);
			}
			catch (System.InvalidOperationException ex)
			{
				if (proxy != null)
					proxy.Abort();

				throw new Exception("Operation failed", ex);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Method re-synchronizes a SAN List Entry with the Xml Store
		/// </summary>
		/// <param name="xmlData">xml data representing formatted xml for SAN list entr</param>
		/// <param name="addOnly">indicates whether or not the operation is a resync or just add record</param>
		public void ResyncSANListFromStore(string xmlData, bool addOnly)
		{
			K2ConfigDataStoreClient proxy = null;
			try
			{
				CheckValidState();
				proxy = GetProxy();
				proxy.ResyncSANList(xmlData, addOnly);
			}
			catch (System.InvalidOperationException ex)
			{
				throw new Exception("Operation failed", ex);
			}
			catch (System.ServiceModel.FaultException ex)
			{
				if (proxy != null)
					proxy.Abort();

				throw new Exception("A fault occurred", ex);
			}
			catch (System.ServiceModel.CommunicationException ex)
			{
				if (proxy != null)
					proxy.Abort();

				throw new Exception("A communication error occurred", ex);
			}
			catch (System.TimeoutException ex)
			{
				if (proxy != null)
					proxy.Abort();

				throw new Exception("A timeout error occurred", ex);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}
		
		public void ResyncSANListFromStoreAsync(string xmlData, bool addOnly, EventHandler<ResyncSANListCompletedEventArgs> callback)
		{
			K2ConfigDataStoreClient proxy = null;
			try
			{
				CheckValidState();
				proxy = GetProxy();
				proxy.ResyncSANListCompleted += callback;
				proxy.ResyncSANListAsync(xmlData, addOnly);
			}
			catch (System.InvalidOperationException ex)
			{
				if (proxy != null)
					proxy.Abort();

				throw new Exception("Operation failed", ex);
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	public class RetrieveK2ConfigDataCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
	{

		private object[] results;

		public RetrieveK2ConfigDataCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) :
			base(exception, cancelled, userState)
		{
			this.results = results;
		}
		public string Result
		{
			get
			{
				this.RaiseExceptionIfNecessary();
				return ((string)(this.results[0]));
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	public class RemoveK2ConfigDataCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
	{

		private object[] results;

		public RemoveK2ConfigDataCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) :
			base(exception, cancelled, userState)
		{
			this.results = results;
		}
		public string Result
		{
			get
			{
				this.RaiseExceptionIfNecessary();
				// the operation returns nothing, so there are no results to read
				return this.results == null ? null : ((string)(this.results[0]));
			}
		}
	}

	[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
	[System.Diagnostics.DebuggerStepThroughAttribute()]
	public class ResyncSANListCompletedEventArgs : System.ComponentModel.AsyncCompletedEventArgs
	{

		private object[] results;

		public ResyncSANListCompletedEventArgs(object[] results, Exception exception, bool cancelled, object userState) :
			base(exception, cancelled, userState)
		{
			this.results = results;
		}
		public string Result
		{
			get
			{
				this.RaiseExceptionIfNecessary();
				// the operation returns nothing, so there are no results to read
				return this.results == null ? null : ((string)(this.results[0]));
			}
		}
	}

    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "3.0.0.0")]
    [System.Diagnostics.DebuggerStepThroughAttribute()]
	public class K2ConfigDataStoreClient : System.ServiceModel.ClientBase<IK2ConfigDataStore>, IK2ConfigDataStore
	{
		
		private System.ServiceModel.ClientBase<IK2ConfigDataStore>.BeginOperationDelegate onBeginSaveK2ConfigDataDelegate;
		
		private System.ServiceModel.ClientBase<IK2ConfigDataStore>.EndOperationDelegate onEndSaveK2ConfigDataDelegate;
		
		private System.Threading.SendOrPostCallback onSaveK2ConfigDataCompletedDelegate;
		
		private System.ServiceModel.ClientBase<IK2ConfigDataStore>.BeginOperationDelegate onBeginRetrieveK2ConfigDataDelegate;
		
		private System.ServiceModel.ClientBase<IK2ConfigDataStore>.EndOperationDelegate onEndRetrieveK2ConfigDataDelegate;
		
		private System.Threading.SendOrPostCallback onRetrieveK2ConfigDataCompletedDelegate;
		
		private System.ServiceModel.ClientBase<IK2ConfigDataStore>.BeginOperationDelegate onBeginRemoveK2ConfigDataDelegate;
		
		private System.ServiceModel.ClientBase<IK2ConfigDataStore>.EndOperationDelegate onEndRemoveK2ConfigDataDelegate;
		
		private System.Threading.SendOrPostCallback onRemoveK2ConfigDataCompletedDelegate;

		private System.ServiceModel.ClientBase<IK2ConfigDataStore>.BeginOperationDelegate onBeginResyncSANListDelegate;

		private System.ServiceModel.ClientBase<IK2ConfigDataStore>.EndOperationDelegate onEndResyncSANListDelegate;
		
		private System.Threading.SendOrPostCallback onResyncSANListCompletedDelegate;

		public K2ConfigDataStoreClient()
		{
		}
		
		public K2ConfigDataStoreClient(string endpointConfigurationName) : 
				base(endpointConfigurationName)
		{
		}
		
		public K2ConfigDataStoreClient(string endpointConfigurationName, string remoteAddress) : 
				base(endpointConfigurationName, remoteAddress)
		{
		}
		
		public K2ConfigDataStoreClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
				base(endpointConfigurationName, remoteAddress)
		{
		}
		
		public K2ConfigDataStoreClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
				base(binding, remoteAddress)
		{
		}
		
		public event System.EventHandler<System.ComponentModel.AsyncCompletedEventArgs> SaveK2ConfigDataCompleted;

		public event System.EventHandler<RetrieveK2ConfigDataCompletedEventArgs> RetrieveK2ConfigDataCompleted;

		public event System.EventHandler<RemoveK2ConfigDataCompletedEventArgs> RemoveK2ConfigDataCompleted;
		
		public event System.EventHandler<ResyncSANListCompletedEventArgs> ResyncSANListCompleted;

		public void SaveK2ConfigData(string fileName, string xmlDataString)
		{
			base.Channel.SaveK2ConfigData(fileName, xmlDataString);
		}
		
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		public System.IAsyncResult BeginSaveK2ConfigData(string fileName, string xmlDataString, System.AsyncCallback callback, object asyncState)
		{
			return base.Channel.BeginSaveK2ConfigData(fileName, xmlDataString, callback, asyncState);
		}
		
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		public void EndSaveK2ConfigData(System.IAsyncResult result)
		{
			base.Channel.EndSaveK2ConfigData(result);
		}

		private System.IAsyncResult OnBeginSaveK2ConfigData(object[] inValues, System.AsyncCallback callback, object asyncState)
		{
			string fileName = ((string)(inValues[0]));
			string xmlDataString = ((string)(inValues[1]));
			return this.BeginSaveK2ConfigData(fileName, xmlDataString, callback, asyncState);
		}
		
		private object[] OnEndSaveK2ConfigData(System.IAsyncResult result)
		{
			this.EndSaveK2ConfigData(result);
			return null;
		}
		
		private void OnSaveK2ConfigDataCompleted(object state)
		{
			if ((this.SaveK2ConfigDataCompleted != null))
			{
				System.ServiceModel.ClientBase<IK2ConfigDataStore>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IK2ConfigDataStore>.InvokeAsyncCompletedEventArgs)(state));
				this.SaveK2ConfigDataCompleted(this, new System.ComponentModel.AsyncCompletedEventArgs(e.Error, e.Cancelled, e.UserState));
			}
		}

		public void SaveK2ConfigDataAsync(string fileName, string xmlDataString)
		{
			this.SaveK2ConfigDataAsync(fileName, xmlDataString, null);
		}
		
		public void SaveK2ConfigDataAsync(string fileName, string xmlDataString, object userState)
		{
			if ((this.onBeginSaveK2ConfigDataDelegate == null))
			{
				this.onBeginSaveK2ConfigDataDelegate = new System.ServiceModel.ClientBase<IK2ConfigDataStore>.BeginOperationDelegate(this.OnBeginSaveK2ConfigData);
			}
			if ((this.onEndSaveK2ConfigDataDelegate == null))
			{
				this.onEndSaveK2ConfigDataDelegate = new System.ServiceModel.ClientBase<IK2ConfigDataStore>.EndOperationDelegate(this.OnEndSaveK2ConfigData);
			}
			if ((this.onSaveK2ConfigDataCompletedDelegate == null))
			{
				this.onSaveK2ConfigDataCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnSaveK2ConfigDataCompleted);
			}
			base.InvokeAsync(this.onBeginSaveK2ConfigDataDelegate, new object[] {
                        fileName,
                        xmlDataString}, this.onEndSaveK2ConfigDataDelegate, this.onSaveK2ConfigDataCompletedDelegate, userState);
		}

		public string RetrieveK2ConfigData(string fileName)
		{
			return base.Channel.RetrieveK2ConfigData(fileName);
		}
		
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		public System.IAsyncResult BeginRetrieveK2ConfigData(string fileName, System.AsyncCallback callback, object asyncState)
		{
			return base.Channel.BeginRetrieveK2ConfigData(fileName, callback, asyncState);
		}
		
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		public string EndRetrieveK2ConfigData(System.IAsyncResult result)
		{
			return base.Channel.EndRetrieveK2ConfigData(result);
		}

		private System.IAsyncResult OnBeginRetrieveK2ConfigData(object[] inValues, System.AsyncCallback callback, object asyncState)
		{
			string fileName = ((string)(inValues[0]));
			return this.BeginRetrieveK2ConfigData(fileName, callback, asyncState);
		}
		
		private object[] OnEndRetrieveK2ConfigData(System.IAsyncResult result)
		{
			string retVal = this.EndRetrieveK2ConfigData(result);
			return new object[] {
                        retVal};
		}
		
		private void OnRetrieveK2ConfigDataCompleted(object state)
		{
			if ((this.RetrieveK2ConfigDataCompleted != null))
			{
				System.ServiceModel.ClientBase<IK2ConfigDataStore>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IK2ConfigDataStore>.InvokeAsyncCompletedEventArgs)(state));
				this.RetrieveK2ConfigDataCompleted(this, new RetrieveK2ConfigDataCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
			}
		}

		public void RetrieveK2ConfigDataAsync(string fileName)
		{
			this.RetrieveK2ConfigDataAsync(fileName, null);
		}
		
		public void RetrieveK2ConfigDataAsync(string fileName, object userState)
		{
			if ((this.onBeginRetrieveK2ConfigDataDelegate == null))
			{
				this.onBeginRetrieveK2ConfigDataDelegate = new System.ServiceModel.ClientBase<IK2ConfigDataStore>.BeginOperationDelegate(this.OnBeginRetrieveK2ConfigData);
			}
			if ((this.onEndRetrieveK2ConfigDataDelegate == null))
			{
				this.onEndRetrieveK2ConfigDataDelegate = new System.ServiceModel.ClientBase<IK2ConfigDataStore>.EndOperationDelegate(this.OnEndRetrieveK2ConfigData);
			}
			if ((this.onRetrieveK2ConfigDataCompletedDelegate == null))
			{
				this.onRetrieveK2ConfigDataCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnRetrieveK2ConfigDataCompleted);
			}
			base.InvokeAsync(this.onBeginRetrieveK2ConfigDataDelegate, new object[] {
                        fileName}, this.onEndRetrieveK2ConfigDataDelegate, this.onRetrieveK2ConfigDataCompletedDelegate, userState);
		}

		public void RemoveK2ConfigData(string sanId)
		{
			base.Channel.RemoveK2ConfigData(sanId);
		}
		
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		public System.IAsyncResult BeginRemoveK2ConfigData(string sanId, System.AsyncCallback callback, object asyncState)
		{
			return base.Channel.BeginRemoveK2ConfigData(sanId, callback, asyncState);
		}
		
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		public void EndRemoveK2ConfigData(System.IAsyncResult result)
		{
			base.Channel.EndRemoveK2ConfigData(result);
		}

		private System.IAsyncResult OnBeginRemoveK2ConfigData(object[] inValues, System.AsyncCallback callback, object asyncState)
		{
			string sanId = ((string)(inValues[0]));
			return this.BeginRemoveK2ConfigData(sanId, callback, asyncState);
		}
		
		private object[] OnEndRemoveK2ConfigData(System.IAsyncResult result)
		{
			this.EndRemoveK2ConfigData(result);
			return null;
		}
		
		private void OnRemoveK2ConfigDataCompleted(object state)
		{
			if ((this.RemoveK2ConfigDataCompleted != null))
			{
				System.ServiceModel.ClientBase<IK2ConfigDataStore>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IK2ConfigDataStore>.InvokeAsyncCompletedEventArgs)(state));
				this.RemoveK2ConfigDataCompleted(this, new RemoveK2ConfigDataCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
			}
		}

		public void RemoveK2ConfigDataAsync(string sanId)
		{
			this.RemoveK2ConfigDataAsync(sanId, null);
		}
		
		public void RemoveK2ConfigDataAsync(string sanId, object userState)
		{
			if ((this.onBeginRemoveK2ConfigDataDelegate == null))
			{
				this.onBeginRemoveK2ConfigDataDelegate = new System.ServiceModel.ClientBase<IK2ConfigDataStore>.BeginOperationDelegate(this.OnBeginRemoveK2ConfigData);
			}
			if ((this.onEndRemoveK2ConfigDataDelegate == null))
			{
				this.onEndRemoveK2ConfigDataDelegate = new System.ServiceModel.ClientBase<IK2ConfigDataStore>.EndOperationDelegate(this.OnEndRemoveK2ConfigData);
			}
			if ((this.onRemoveK2ConfigDataCompletedDelegate == null))
			{
				this.onRemoveK2ConfigDataCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnRemoveK2ConfigDataCompleted);
			}
			base.InvokeAsync(this.onBeginRemoveK2ConfigDataDelegate, new object[] {
                        sanId}, this.onEndRemoveK2ConfigDataDelegate, this.onRemoveK2ConfigDataCompletedDelegate, userState);
		}
		
		public void ResyncSANList(string xmlData, bool addOnly)
		{
			base.Channel.ResyncSANList(xmlData, addOnly);
		}
		
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		public System.IAsyncResult BeginResyncSANList(string xmlData, bool addOnly, System.AsyncCallback callback, object asyncState)
		{
			return base.Channel.BeginResyncSANList(xmlData, addOnly, callback, asyncState);
		}
		
		[System.ComponentModel.EditorBrowsableAttribute(System.ComponentModel.EditorBrowsableState.Advanced)]
		public void EndResyncSANList(System.IAsyncResult result)
		{
			base.Channel.EndResyncSANList(result);
		}

		private System.IAsyncResult OnBeginResyncSANList(object[] inValues, System.AsyncCallback callback, object asyncState)
		{
			string xmlData = ((string)(inValues[0]));
			bool addOnly = ((bool)(inValues[1]));
			return this.BeginResyncSANList(xmlData, addOnly, callback, asyncState);
		}
		
		private object[] OnEndResyncSANList(System.IAsyncResult result)
		{
			this.EndResyncSANList(result);
			return null;
		}
		
		private void OnResyncSANListCompleted(object state)
		{
			if ((this.ResyncSANListCompleted != null))
			{
				System.ServiceModel.ClientBase<IK2ConfigDataStore>.InvokeAsyncCompletedEventArgs e = ((System.ServiceModel.ClientBase<IK2ConfigDataStore>.InvokeAsyncCompletedEventArgs)(state));
				this.ResyncSANListCompleted(this, new ResyncSANListCompletedEventArgs(e.Results, e.Error, e.Cancelled, e.UserState));
			}
		}

		public void ResyncSANListAsync(string xmlData, bool addOnly)
		{
			this.ResyncSANListAsync(xmlData, addOnly, null);
		}
		
		public void ResyncSANListAsync(string xmlData, bool addOnly, object userState)
		{
			if ((this.onBeginResyncSANListDelegate == null))
			{
				this.onBeginResyncSANListDelegate = new System.ServiceModel.ClientBase<IK2ConfigDataStore>.BeginOperationDelegate(this.OnBeginResyncSANList);
			}
			if ((this.onEndResyncSANListDelegate == null))
			{
				this.onEndResyncSANListDelegate = new System.ServiceModel.ClientBase<IK2ConfigDataStore>.EndOperationDelegate(this.OnEndResyncSANList);
			}
			if ((this.onResyncSANListCompletedDelegate == null))
			{
				this.onResyncSANListCompletedDelegate = new System.Threading.SendOrPostCallback(this.OnResyncSANListCompleted);
			}
			base.InvokeAsync(this.onBeginResyncSANListDelegate, new object[] {
                        xmlData,
                        addOnly}, this.onEndResyncSANListDelegate, this.onResyncSANListCompletedDelegate, userState);
		}
	}
}
