using ObjCRuntime;
using Foundation;
using System;
using CoreGraphics;
using MobileCoreServices;
using AVFoundation;
using Microsoft.AppCenter.Crashes.MacOS.Bindings;
namespace Microsoft.AppCenter.Crashes.MacOS.Bindings {
	// @interface MSACWrapperException : NSObject
	[BaseType (typeof(NSObject))]
	interface MSACWrapperException {
		// @property (nonatomic, strong) MSACWrapperExceptionModel * _Nonnull modelException;
		[Export ("modelException")]
		MSACWrapperExceptionModel Exception { get; set; }

		// @property (nonatomic, strong) NSData * _Nonnull exceptionData;
		[Export ("exceptionData")]
		NSData ExceptionData { get; set; }

		// @property (nonatomic, strong) NSNumber * _Nonnull processId;
		[Export ("processId")]
		NSNumber ProcessId { get; set; }
	}
}
