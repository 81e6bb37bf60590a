using System;
using Foundation;

namespace Microsoft.AppCenter.MacOS.Bindings {
	// The managed forms of the native blocks; ObjCRuntime.Trampolines converts between the two.
	public delegate void MSACHttpRequestCompletionHandler (NSData responseBody, NSHttpUrlResponse response, NSError error);

	public delegate void MSACLogHandler (MSACLogMessageProvider messageProvider, MSACLogLevel logLevel, IntPtr arg2, IntPtr arg3, uint arg4);

	public delegate string MSACLogMessageProvider ();

	public delegate void MSACSetLogLevelCompletionHandlerCallback (bool result);
}
