/*
 * Erase, write and apply stages, plus a cdecl callback native code invokes with stage progress.
 */
using System.Runtime.InteropServices;

namespace WelleNia
{

	public enum StorageWriteMultipageProgressStep
	{
		Erase,
		Write,
		Apply,
	};

	[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
	public delegate int StorageWriteMultipageProgressCallbackDelegate(StorageWriteMultipageProgressStep step,
																	  int progress);
}
