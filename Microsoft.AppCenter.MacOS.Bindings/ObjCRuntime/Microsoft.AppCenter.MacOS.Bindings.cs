/*
 * Bridges four kinds of Objective-C blocks to managed delegates in both directions. Each S class
 * is the native-facing side: native code calls its static Invoke through the block's function
 * pointer, and Invoke reads the managed delegate stored as the block's Target, converts native
 * handles to managed objects and calls it. Each NI class is the managed-facing side: it copies a
 * native block, keeps a callable delegate for the block's function pointer, turns managed
 * arguments back into handles when invoked, and releases its copy on the main thread when
 * finalized. The log handler uses both sides of the message provider, wrapping an incoming native
 * provider and building a temporary native block for an outgoing one.
 */
using System;
using System.Runtime.InteropServices;

using Foundation;
using ObjCRuntime;
using CoreGraphics;
using AppKit;

namespace ObjCRuntime {
	[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
	internal static partial class Trampolines {
		/// <summary>
		/// Copies a block so it stays valid after the native caller's frame returns; each NI
		/// constructor calls it before keeping the pointer, and each finalizer balances that copy
		/// with a release.
		/// </summary>
		[System.Runtime.InteropServices.DllImport ("/usr/lib/libobjc.dylib", EntryPoint="_Block_copy")]
		extern static IntPtr _Block_copy (/* void* */ IntPtr ptr);

		internal static class SDMSACHttpRequestCompletionHandler {
			/// <summary>
			/// Native code calls this with the block first and then the completion arguments; each
			/// handle is converted with Runtime.GetNSObject to the NSData, NSHttpUrlResponse or
			/// NSError type before the managed handler runs.
			/// </summary>
			[MonoPInvokeCallback (typeof (DMSACHttpRequestCompletionHandler))]
			static unsafe void Invoke (IntPtr block, IntPtr responseBody, IntPtr response, IntPtr error)
			{
				var descriptor = (BlockLiteral *) block;
				// Target is the managed delegate stored in the block when it was built from
				// managed code; if none is stored, the call does nothing.
				var del = (Microsoft.AppCenter.MacOS.Bindings.MSACHttpRequestCompletionHandler) (descriptor->Target);
				if (del != null)
					del (Runtime.GetNSObject<Foundation.NSData> (responseBody), Runtime.GetNSObject<Foundation.NSHttpUrlResponse> (response), Runtime.GetNSObject<Foundation.NSError> (error));
			}

			/// <summary>
			/// Held in a static readonly field, so the delegate whose function pointer native
			/// blocks use stays reachable for the life of the process.
			/// </summary>
			internal static readonly DMSACHttpRequestCompletionHandler Handler = Invoke;
		}

		internal class NIDMSACHttpRequestCompletionHandler {
			/// <summary>
			/// This object's own copy of the native block, passed back as the first argument on
			/// every call and released in the finalizer.
			/// </summary>
			IntPtr blockPtr;

			DMSACHttpRequestCompletionHandler invoker;

			[Preserve (Conditional = true)]
			[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
			public unsafe NIDMSACHttpRequestCompletionHandler (BlockLiteral *block)
			{
				// Copying first keeps the block alive after the caller's literal goes away; the
				// delegate is then read from the original, whose invoke function the copy shares.
				blockPtr = _Block_copy ((IntPtr) block);
				invoker = block->GetDelegateForBlock<DMSACHttpRequestCompletionHandler> ();
			}

			[Preserve (Conditional = true)]
			[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
			~NIDMSACHttpRequestCompletionHandler ()
			{
				// The release is sent to the main thread instead of running on the finalizer
				// thread, balancing the _Block_copy in the constructor.
				Runtime.ReleaseBlockOnMainThread (blockPtr);
			}

			[Preserve (Conditional = true)]
			[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
			void Invoke (Foundation.NSData responseBody, Foundation.NSHttpUrlResponse response, Foundation.NSError error)
			{
				// A null managed argument becomes IntPtr.Zero, so native code receives nil;
				// otherwise the object's Handle is passed.
				invoker (blockPtr, responseBody == null ? IntPtr.Zero : responseBody.Handle, response == null ? IntPtr.Zero : response.Handle, error == null ? IntPtr.Zero : error.Handle);
			}
		}
		/// <summary>
		/// Cdecl matches the C calling convention of block invoke functions, and UserDelegateType
		/// links this raw signature to the public delegate it carries.
		/// </summary>
		[UnmanagedFunctionPointer (global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
		[UserDelegateType (typeof (Microsoft.AppCenter.MacOS.Bindings.MSACHttpRequestCompletionHandler))]
		internal delegate void DMSACHttpRequestCompletionHandler (IntPtr block, IntPtr responseBody, IntPtr response, IntPtr error);
	}
}

namespace ObjCRuntime {
	internal static partial class Trampolines {
		internal static class SDMSACLogHandler {
			[MonoPInvokeCallback (typeof (DMSACLogHandler))]
			static unsafe void Invoke (IntPtr block, IntPtr arg0, nuint arg1, IntPtr arg2, IntPtr arg3, uint arg4)
			{
				var descriptor = (BlockLiteral *) block;
				var del = (Microsoft.AppCenter.MacOS.Bindings.MSACLogHandler) (descriptor->Target);
				// arg0 is itself a native block and is wrapped as a managed provider whose
				// finalizer later releases its copy; arg1 goes through ulong to the enum, so a
				// native value of 4 becomes the MSACLogLevel with underlying value 4.
				if (del != null)
					del (NIDMSACLogMessageProvider.Create (arg0), (Microsoft.AppCenter.MacOS.Bindings.MSACLogLevel) (ulong) arg1, arg2, arg3, arg4);
			}

			internal static readonly DMSACLogHandler Handler = Invoke;
		}

		internal class NIDMSACLogHandler {
			IntPtr blockPtr;

			DMSACLogHandler invoker;

			[Preserve (Conditional = true)]
			[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
			public unsafe NIDMSACLogHandler (BlockLiteral *block)
			{
				blockPtr = _Block_copy ((IntPtr) block);
				invoker = block->GetDelegateForBlock<DMSACLogHandler> ();
			}

			[Preserve (Conditional = true)]
			[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
			~NIDMSACLogHandler ()
			{
				Runtime.ReleaseBlockOnMainThread (blockPtr);
			}

			[Preserve (Conditional = true)]
			[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
			unsafe void Invoke ([BlockProxy (typeof (Trampolines.NIDMSACLogMessageProvider))] Microsoft.AppCenter.MacOS.Bindings.MSACLogMessageProvider arg0, Microsoft.AppCenter.MacOS.Bindings.MSACLogLevel arg1, IntPtr arg2, IntPtr arg3, uint arg4)
			{
				// The block for the managed provider lives in a stack local and exists only for
				// this call, so native code that keeps the provider must copy it before the call
				// returns.
				BlockLiteral block_arg0;
				BlockLiteral *block_ptr_arg0;
				block_ptr_arg0 = &block_arg0;
				// The block's function pointer is the static provider trampoline and its target is
				// arg0, which that trampoline later reads and calls.
				block_arg0.SetupBlockUnsafe (Trampolines.SDMSACLogMessageProvider.Handler, arg0);

				// The level goes back through ulong to nuint, the reverse of the conversion in the
				// static trampoline.
				invoker (blockPtr, (IntPtr) block_ptr_arg0, (nuint) (ulong) arg1, arg2, arg3, arg4);
				// Cleanup runs only after the native call returns, because the stack block is in
				// use until then.
				block_ptr_arg0->CleanupBlock ();

			}
		}
		[UnmanagedFunctionPointer (global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
		[UserDelegateType (typeof (Microsoft.AppCenter.MacOS.Bindings.MSACLogHandler))]
		internal delegate void DMSACLogHandler (IntPtr block, IntPtr arg0, nuint arg1, IntPtr arg2, IntPtr arg3, uint arg4);
	}
}

namespace ObjCRuntime {
	internal static partial class Trampolines {
		internal static class SDMSACLogMessageProvider {
			[MonoPInvokeCallback (typeof (DMSACLogMessageProvider))]
			static unsafe IntPtr Invoke (IntPtr block)
			{
				var descriptor = (BlockLiteral *) block;
				var del = (Microsoft.AppCenter.MacOS.Bindings.MSACLogMessageProvider) (descriptor->Target);
				// Calls the managed provider and returns a newly created native NSString for its
				// text, so the native caller receives a string handle instead of a managed string.
				return NSString.CreateNative (del ());
			}

			internal static readonly DMSACLogMessageProvider Handler = Invoke;
		}

		internal class NIDMSACLogMessageProvider {
			IntPtr blockPtr;

			DMSACLogMessageProvider invoker;

			[Preserve (Conditional = true)]
			[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
			public unsafe NIDMSACLogMessageProvider (BlockLiteral *block)
			{
				blockPtr = _Block_copy ((IntPtr) block);
				invoker = block->GetDelegateForBlock<DMSACLogMessageProvider> ();
			}

			/// <summary>
			/// Wraps a native message provider block, which the wrapper copies, as the managed provider.
			/// </summary>
			internal static unsafe Microsoft.AppCenter.MacOS.Bindings.MSACLogMessageProvider Create (IntPtr block)
			{
				// The returned delegate is bound to the new wrapper, so the copied block lives
				// until that delegate becomes unreachable and the wrapper is finalized.
				return new NIDMSACLogMessageProvider ((BlockLiteral *) block).Invoke;
			}

			[Preserve (Conditional = true)]
			[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
			~NIDMSACLogMessageProvider ()
			{
				Runtime.ReleaseBlockOnMainThread (blockPtr);
			}

			[Preserve (Conditional = true)]
			[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
			string Invoke ()
			{
				// The native block returns an NSString handle, which is converted here to a
				// managed string.
				return NSString.FromHandle (invoker (blockPtr));
			}
		}
		/// <summary>
		/// Unlike the other block signatures here, this one returns a value, an NSString handle.
		/// </summary>
		[UnmanagedFunctionPointer (global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
		[UserDelegateType (typeof (Microsoft.AppCenter.MacOS.Bindings.MSACLogMessageProvider))]
		internal delegate IntPtr DMSACLogMessageProvider (IntPtr block);
	}
}

namespace ObjCRuntime {
	internal static partial class Trampolines {
		internal static class SDMSACSetLogLevelCompletionHandlerCallback {
			[MonoPInvokeCallback (typeof (DMSACSetLogLevelCompletionHandlerCallback))]
			static unsafe void Invoke (IntPtr block, bool result)
			{
				var descriptor = (BlockLiteral *) block;
				var del = (Microsoft.AppCenter.MacOS.Bindings.MSACSetLogLevelCompletionHandlerCallback) (descriptor->Target);
				if (del != null)
					del (result);
			}

			internal static readonly DMSACSetLogLevelCompletionHandlerCallback Handler = Invoke;
		}

		internal class NIDMSACSetLogLevelCompletionHandlerCallback {
			IntPtr blockPtr;

			DMSACSetLogLevelCompletionHandlerCallback invoker;

			[Preserve (Conditional = true)]
			[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
			public unsafe NIDMSACSetLogLevelCompletionHandlerCallback (BlockLiteral *block)
			{
				blockPtr = _Block_copy ((IntPtr) block);
				invoker = block->GetDelegateForBlock<DMSACSetLogLevelCompletionHandlerCallback> ();
			}

			[Preserve (Conditional = true)]
			[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
			~NIDMSACSetLogLevelCompletionHandlerCallback ()
			{
				Runtime.ReleaseBlockOnMainThread (blockPtr);
			}

			[Preserve (Conditional = true)]
			[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
			void Invoke (bool result)
			{
				// Forwards the result with the copied block pointer, which the native invoke
				// function needs as its first argument.
				invoker (blockPtr, result);
			}
		}
		[UnmanagedFunctionPointer (global::System.Runtime.InteropServices.CallingConvention.Cdecl)]
		[UserDelegateType (typeof (Microsoft.AppCenter.MacOS.Bindings.MSACSetLogLevelCompletionHandlerCallback))]
		internal delegate void DMSACSetLogLevelCompletionHandlerCallback (IntPtr block, bool result);
	}
}
