using ObjCRuntime;
using Foundation;
using CoreGraphics;
using MobileCoreServices;
using AVFoundation;
using Microsoft.AppCenter.Crashes.MacOS.Bindings;
namespace Microsoft.AppCenter.Crashes.MacOS.Bindings {
	// @interface MSACStackFrame : NSObject
	[BaseType (typeof(NSObject))]
	interface MSACStackFrame {
		// @property (copy, nonatomic) NSString * className;
		[Export ("className")]
		string ClassName { get; set; }

		// @property (copy, nonatomic) NSString * methodName;
		[Export ("methodName")]
		string MethodName { get; set; }

		// @property (copy, nonatomic) NSString * address;
		[Export ("address")]
		string Address { get; set; }

		// @property (assign, nonatomic) NSNumber * lineNumber;
		[Export ("lineNumber", ArgumentSemantic.Assign)]
		NSNumber LineNumber { get; set; }

		// @property (copy, nonatomic) NSString * fileName;
		[Export ("fileName")]
		string FileName { get; set; }

		// @property (copy, nonatomic) NSString * code;
		[Export ("code")]
		string Code { get; set; }

		// -(BOOL)isEqual:(MSACStackFrame *)frame;
		[Export ("isEqual:")]
		bool IsEqual ([NullAllowed] MSACStackFrame frame);
	}
}
