/*
 * Two flags for turning analytics and crash reporting on or off.
 */
namespace Ralmefen.DNA.Base.Models
{
    public class AnalyticsSettings
    {
        public bool AnalyticsEnabled { get; set; }

        public bool CrashlyticsEnabled { get; set; }
    }
}
