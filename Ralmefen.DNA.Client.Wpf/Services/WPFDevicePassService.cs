/*
 * Declares a public class with no members or behavior.
 */
using Ralmefen.DNA.Base.Interfaces;

namespace Ralmefen.DNA.Client.Wpf.Services
{
    public class WPFDevicePassService
    {
    }
}
