using Foundation;
using ObjCRuntime;

namespace Microsoft.AppCenter.MacOS.Bindings
{
	// @interface MSACDependencyConfiguration : NSObject
	[BaseType(typeof(NSObject))]
	interface MSACDependencyConfiguration
	{
		// @property (nonatomic, strong, class) id<MSACHttpClientProtocol> _Nullable httpClient;
		[Static]
		[NullAllowed, Export("httpClient", ArgumentSemantic.Strong)]
		MSACHttpClientProtocol HttpClient { get; set; }
	}
}
