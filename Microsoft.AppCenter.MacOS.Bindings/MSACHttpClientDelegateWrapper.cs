/*
 * Presents an existing native object handle as IMSACHttpClientDelegate and adds nothing beyond the
 * base constructor.
 */
using System;
using Foundation;
using ObjCRuntime;
using System.Diagnostics.CodeAnalysis;

namespace Microsoft.AppCenter.MacOS.Bindings {
	unsafe internal sealed class MSACHttpClientDelegateWrapper : BaseWrapper, IMSACHttpClientDelegate {
		/// <summary>
		/// The linker keeps this constructor only if it keeps the type.
		/// </summary>
		[Preserve (Conditional = true)]
		public MSACHttpClientDelegateWrapper (IntPtr handle, bool owns) : 
				base (handle, owns)
		{
		}
		
	}
}
