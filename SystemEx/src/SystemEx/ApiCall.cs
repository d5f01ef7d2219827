/*
 * Turns a zero return code from a Win32 call into a Win32Exception built from the thread's last
 * Win32 error, unless that error is one the caller listed as expected.
 */
namespace SystemEx
{
    internal class ApiCall
    {
        public enum ErrorCodes:int
        {
            ERROR_SUCCESS = 0,
            ERROR_INSUFFICIENT_BUFFER = 122,
            ERROR_IO_PENDING = 997,
        };

        public static void CheckFailed( int nRC )
        {
            // The null literal binds to the array overload, so every error causes a throw.
            CheckFailedNot( nRC, null );
        }

        public static void CheckFailedNot(int nRC, ErrorCodes expectedError)
        {
            CheckFailedNot(nRC, new ErrorCodes[] { expectedError });
        }

        public static void CheckFailedNot( int nRC, ErrorCodes[] expectedErrors )
        {
            ErrorCodes errorCode = (ErrorCodes)System.Runtime.InteropServices.Marshal.GetLastWin32Error();
            // A nonzero nRC returns without throwing. Example: nRC 0 with last error 122 passes
            // when ERROR_INSUFFICIENT_BUFFER is expected, but throws with last error 997.
            if (0 == nRC)
            {
                bool throwException = true;
                if (null != expectedErrors)
                {
                    foreach (ErrorCodes expectedError in expectedErrors)
                    {
                        if (expectedError == errorCode)
                        {
                            throwException = false;
                            break;
                        }
                    }
                }
                if (throwException)
                {
                    throw new System.ComponentModel.Win32Exception((int)errorCode);
                }
            }
        }
    }
}
