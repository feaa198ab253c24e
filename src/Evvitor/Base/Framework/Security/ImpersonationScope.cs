namespace Evvitor.Base.Framework.Security {
    using System;
    using System.ComponentModel;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using Evvitor.Base.Framework.Utilities;

    /// <summary>
    /// Runs the code inside the scope as another Windows account, e.g. to reach a SQL Server with
    /// integrated security (the storage's common.impersonation.* settings). Without a user name the
    /// scope does nothing and the code runs as the current account. The password may be stored
    /// encrypted. The account's credentials are used for outbound connections only
    /// (LOGON32_LOGON_NEW_CREDENTIALS), as a "runas /netonly" would.
    /// </summary>
    public sealed class ImpersonationScope : IDisposable {
        #region Fields

        private const int LOGON32_LOGON_NEW_CREDENTIALS = 9;
        private const int LOGON32_PROVIDER_WINNT50 = 3;

        private readonly WindowsImpersonationContext _context;
        private readonly IntPtr _token = IntPtr.Zero;
        private bool _disposed;
        #endregion
        #region Init

        /// <exception cref="Win32Exception">Thrown when the account cannot be logged on.</exception>
        public ImpersonationScope(string impersonationDomain, string impersonationUser, string impersonationPassword) {
            if (string.IsNullOrWhiteSpace(impersonationUser)) {
                return;
            }

            if (!LogonUser(impersonationUser, impersonationDomain, impersonationPassword.TryDecrypt(), LOGON32_LOGON_NEW_CREDENTIALS, LOGON32_PROVIDER_WINNT50, out _token)) {
                throw new Win32Exception(Marshal.GetLastWin32Error(), $"The user '{impersonationDomain}\\{impersonationUser}' could not be logged on for impersonation.");
            }

            try {
                _context = WindowsIdentity.Impersonate(_token);
            }
            catch {
                CloseHandle(_token);
                throw;
            }
        }
        #endregion
        #region Public Methods

        /// <summary>
        /// Ends the impersonation and releases the account's logon token.
        /// </summary>
        public void Dispose() {
            if (_disposed) {
                return;
            }
            _disposed = true;
            _context?.Undo();
            _context?.Dispose();
            if (_token != IntPtr.Zero) {
                CloseHandle(_token);
            }
        }
        #endregion
        #region Native Methods

        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        private static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, out IntPtr phToken);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr hObject);
        #endregion
    }
}
