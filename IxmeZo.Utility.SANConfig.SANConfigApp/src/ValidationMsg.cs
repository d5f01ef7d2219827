/*
 * Immutable pair of a message and whether it reports success, both fixed at construction.
 */
namespace IxmeZo.Utility.SANConfig.SANConfigApp
{
    public class ValidationMsg
    {
        private string message;
        private bool success;

        public ValidationMsg(bool isSuccessMsg, string msg)
        {
            message = msg;
            success = isSuccessMsg;
        }

        public string Message
        {
            get { return message; }
        }

        public bool Success
        {
            get { return success; }
        }
    }
}
