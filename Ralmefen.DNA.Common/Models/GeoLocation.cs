/*
 * JSON shape of a location with country, region, city and optional coordinates, plus a check for
 * empty text values.
 */
using Newtonsoft.Json;

namespace Ralmefen.DNA.Common.Models
{
    public class GeoLocation
    {
        [JsonProperty("countryCode")] public string CountryCode { get; set; }


        [JsonProperty("countryName")] public string CountryName { get; set; }

        [JsonProperty("regionName")] public string RegionName { get; set; }

        [JsonProperty("cityName")] public string CityName { get; set; }

        /// <summary>
        /// Nullable, so an absent or null coordinate stays null instead of 0.
        /// </summary>
        [JsonProperty("latitude")] public double? Latitude { get; set; }

        [JsonProperty("longitude")] public double? Longitude { get; set; }

        /// <summary>
        /// Also treats a single "-" as empty. For example, null, "" and "-" give true, while " "
        /// gives false.
        /// </summary>
        public static bool IsNullOrEmpty(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return true;
            }

            if (value.Equals("-", System.StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }
    }
}
