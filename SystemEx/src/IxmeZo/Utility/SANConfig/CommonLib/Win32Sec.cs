using System;
using System.Runtime.InteropServices;

namespace IxmeZo.Utility.SANConfig.CommonLib
{
    internal sealed class Win32Sec
    {
        //Import the function to open a handle to the LSA
        [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        static internal extern uint LsaOpenPolicy(LSA_UNICODE_STRING[] SystemName, ref LSA_OBJECT_ATTRIBUTES ObjectAttributes, int AccessMask, out IntPtr PolicyHandle);

        //Import the function to add rights to an account
        [DllImport("advapi32", CharSet = CharSet.Unicode, SetLastError = true)]
        [System.Security.SuppressUnmanagedCodeSecurity]
        static internal extern uint LsaAddAccountRights(IntPtr PolicyHandle, IntPtr pSID, LSA_UNICODE_STRING[] UserRights, int CountOfRights);

        //Import the function to close the LSA handle
        [DllImport("advapi32")]
        [System.Security.SuppressUnmanagedCodeSecurity]
        static internal extern int LsaClose(IntPtr PolicyHandle);

        //Import the function to convert an NTSTATUS code to a Win32 error code
        [DllImport("advapi32")]
        static internal extern int LsaNtStatusToWinError(int NTSTATUS);
    }
}
