/*
 * Copies a SecureString's characters into unmanaged memory, reads them into a managed string, and
 * zeroes and frees that memory even when the read throws.
 */
using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Norrevik.Dbxl.SharePoint
{
    public static class SecureStringHelper
    {
        /// <summary>
        /// Copies a SecureString into a plain string; null stays null.
        /// </summary>
        public static string ToClrString(SecureString value)
        {
            if (null == value)
            {
                return null;
            }

            IntPtr ptr = Marshal.SecureStringToGlobalAllocUnicode(value);
            try
            {
                return Marshal.PtrToStringUni(ptr);
            }
            finally
            {
                Marshal.ZeroFreeGlobalAllocUnicode(ptr);
            }
        }
    }
}
