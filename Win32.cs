using System;
using System.Runtime.InteropServices;

namespace AU
{
	public enum InstallAction
	{
		Copy,
		UnzipCopy
	}
 
	public class Win32
	{
		/// <summary>
		/// Pack = 1 lays out Count, Luid and Attributes back to back as the single-entry
		/// TOKEN_PRIVILEGES that AdjustTokenPrivileges expects.
		/// </summary>
		[StructLayout(LayoutKind.Sequential, Pack = 1)]
		internal struct TokenPrivileges
		{
			internal int Count;
			internal long Luid;
			internal int Attributes; 
		}
		// 用于关闭计算机获得特权 
		private const int TOKEN_QUERY = 8; 
		private const int TOKEN_ADJUST_PRIVILEGES = 32; 
		private const string SE_SHUTDOWN_NAME = "SeShutdownPrivilege"; 
		private const int SE_PRIVILEGE_ENABLED = 2;
		/// <summary>
		/// All-zero value passed as the previous-state argument, which the call does not fill since
		/// its buffer length is 0.
		/// </summary>
		private static readonly TokenPrivileges tkpZero = new TokenPrivileges();
		
		[DllImport("kernel32.dll",ExactSpelling = true)]
		private static extern IntPtr GetCurrentProcess();
		[DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
		private static extern bool OpenProcessToken(IntPtr ProcessHandle, int DesiredAccess, ref IntPtr TokenHandle);
		[DllImport("advapi32.dll", SetLastError = true)]
		private static extern bool LookupPrivilegeValue(string lpSystemName, string lpName, ref long lpLuid);
		[DllImport("advapi32.dll", ExactSpelling = true, SetLastError = true)]
		private static extern bool AdjustTokenPrivileges(IntPtr TokenHandle, bool DisableAllPrivileges, ref TokenPrivileges NewState, int BufferLength, TokenPrivileges PreviousState, int ReturnLength);
		[DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
		private static extern bool ExitWindowsEx(uint uFlags, int dwReason);
		 
		// 下面的常数是标志ExitWindows函数的参数的 
		public const uint EWX_LOGOFF = 0x00000000; 
		public const uint EWX_SHUTDOWN = 0x00000001; 
		public const uint EWX_REBOOT = 0x00000002; 
		public const uint EWX_POWEROFF = 0x00000008; 
		public const uint EWX_FORCE = 0x00000004; 
		 
		// 强制中止任何当前没有通讯的程序 
		public const uint EWX_FORCEIFHUNG = 0x00000010; 
		 
		/// <summary>
		/// Enables the shutdown privilege on this process token, then asks Windows to log off, shut
		/// down or reboot per the EWX flags.
		/// </summary>
		public static void ExitWin(uint flag, bool force) 
		{
			TokenPrivileges tkp;    //定义访问令牌的结构
			//tkp作为TP使用，下面初始化
			tkp.Count = 1;
			tkp.Luid = 0;
			tkp.Attributes = SE_PRIVILEGE_ENABLED;
			IntPtr ptk = IntPtr.Zero;
			//获得进程令牌
			OpenProcessToken(GetCurrentProcess(), TOKEN_ADJUST_PRIVILEGES | TOKEN_QUERY, ref ptk);
			// The LUID is written straight into tkp so the following AdjustTokenPrivileges enables
			// exactly that privilege.
			LookupPrivilegeValue(null, SE_SHUTDOWN_NAME, ref tkp.Luid);
			AdjustTokenPrivileges(ptk, false, ref tkp, 0, tkpZero, 0);
			// EWX_FORCE is OR-ed in so apps are closed without prompting; e.g. EWX_REBOOT (2)
			// becomes 6.
			if (force)
			{
				ExitWindowsEx(flag | EWX_FORCE, 0);
			}
			else
			{
				ExitWindowsEx(flag , 0);
			}
		}
		public static void ExitWin(uint flag)
		{
			ExitWin(flag, false);
		}

		[DllImport("Kernel32", SetLastError = true)]
		public static extern IntPtr LoadLibraryA([MarshalAs(UnmanagedType.LPStr)]string funcname);
		[DllImport("Kernel32")]
		public static extern int GetProcAddress(IntPtr handle, string funcname);
		[DllImport("Kernel32")]
		public static extern int FreeLibrary (IntPtr handle);

		/// <summary>
		/// GetProcAddress is declared to return int, so on a 64-bit process the pointer may be cut
		/// to 32 bits.
		/// </summary>
		public static Delegate GetFunctionAddress(IntPtr dllModule, string functionName, Type t)
		{
			int	addr = GetProcAddress(dllModule, functionName);
			// A zero address means the export was not found; null is returned rather than
			// throwing.
			if (addr == 0) return null;
			return Marshal.GetDelegateForFunctionPointer(new IntPtr(addr), t);
		}
		
		public static Delegate GetDelegateFromIntPtr(IntPtr address, Type t)
		{
			if (address == IntPtr.Zero) return null;
			return Marshal.GetDelegateForFunctionPointer(address , t);
		}

		/// <summary>
		/// Overload for callers holding the address as int; zero is treated as not found.
		/// </summary>
		public static Delegate GetDelegateFromIntPtr(int address, Type t)
		{
			if (address == 0) return null;
			return Marshal.GetDelegateForFunctionPointer(new IntPtr(address), t);
		}

	}
}
