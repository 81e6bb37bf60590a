/*
 * Declares typed P/Invoke entry points into the Objective-C runtime's objc_msgSend and
 * objc_msgSendSuper, which send a selector to a native object and return the result as a managed
 * value. Both runtime functions take whatever arguments the target method takes, so each
 * combination of return and argument types needs its own extern with exactly that signature,
 * letting the marshaller place every value where the native method expects it. Each name spells
 * its signature: the return type first, then the argument types that follow receiver and selector.
 * Every objc_msgSend variant has an objc_msgSendSuper twin with the same arguments.
 */
using System;
using System.Runtime.InteropServices;
using System.Reflection;

namespace ApiDefinition {
	/// <summary>
	/// Holds only static members, so callers use it without creating an instance.
	/// </summary>
	class Messaging {
		/// <summary>
		/// Absolute path of the system Objective-C runtime; every declaration below resolves its
		/// entry point from this one library.
		/// </summary>
		const string LIBOBJC_DYLIB = "/usr/lib/libobjc.dylib";

		/// <summary>
		/// Sends a selector with no arguments and returns a raw pointer such as an object handle; a
		/// nil result arrives as IntPtr.Zero, and turning the pointer into a managed object is left
		/// to the caller.
		/// </summary>
		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSend")]
		public static extern IntPtr IntPtr_objc_msgSend (IntPtr receiever, IntPtr selector);

		/// <summary>
		/// For objc_msgSendSuper the first argument is a pointer to an objc_super structure holding
		/// the object and the class whose superclass implementation should run, not the object
		/// itself; every Super variant here follows that rule.
		/// </summary>
		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSendSuper")]
		public static extern IntPtr IntPtr_objc_msgSendSuper (IntPtr receiever, IntPtr selector);

		/// <summary>
		/// Example of the naming: IntPtr_objc_msgSend_IntPtr returns a pointer and passes one
		/// pointer argument after receiver and selector; a nil argument is passed as IntPtr.Zero.
		/// </summary>
		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSend")]
		public static extern IntPtr IntPtr_objc_msgSend_IntPtr (IntPtr receiever, IntPtr selector, IntPtr arg1);

		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSendSuper")]
		public static extern IntPtr IntPtr_objc_msgSendSuper_IntPtr (IntPtr receiever, IntPtr selector, IntPtr arg1);

		/// <summary>
		/// Void variants drop any native return, so they suit methods declared to return nothing.
		/// </summary>
		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSend")]
		public static extern void void_objc_msgSend (IntPtr receiver, IntPtr selector);

		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSendSuper")]
		public static extern void void_objc_msgSendSuper (IntPtr receiver, IntPtr selector);

		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSend")]
		public static extern void void_objc_msgSend_IntPtr (IntPtr receiver, IntPtr selector, IntPtr arg1);

		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSendSuper")]
		public static extern void void_objc_msgSendSuper_IntPtr (IntPtr receiver, IntPtr selector, IntPtr arg1);

		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSend")]
		public static extern void void_objc_msgSend_IntPtr_IntPtr (IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2);

		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSendSuper")]
		public static extern void void_objc_msgSendSuper_IntPtr_IntPtr (IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2);

		/// <summary>
		/// Used for selectors that take no argument and return a boolean, which the marshaller
		/// converts to a managed bool.
		/// </summary>
		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSend")]
		public static extern bool bool_objc_msgSend (IntPtr receiver, IntPtr selector);

		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSendSuper")]
		public static extern bool bool_objc_msgSendSuper (IntPtr receiver, IntPtr selector);

		/// <summary>
		/// Passes a single boolean argument, marshalled from the managed bool, for selectors taking
		/// one boolean parameter.
		/// </summary>
		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSend")]
		public static extern void void_objc_msgSend_bool (IntPtr receiver, IntPtr selector, bool arg1);

		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSendSuper")]
		public static extern void void_objc_msgSendSuper_bool (IntPtr receiver, IntPtr selector, bool arg1);

		/// <summary>
		/// Unsigned integer results come in 32-bit and 64-bit forms; the variant chosen has to
		/// match the width of the native return type, or part of the value is lost or extra bits
		/// are read.
		/// </summary>
		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSend")]
		public static extern UInt32 UInt32_objc_msgSend (IntPtr receiver, IntPtr selector);

		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSendSuper")]
		public static extern UInt32 UInt32_objc_msgSendSuper (IntPtr receiver, IntPtr selector);

		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSend")]
		public static extern UInt64 UInt64_objc_msgSend (IntPtr receiver, IntPtr selector);

		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSendSuper")]
		public static extern UInt64 UInt64_objc_msgSendSuper (IntPtr receiver, IntPtr selector);

		/// <summary>
		/// Argument width must match the native parameter too, so a value above 4294967295 can only
		/// be sent through the UInt64 form.
		/// </summary>
		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSend")]
		public static extern void void_objc_msgSend_UInt32 (IntPtr receiver, IntPtr selector, UInt32 arg1);

		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSendSuper")]
		public static extern void void_objc_msgSendSuper_UInt32 (IntPtr receiver, IntPtr selector, UInt32 arg1);

		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSend")]
		public static extern void void_objc_msgSend_UInt64 (IntPtr receiver, IntPtr selector, UInt64 arg1);

		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSendSuper")]
		public static extern void void_objc_msgSendSuper_UInt64 (IntPtr receiver, IntPtr selector, UInt64 arg1);

		/// <summary>
		/// Sends a signed 64-bit value followed by a pointer, in that order, for a native method
		/// whose first parameter is a 64-bit integer and whose second is a pointer.
		/// </summary>
		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSend")]
		public static extern void void_objc_msgSend_Int64_IntPtr (IntPtr receiver, IntPtr selector, Int64 arg1, IntPtr arg2);

		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSendSuper")]
		public static extern void void_objc_msgSendSuper_Int64_IntPtr (IntPtr receiver, IntPtr selector, Int64 arg1, IntPtr arg2);

		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSend")]
		public static extern bool bool_objc_msgSend_IntPtr (IntPtr receiver, IntPtr selector, IntPtr arg1);

		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSendSuper")]
		public static extern bool bool_objc_msgSendSuper_IntPtr (IntPtr receiver, IntPtr selector, IntPtr arg1);

		/// <summary>
		/// Long signatures must list every argument in native order; passing fewer values than the
		/// selector declares leaves the remaining native parameters holding whatever the registers
		/// or stack contain.
		/// </summary>
		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSend")]
		public static extern void void_objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr_IntPtr (IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5);

		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSendSuper")]
		public static extern void void_objc_msgSendSuper_IntPtr_IntPtr_IntPtr_IntPtr_IntPtr (IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5);

		/// <summary>
		/// The bool sits sixth, between pointers; its position in the declaration, not its name,
		/// decides which native parameter receives it.
		/// </summary>
		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSend")]
		public static extern void void_objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr_IntPtr_bool_IntPtr (IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5, bool arg6, IntPtr arg7);

		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSendSuper")]
		public static extern void void_objc_msgSendSuper_IntPtr_IntPtr_IntPtr_IntPtr_IntPtr_bool_IntPtr (IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5, bool arg6, IntPtr arg7);

		/// <summary>
		/// The out int is marshalled as a pointer to a 32-bit integer that the native method
		/// writes, so the native parameter must be an int pointer; the pointer result comes back
		/// separately.
		/// </summary>
		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSend")]
		public static extern IntPtr IntPtr_objc_msgSend_IntPtr_out_Int32 (IntPtr receiver, IntPtr selector, IntPtr arg1, out int arg2);

		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSendSuper")]
		public static extern IntPtr IntPtr_objc_msgSendSuper_IntPtr_out_Int32 (IntPtr receiver, IntPtr selector, IntPtr arg1, out int arg2);

		/// <summary>
		/// This pair and the next differ only in the second argument, UInt32 here and UInt64 below,
		/// so callers pick by that native parameter's width while the last argument stays 32-bit in
		/// both.
		/// </summary>
		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSend")]
		public static extern void void_objc_msgSend_IntPtr_UInt32_IntPtr_IntPtr_IntPtr_UInt32 (IntPtr receiver, IntPtr selector, IntPtr arg1, UInt32 arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5, UInt32 arg6);

		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSendSuper")]
		public static extern void void_objc_msgSendSuper_IntPtr_UInt32_IntPtr_IntPtr_IntPtr_UInt32 (IntPtr receiver, IntPtr selector, IntPtr arg1, UInt32 arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5, UInt32 arg6);

		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSend")]
		public static extern void void_objc_msgSend_IntPtr_UInt64_IntPtr_IntPtr_IntPtr_UInt32 (IntPtr receiver, IntPtr selector, IntPtr arg1, UInt64 arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5, UInt32 arg6);

		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSendSuper")]
		public static extern void void_objc_msgSendSuper_IntPtr_UInt64_IntPtr_IntPtr_IntPtr_UInt32 (IntPtr receiver, IntPtr selector, IntPtr arg1, UInt64 arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5, UInt32 arg6);

		/// <summary>
		/// The last value is a 32-bit unsigned integer here; the next pair sends it as 64-bit
		/// instead.
		/// </summary>
		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSend")]
		public static extern void void_objc_msgSend_IntPtr_IntPtr_UInt32 (IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2, UInt32 arg3);

		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSendSuper")]
		public static extern void void_objc_msgSendSuper_IntPtr_IntPtr_UInt32 (IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2, UInt32 arg3);

		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSend")]
		public static extern void void_objc_msgSend_IntPtr_IntPtr_UInt64 (IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2, UInt64 arg3);

		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSendSuper")]
		public static extern void void_objc_msgSendSuper_IntPtr_IntPtr_UInt64 (IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2, UInt64 arg3);

		/// <summary>
		/// Six pointer arguments and a pointer result, the widest pointer-returning form declared
		/// here.
		/// </summary>
		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSend")]
		public static extern IntPtr IntPtr_objc_msgSend_IntPtr_IntPtr_IntPtr_IntPtr_IntPtr_IntPtr (IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5, IntPtr arg6);

		[DllImport (LIBOBJC_DYLIB, EntryPoint = "objc_msgSendSuper")]
		public static extern IntPtr IntPtr_objc_msgSendSuper_IntPtr_IntPtr_IntPtr_IntPtr_IntPtr_IntPtr (IntPtr receiver, IntPtr selector, IntPtr arg1, IntPtr arg2, IntPtr arg3, IntPtr arg4, IntPtr arg5, IntPtr arg6);

		/// <summary>
		/// Captured once when the type is first initialized, giving internal code the assembly that
		/// contains these bindings without repeated reflection.
		/// </summary>
		internal static Assembly this_assembly = typeof (Messaging).Assembly;
	}
}
