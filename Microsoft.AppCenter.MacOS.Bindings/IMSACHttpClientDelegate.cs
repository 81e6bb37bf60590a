using System;
using Foundation;
using ObjCRuntime;

namespace Microsoft.AppCenter.MacOS.Bindings {
	/// <summary>
	/// The MSACHttpClientDelegate protocol; its one method is optional and comes as an extension
	/// method (MSACHttpClientDelegate_Extensions).
	/// </summary>
	[Protocol (Name = "MSACHttpClientDelegate", WrapperType = typeof (MSACHttpClientDelegateWrapper))]
	public interface IMSACHttpClientDelegate : INativeObject, IDisposable {
	}
}
