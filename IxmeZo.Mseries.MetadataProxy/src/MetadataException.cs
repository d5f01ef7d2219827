using System;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;

namespace IxmeZo.Mseries.MetadataSrv
{
    /// <summary>
    /// Error codes of the metadata service beside those of the asset store.
    /// </summary>
    public enum HRESULT : int
    {
        E_FAIL = unchecked((int)0x80004005),
        E_GETTINGWRONGSERVERINFO = unchecked((int)0x80040201)
    }

    /// <summary>
    /// An error of the metadata service with its HRESULT. Thrown on the server it reaches the client
    /// through remoting as itself, and the proxy hands it on to COM clients as a COMException.
    /// </summary>
    [Serializable]
    public class MetadataException : Exception
    {
        private int _innerError;

        public MetadataException(Exception e)
            : base(e.Message, e)
        {
            _innerError = e.HResult;
        }

        public MetadataException(string message, int error)
            : base(message)
        {
            _innerError = error;
        }

        protected MetadataException(SerializationInfo info, StreamingContext context)
            : base(info, context)
        {
            _innerError = info.GetInt32("InnerError");
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("InnerError", _innerError);
        }

        public int InnerError
        {
            get { return _innerError; }
        }

        public void LogError()
        {
            LogAccess.LogMsg("Error 0x{0:X8}: {1}", _innerError, Message);
        }

        public void LogEntryPoint(string format, params object[] args)
        {
            string entry = (args == null || args.Length == 0) ? format : string.Format(format, args);
            LogAccess.LogMsg("{0}: {1}", entry, Message);
        }

        public void ThrowComError()
        {
            throw new COMException(Message, _innerError);
        }

        public void ThrowError()
        {
            throw this;
        }

        public void ThrowError(int error, string format, params object[] args)
        {
            string msg = (args == null || args.Length == 0) ? format : string.Format(format, args);
            throw new MetadataException(msg, error);
        }
    }
}
