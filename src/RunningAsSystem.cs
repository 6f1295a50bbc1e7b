namespace WindowUtil
{
    using System;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Runtime.InteropServices;

    /// <summary>
    /// Lets the system account act as the console user, with the token of that session's explorer.
    /// </summary>
    internal class RunningAsSystem
    {
        // "kernel32": Debian's Mono takes "kernel32.dll" for itself.
        [DllImport("kernel32")]
        public static extern uint WTSGetActiveConsoleSessionId();

        [DllImport("kernel32")]
        private static extern IntPtr OpenProcess(uint access, bool inherit, int pid);

        [DllImport("kernel32")]
        private static extern bool CloseHandle(IntPtr handle);

        [DllImport("wtsapi32")]
        private static extern bool WTSQuerySessionInformationW(IntPtr server, int sessionId, int infoClass,
            out IntPtr buffer, out int bytes);

        [DllImport("wtsapi32")]
        private static extern void WTSFreeMemory(IntPtr memory);

        [DllImport("advapi32")]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("advapi32")]
        private static extern bool ImpersonateLoggedOnUser(IntPtr token);

        [DllImport("advapi32")]
        private static extern bool RevertToSelf();

        public static string GetUsername(int sessionId, bool prependDomain)
        {
            // WTSUserName is 5, WTSDomainName 7.
            var username = QuerySession(sessionId, 5);
            return prependDomain ? QuerySession(sessionId, 7) + "\\" + username : username;
        }

        private static string QuerySession(int sessionId, int infoClass)
        {
            IntPtr buffer;
            int bytes;
            // IntPtr.Zero is WTS_CURRENT_SERVER_HANDLE.
            if (!WTSQuerySessionInformationW(IntPtr.Zero, sessionId, infoClass, out buffer, out bytes))
            {
                return "";
            }

            var text = Marshal.PtrToStringUni(buffer);
            WTSFreeMemory(buffer);
            return text;
        }

        public static int GetExplorer(int sessionId)
        {
            return Process.GetProcessesByName("explorer").Where(p => p.SessionId == sessionId).Select(p => p.Id)
                .DefaultIfEmpty(-1).First();
        }

        public void ImpersonateUser(int pid)
        {
            // Access: PROCESS_QUERY_INFORMATION, then TOKEN_QUERY | TOKEN_DUPLICATE | TOKEN_IMPERSONATE.
            IntPtr token;
            var process = OpenProcess(0x0400, false, pid);
            var impersonated = OpenProcessToken(process, 0x000E, out token) && ImpersonateLoggedOnUser(token);
            CloseHandle(token);
            CloseHandle(process);
            if (!impersonated)
            {
                throw new Win32Exception("Cannot impersonate the user of process " + pid);
            }
        }

        public bool RevertImpersonation()
        {
            return RevertToSelf();
        }
    }
}
