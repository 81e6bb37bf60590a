namespace Microsoft.AppCenter.Crashes.MacOS.Bindings
{
}
