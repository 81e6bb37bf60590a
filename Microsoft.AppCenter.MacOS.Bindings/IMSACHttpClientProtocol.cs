using System;
using Foundation;
using ObjCRuntime;

namespace Microsoft.AppCenter.MacOS.Bindings {
	/// <summary>
	/// The MSACHttpClientProtocol protocol; its methods are overridden on the MSACHttpClientProtocol model class.
	/// </summary>
	[Protocol (Name = "MSACHttpClientProtocol", WrapperType = typeof (MSACHttpClientProtocolWrapper))]
	public interface IMSACHttpClientProtocol : INativeObject, IDisposable {
	}
}
