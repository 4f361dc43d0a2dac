namespace DataLayer.Helpers
{
    using System;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using System.Security.Principal;

    /// <summary>
    /// Runs the enclosed code as the given Windows account until disposed. An empty user name
    /// keeps the current account.
    /// </summary>
    public class AdImpersonator : IDisposable
    {
        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const int LOGON32_PROVIDER_WINNT50 = 3;

        private IntPtr _token = IntPtr.Zero;
        private WindowsImpersonationContext _context;

        public AdImpersonator(string domain, string user, string password)
        {
            if (string.IsNullOrEmpty(user))
            {
                return;
            }
            if (!LogonUser(user, domain, password, LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out _token))
            {
                throw new Win32Exception(Marshal.GetLastWin32Error());
            }
            _context = WindowsIdentity.Impersonate(_token);
        }

        public void Dispose()
        {
            if (_context != null)
            {
                _context.Undo();
                _context = null;
            }
            if (_token != IntPtr.Zero)
            {
                CloseHandle(_token);
                _token = IntPtr.Zero;
            }
        }

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string user, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
    }
}
