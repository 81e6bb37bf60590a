// Keys for Message Pass
namespace Ralmefen.DNA.Common
{
    /// <summary>
    /// Shared message keys used to pass data between components.
    /// </summary>
    public class Constants
    {
        // Common Keys to Pass data between communication
        public const string NotificationCleared = "NotificationCleared";
    }
}
