// Compile-only stand-in for Xamarin.Mac (the Foundation and ObjCRuntime namespaces and the binding
// generator's attributes), which is not available on Linux. It holds only the members that the AppCenter
// macOS binding code in Microsoft.AppCenter.MacOS.Bindings and Microsoft.AppCenter.Crashes.MacOS.Bindings uses, so that code
// compiles here. It does not talk to an Objective-C runtime: everything that would needs macOS and
// throws PlatformNotSupportedException.
using System;

namespace ObjCRuntime
{
    static class NotOnMac
    {
        internal static Exception Error() => new PlatformNotSupportedException("Xamarin.Mac stand-in: needs macOS and the Objective-C runtime.");
    }

    public interface INativeObject
    {
        IntPtr Handle { get; }
    }

    [Flags]
    public enum BindingImplOptions
    {
        GeneratedCode = 1,
        Optimizable = 2,
    }

    public enum ArgumentSemantic
    {
        Assign,
        Strong,
    }

    public class BindingImplAttribute : Attribute
    {
        public BindingImplAttribute(BindingImplOptions options) { }
    }

    public class NullAllowedAttribute : Attribute { }

    public class StaticAttribute : Attribute { }

    public class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type delegateType) { }
    }

    public class UserDelegateTypeAttribute : Attribute
    {
        public UserDelegateTypeAttribute(Type userDelegateType) { }
    }

    public class BlockProxyAttribute : Attribute
    {
        public BlockProxyAttribute(Type type) { }
    }

    public static class Selector
    {
        public static IntPtr GetHandle(string name) => throw NotOnMac.Error();
    }

    public static class Class
    {
        public static IntPtr GetHandle(string name) => throw NotOnMac.Error();
    }

    public static class Runtime
    {
        public static T GetNSObject<T>(IntPtr handle) where T : Foundation.NSObject => throw NotOnMac.Error();

        // Called from finalizers: a block that was never copied (zero) has nothing to release.
        public static void ReleaseBlockOnMainThread(IntPtr block)
        {
            if (block != IntPtr.Zero)
                throw NotOnMac.Error();
        }
    }

    public struct BlockLiteral
    {
        public object Target => throw NotOnMac.Error();

        public T GetDelegateForBlock<T>() where T : class => throw NotOnMac.Error();

        public void SetupBlockUnsafe(Delegate trampoline, Delegate userDelegate) => throw NotOnMac.Error();

        public void CleanupBlock() => throw NotOnMac.Error();
    }

    public abstract class BaseWrapper : INativeObject, IDisposable
    {
        /// <summary>
        /// owns is ignored and nothing is retained; Xamarin.Mac's BaseWrapper takes its own native
        /// reference when it does not own the handle.
        /// </summary>
        protected BaseWrapper(IntPtr handle, bool owns)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; private set; }

        public void Dispose() => Handle = IntPtr.Zero;
    }
}

namespace Foundation
{
    using ObjCRuntime;

    public class BaseTypeAttribute : Attribute
    {
        public BaseTypeAttribute(Type type) { }
    }

    public class ExportAttribute : Attribute
    {
        public ExportAttribute(string selector) { }

        public ExportAttribute(string selector, ArgumentSemantic semantic) { }
    }

    public class RegisterAttribute : Attribute
    {
        public RegisterAttribute(string name, bool isWrapper) { }
    }

    public class ProtocolAttribute : Attribute
    {
        public string Name { get; set; }

        public Type WrapperType { get; set; }
    }

    public class ModelAttribute : Attribute { }

    public class PreserveAttribute : Attribute
    {
        public bool Conditional { get; set; }
    }

    public class You_Should_Not_Call_base_In_This_Method : Exception { }

    public sealed class NSObjectFlag
    {
        public static readonly NSObjectFlag Empty = null;
    }

    public class NSObject : INativeObject, IDisposable
    {
        /// <summary>
        /// The parameterless constructor throws here, whereas Xamarin.Mac allocates and initializes
        /// a native object.
        /// </summary>
        public NSObject() => throw NotOnMac.Error();

        protected NSObject(NSObjectFlag x) { }

        protected internal NSObject(IntPtr handle)
        {
            Handle = handle;
        }

        public IntPtr Handle { get; private set; }

        public IntPtr SuperHandle => throw NotOnMac.Error();

        public virtual IntPtr ClassHandle => throw NotOnMac.Error();

        protected bool IsDirectBinding { get; set; }

        /// <summary>
        /// The handle is stored as given, even zero; Xamarin.Mac throws when the init call returned
        /// no object.
        /// </summary>
        protected void InitializeHandle(IntPtr handle, string initSelector)
        {
            Handle = handle;
        }

        /// <summary>
        /// Dispose only clears Handle, whereas Xamarin.Mac also releases its reference to the
        /// native object.
        /// </summary>
        public void Dispose() => Handle = IntPtr.Zero;
    }

    public class NSString : NSObject
    {
        public static IntPtr CreateNative(string str) => throw NotOnMac.Error();

        public static string FromHandle(IntPtr handle) => throw NotOnMac.Error();
    }

    public class NSUrl : NSObject { }

    public class NSData : NSObject { }

    public class NSArray : NSObject { }

    public class NSNumber : NSObject { }

    public class NSError : NSObject { }

    public class NSHttpUrlResponse : NSObject { }

    public class NSDictionary<TKey, TValue> : NSObject { }
}

// The binding files also import these framework namespaces without using anything from them.
namespace CoreGraphics { static class NamespaceAnchor { } }

namespace AppKit { static class NamespaceAnchor { } }

namespace MobileCoreServices { static class NamespaceAnchor { } }

namespace AVFoundation { static class NamespaceAnchor { } }
