using ObjCRuntime;
using Foundation;
using CoreGraphics;
using MobileCoreServices;
using AVFoundation;
using Microsoft.AppCenter.Crashes.MacOS.Bindings;
namespace Microsoft.AppCenter.Crashes.MacOS.Bindings {
	// @interface MSACWrapperExceptionManager : NSObject
	[BaseType (typeof(NSObject))]
	interface MSACWrapperExceptionManager {
		// +(MSACWrapperException * _Nullable)loadWrapperExceptionWithUUIDString:(NSString * _Nonnull)uuidString;
		[Static]
		[Export ("loadWrapperExceptionWithUUIDString:")]
		MSACWrapperException LoadWrapperExceptionWithUUID (string uuidString);

		// +(void)saveWrapperException:(MSACWrapperException * _Nonnull)wrapperException;
		[Static]
		[Export ("saveWrapperException:")]
		void SaveWrapperException (MSACWrapperException wrapperException);

		// +(void)saveWrapperExceptionAndCrashReport:(MSACWrapperException * _Nonnull)wrapperException;
		[Static]
		[Export ("saveWrapperExceptionAndCrashReport:")]
		void SaveWrapperExceptionAndCrashReport (MSACWrapperException wrapperException);
	}
}
