using ObjCRuntime;
using Foundation;
using CoreGraphics;
using MobileCoreServices;
using AVFoundation;
using Microsoft.AppCenter.Crashes.MacOS.Bindings;
namespace Microsoft.AppCenter.Crashes.MacOS.Bindings {
	// @interface MSACWrapperCrashesHelper : NSObject
	[BaseType (typeof(NSObject))]
	interface MSACWrapperCrashesHelper {
		// +(void)setCrashHandlerSetupDelegate:(MSACCrashHandlerSetupDelegate *)delegate;
		[Static]
		[Export ("setCrashHandlerSetupDelegate:")]
		void SetCrashHandlerSetupDelegate (MSACCrashHandlerSetupDelegate del);
	}
}
