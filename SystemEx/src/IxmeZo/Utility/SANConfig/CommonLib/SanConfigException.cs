/*
 * Exception that carries an integer SAN configuration error code with a message built from that
 * code and an optional detail. GetObjectData stores the code under the key "ErrorCode", and the
 * protected constructor reads it back under the same key, so the code survives serialization.
 * Changing the key on only one side breaks deserialization.
 */
using System;
using System.Runtime.Serialization;

namespace IxmeZo.Utility.SANConfig.CommonLib
{
    /// <summary>
    /// An error of a SAN configuration object, carried back to the remote caller with its code.
    /// </summary>
    [Serializable]
    public class SanConfigException : Exception
    {
        public const int ERR_SC_ISCSISERVICENOTFOUND = 1;
        public const int ERR_SC_ISCSITARGETUNREACHABLE = 2;

        private int errorCode;

        public SanConfigException(int errorCode) : this(errorCode, null)
        {
        }

        /// <summary>
        /// GetMessage runs as the base constructor's argument, so the message is fixed at
        /// construction; the one-argument form passes a null detail.
        /// </summary>
        public SanConfigException(int errorCode, string detail) : base(GetMessage(errorCode, detail))
        {
            this.errorCode = errorCode;
        }

        protected SanConfigException(SerializationInfo info, StreamingContext context) : base(info, context)
        {
            errorCode = info.GetInt32("ErrorCode");
        }

        public int ErrorCode
        {
            get { return errorCode; }
        }

        public override void GetObjectData(SerializationInfo info, StreamingContext context)
        {
            base.GetObjectData(info, context);
            info.AddValue("ErrorCode", errorCode);
        }

        private static string GetMessage(int errorCode, string detail)
        {
            string message;
            switch (errorCode)
            {
                case ERR_SC_ISCSISERVICENOTFOUND: message = "The iSCSI service was not found"; break;
                case ERR_SC_ISCSITARGETUNREACHABLE: message = "The iSCSI target is unreachable"; break;
                default: message = "SAN configuration error " + errorCode; break;
            }
            // For example, code 7 with detail "disk" gives "SAN configuration error 7: disk", and
            // code 1 with a null detail gives only the service-not-found text.
            return detail == null ? message : message + ": " + detail;
        }
    }
}
