using System;
using Foundation;
using ObjCRuntime;

namespace Microsoft.AppCenter.Crashes.MacOS.Bindings
{
    // @protocol MSACCrashHandlerSetupDelegate <NSObject>
    [BaseType(typeof(NSObject))]
    [Model]
    [Protocol]
    interface MSACCrashHandlerSetupDelegate
    {
        // @optional -(void)didSetUpCrashHandlers;
        [Export("didSetUpCrashHandlers")]
        void DidSetUpCrashHandlers();

        // @optional -(BOOL)shouldEnableUncaughtExceptionHandler;
        [Export("shouldEnableUncaughtExceptionHandler")]
        bool ShouldEnableUncaughtExceptionHandler();

        // @optional -(void)willSetUpCrashHandlers;
        [Export("willSetUpCrashHandlers")]
        void WillSetUpCrashHandlers();
    }

    // @interface MSACErrorAttachmentLog : NSObject
    [BaseType(typeof(NSObject))]
    public interface MSACErrorAttachmentLog
    {
        // +(MSACErrorAttachmentLog * _Nonnull)attachmentWithBinary:(NSData * _Nonnull)data filename:(NSString * _Nullable)filename contentType:(NSString * _Nonnull)contentType;
        [Static]
        [Export("attachmentWithBinary:filename:contentType:")]
        MSACErrorAttachmentLog AttachmentWithBinaryData(NSData data, string filename, string contentType);

        // +(MSACErrorAttachmentLog * _Nonnull)attachmentWithText:(NSString * _Nonnull)text filename:(NSString * _Nullable)filename;
        [Static]
        [Export("attachmentWithText:filename:")]
        MSACErrorAttachmentLog AttachmentWithText([NullAllowed] string text, [NullAllowed] string fileName);
    }

    // @interface MSACExceptionModel : NSObject
    [BaseType(typeof(NSObject))]
    interface MSACExceptionModel
    {
        // @property (nonatomic, copy) NSArray<MSACStackFrame *> * _Nonnull frames;
        [Export("frames", ArgumentSemantic.Assign)]
        [NullAllowed]
        MSACStackFrame[] Frames { get; set; }

        // @property (nonatomic, copy) NSString * _Nonnull message;
        [Export("message")]
        string Message { get; set; }

        // @property (nonatomic, copy) NSString * _Nonnull stackTrace;
        [Export("stackTrace")]
        [NullAllowed]
        string StackTrace { get; set; }

        // @property (nonatomic, copy) NSString * _Nonnull type;
        [Export("type")]
        string Type { get; set; }
    }

    // @interface MSACWrapperExceptionModel : MSACExceptionModel
    [BaseType(typeof(MSACExceptionModel))]
    interface MSACWrapperExceptionModel
    {
    }
}
