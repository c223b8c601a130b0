/*
 * Declares native entry points: two functions from sengcore.dll and SendARP from iphlpapi.dll.
 * Strings marshal as UTF-16 pointers, and SetLastError lets callers read Marshal.GetLastWin32Error
 * after a failed call.
 */
using System.Runtime.InteropServices;

namespace Microsoft.HomeServer.HomeServerConsoleTab.AutoExit
{
	public static class NativeDll
	{
		#region :: AEDll ::

		/// <summary>
		/// shutdownmethod is a plain int; ShutdownMethod members map to 0 (LogOff) through 17
		/// (SuspendForce) in declaration order, so reordering that enum changes the values sent.
		/// </summary>
		[DllImport("sengcore.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
		public static extern int AESystemCall(
			int key,
			[MarshalAs(UnmanagedType.LPWStr)] string machine,
			int shutdownmethod,
			int reserved,
			int warningtime,
			int reason,
			[MarshalAs(UnmanagedType.LPWStr)] string warningmessage ,
			[MarshalAs(UnmanagedType.LPWStr)] string reserved2,
			[MarshalAs(UnmanagedType.LPWStr)] string macaddress
		);

		[DllImport("sengcore.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
		public static extern int AESystemCall2(
			int key,
			int shutdownType,
			[MarshalAs(UnmanagedType.LPWStr)] string messageText,
			int messageTimeout,
			int reasonCode,
			[MarshalAs(UnmanagedType.LPWStr)] string reasonText,
			int reserved1,
			[MarshalAs(UnmanagedType.LPWStr)] string reserved2
		);

		#endregion

		#region :: Get mac address ::

		/// <summary>
		/// PhyAddrLen passes the byte length of pMacAddr and returns the number of bytes written; a
		/// return of 0 means success.
		/// </summary>
		[DllImport("iphlpapi.dll", CharSet = CharSet.Unicode, CallingConvention = CallingConvention.StdCall, SetLastError = true)]
		public static extern int SendARP(int DestIP, int SrcIP, [Out] byte[] pMacAddr, ref int PhyAddrLen );

		#endregion
	}
}
