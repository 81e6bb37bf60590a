/*
 * Lets any IMSACHttpClientDelegate, including a bare native handle, receive
 * willSendHTTPRequestToURL:withHeaders: by messaging its handle directly.
 */
using System;
using Foundation;
using ObjCRuntime;
using CoreGraphics;

namespace Microsoft.AppCenter.MacOS.Bindings {
	[global::System.Diagnostics.CodeAnalysis.SuppressMessage ("Microsoft.Design", "CA1062:Validate arguments of public methods", MessageId = "0", Justification = "Extensions methods are static methods with 'this' as first parameter. Parameter validation NRE would be thrown later at call time.")]
	public static class MSACHttpClientDelegate_Extensions {
		[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		public static void WillSendHTTPRequestToURL (this IMSACHttpClientDelegate This, global::Foundation.NSUrl url, [NullAllowed] global::Foundation.NSDictionary<global::Foundation.NSString, global::Foundation.NSString> headers)
		{
			// url must be non-null, while null headers are sent as a nil pointer.
			if (url == null)
				throw new ArgumentNullException ("url");
			// The selector is looked up on each call and sent with plain objc_msgSend, never the
			// super variant, so a null This fails here.
			global::ApiDefinition.Messaging.void_objc_msgSend_IntPtr_IntPtr (This.Handle, Selector.GetHandle ("willSendHTTPRequestToURL:withHeaders:"), url.Handle, headers == null ? IntPtr.Zero : headers.Handle);
		}
	}
}
