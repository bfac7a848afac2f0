/*
 * Impersonates a Windows account by logging it on through advapi32, wrapping the returned token in
 * a WindowsIdentity and switching the current thread to it. Undo reverts this and releases the
 * token. The fields are static, so all instances share one impersonation.
 */
using System;
using System.Security.Permissions;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.ComponentModel;

namespace RoleDeployment
{
	public class ImpersonateUser
	{
		public ImpersonateUser()
		{
		}

		[DllImport("advapi32.dll", SetLastError = true)]
		public static extern bool LogonUser(string lpszUsername, string lpszDomain, string lpszPassword, int dwLogonType, int dwLogonProvider, ref IntPtr phToken);

		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		public static extern bool CloseHandle(IntPtr handle);

		private static IntPtr tokenHandle = new IntPtr(0);
		private static WindowsImpersonationContext impersonatedUser;
		private static WindowsIdentity impersonatedId;

		[PermissionSet(SecurityAction.Demand, Name = "FullTrust")]
		public void Impersonate(string domainName, string userName, string password)
		{
			// An impersonation still in place is undone first, so its context and token are not lost.
			if (impersonatedUser != null)
			{
				Undo();
			}
			tokenHandle = IntPtr.Zero;
			// Logon type 2 and provider 0 are the Win32 interactive logon and default provider. A
			// false return becomes a Win32Exception built from the last error.
			bool returnValue = LogonUser(userName, domainName, password, 2, 0, ref tokenHandle);
			if (false == returnValue)
			{
				int ret = Marshal.GetLastWin32Error();
				throw new System.ComponentModel.Win32Exception(ret);
			}
			impersonatedId = new WindowsIdentity(tokenHandle);
			impersonatedUser = impersonatedId.Impersonate();
		}
		/// <summary>
		/// Needs a prior successful Impersonate, and it reverts the context before disposing the
		/// identity and closing the token.
		/// </summary>
		public void Undo()
		{
			impersonatedUser.Undo();
			impersonatedUser = null;
			impersonatedId.Dispose();
			if (tokenHandle != IntPtr.Zero)
			{
				CloseHandle(tokenHandle);
				tokenHandle = IntPtr.Zero;
			}
		}

	}
}
