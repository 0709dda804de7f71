/*
 * Declares P/Invoke entry points into the native ServerNativeCalls.dll. Every method except
 * InitDatabase takes and returns raw unmanaged pointers, so callers must copy their data into
 * unmanaged memory and read the results back themselves.
 */
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.RazorPages;
using System.Runtime.InteropServices;
using System.Security.Claims;

namespace CytaTo
{
    public static class NativeCalls
    {
        [DllImport("ServerNativeCalls.dll")]
        public static extern void InitDatabase();

        [DllImport("ServerNativeCalls.dll")]
        public static extern IntPtr KeyDecrypt(IntPtr data);

        [DllImport("ServerNativeCalls.dll")]
        public static extern IntPtr EncryptServerSym(IntPtr data);

        [DllImport("ServerNativeCalls.dll")]
        public static extern IntPtr DecryptServerSym(IntPtr data);

        [DllImport("ServerNativeCalls.dll")]
        public static extern IntPtr DoubleDecrypt(IntPtr data, IntPtr reserved);
    }
}
