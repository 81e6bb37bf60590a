using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using Foundation;
using ObjCRuntime;

namespace Microsoft.AppCenter.MacOS.Bindings {
	[Register ("MSACHttpClientDelegate", true)]
	[Protocol]
	public class MSACHttpClientDelegate : NSObject, IMSACHttpClientDelegate {
		[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		const string selWillSendHTTPRequestToURL_WithHeaders_ = "willSendHTTPRequestToURL:withHeaders:";
		static readonly IntPtr selWillSendHTTPRequestToURL_WithHeaders_Handle = Selector.GetHandle ("willSendHTTPRequestToURL:withHeaders:");

		[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		static readonly IntPtr class_ptr = Class.GetHandle ("MSACHttpClientDelegate");

		public override IntPtr ClassHandle { get { return class_ptr; } }

		[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		[Export ("init")]
		public MSACHttpClientDelegate () : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = GetType ().Assembly == global::ApiDefinition.Messaging.this_assembly;
			if (IsDirectBinding) {
				InitializeHandle (global::ApiDefinition.Messaging.IntPtr_objc_msgSend (this.Handle, Selector.GetHandle ("init")), "init");
			} else {
				InitializeHandle (global::ApiDefinition.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("init")), "init");
			}
		}

		[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected MSACHttpClientDelegate (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = GetType ().Assembly == global::ApiDefinition.Messaging.this_assembly;
		}

		[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal MSACHttpClientDelegate (IntPtr handle) : base (handle)
		{
			IsDirectBinding = GetType ().Assembly == global::ApiDefinition.Messaging.this_assembly;
		}

		[Export ("willSendHTTPRequestToURL:withHeaders:")]
		[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		public virtual void WillSendHTTPRequestToURL (global::Foundation.NSUrl url, [NullAllowed] global::Foundation.NSDictionary<global::Foundation.NSString, global::Foundation.NSString> headers)
		{
			if (url == null)
				throw new ArgumentNullException ("url");
			if (IsDirectBinding) {
				global::ApiDefinition.Messaging.void_objc_msgSend_IntPtr_IntPtr (this.Handle, selWillSendHTTPRequestToURL_WithHeaders_Handle, url.Handle, headers == null ? IntPtr.Zero : headers.Handle);
			} else {
				global::ApiDefinition.Messaging.void_objc_msgSendSuper_IntPtr_IntPtr (this.SuperHandle, selWillSendHTTPRequestToURL_WithHeaders_Handle, url.Handle, headers == null ? IntPtr.Zero : headers.Handle);
			}
		}
	}
}
