using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using Foundation;
using ObjCRuntime;

namespace Microsoft.AppCenter.MacOS.Bindings {
	[Register ("MSACHttpClientProtocol", false)]
	[Protocol]
	[Model]
	public class MSACHttpClientProtocol : NSObject, IMSACHttpClientProtocol {
		[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		[Export ("init")]
		public MSACHttpClientProtocol () : base (NSObjectFlag.Empty)
		{
			IsDirectBinding = false;
			InitializeHandle (global::ApiDefinition.Messaging.IntPtr_objc_msgSendSuper (this.SuperHandle, Selector.GetHandle ("init")), "init");
		}

		[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected MSACHttpClientProtocol (NSObjectFlag t) : base (t)
		{
			IsDirectBinding = false;
		}

		[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		[EditorBrowsable (EditorBrowsableState.Advanced)]
		protected internal MSACHttpClientProtocol (IntPtr handle) : base (handle)
		{
			IsDirectBinding = false;
		}

		[Export ("pause")]
		[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		public virtual void Pause ()
		{
			throw new global::Foundation.You_Should_Not_Call_base_In_This_Method ();
		}

		[Export ("resume")]
		[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		public virtual void Resume ()
		{
			throw new global::Foundation.You_Should_Not_Call_base_In_This_Method ();
		}

		[Export ("sendAsync:method:headers:data:completionHandler:")]
		[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		public virtual void SendAsync (global::Foundation.NSUrl url, global::Foundation.NSString method, [NullAllowed] global::Foundation.NSDictionary<global::Foundation.NSString, global::Foundation.NSString> headers, [NullAllowed] global::Foundation.NSData data, [BlockProxy (typeof(global::ObjCRuntime.Trampolines.NIDMSACHttpRequestCompletionHandler))] MSACHttpRequestCompletionHandler completionHandler)
		{
			throw new global::Foundation.You_Should_Not_Call_base_In_This_Method ();
		}

		[Export ("sendAsync:method:headers:data:retryIntervals:compressionEnabled:completionHandler:")]
		[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		public virtual void SendAsync (global::Foundation.NSUrl url, global::Foundation.NSString method, [NullAllowed] global::Foundation.NSDictionary<global::Foundation.NSString, global::Foundation.NSString> headers, [NullAllowed] global::Foundation.NSData data, [NullAllowed] global::Foundation.NSArray retryIntervals, bool compressionEnabled, [BlockProxy (typeof(global::ObjCRuntime.Trampolines.NIDMSACHttpRequestCompletionHandler))] MSACHttpRequestCompletionHandler completionHandler)
		{
			throw new global::Foundation.You_Should_Not_Call_base_In_This_Method ();
		}

		[Export ("setDelegate:")]
		[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		public virtual void SetDelegate ([NullAllowed] MSACHttpClientDelegate httpClientDelegate)
		{
			throw new global::Foundation.You_Should_Not_Call_base_In_This_Method ();
		}

		[Export ("setEnabled:")]
		[BindingImpl (global::ObjCRuntime.BindingImplOptions.GeneratedCode | global::ObjCRuntime.BindingImplOptions.Optimizable)]
		public virtual void SetEnabled (bool enabled)
		{
			throw new global::Foundation.You_Should_Not_Call_base_In_This_Method ();
		}
	}
}
