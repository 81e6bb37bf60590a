/*
 * Models a JSON reply that wraps an error number, a message and a grid of codes with its start
 * time, expiry and layout. GridDataResult.FromJson and the ToJson extension both use the shared
 * Converter.Settings, so reading and writing treat dates the same way.
 */
using System;
using Newtonsoft.Json;
using System.Globalization;

namespace Ralmefen.DNA.Base.Models
{
    public partial class GridDataResult
    {
        [JsonProperty("error")]
        public int Error { get; set; }

        [JsonProperty("result")]
        public GridData Result { get; set; }

        [JsonProperty("message")]
        public string Message { get; set; }

        /// <summary>
        /// On malformed text Newtonsoft.Json throws rather than returning null.
        /// </summary>
        public static GridDataResult FromJson(string json) => JsonConvert.DeserializeObject<GridDataResult>(json, Converter.Settings);
    }

    public partial class GridData
    {
        [JsonProperty("id")]
        public string Id { get; set; }

        [JsonProperty("reference")]
        public Guid Reference { get; set; }

        [JsonProperty("expires")]
        public DateTimeOffset Expires { get; set; }

        [JsonProperty("gridCode")]
        public GridCode GridCode { get; set; }

        [JsonProperty("starts")]
        public DateTimeOffset Starts { get; set; }

        [JsonProperty("code")]
        public string Code { get; set; }
    }

    public partial class GridCode
    {
        [JsonProperty("codes")]
        public string[] Codes { get; set; }

        [JsonProperty("rows")]
        public int Rows { get; set; }

        [JsonProperty("cols")]
        public int Cols { get; set; }

        [JsonProperty("cellSize")]
        public int CellSize { get; set; }

        [JsonProperty("indices")]
        public string Indices { get; set; }

        [JsonProperty("wrap")]
        public bool Wrap { get; set; }
    }

    public static class Serialize
    {
        public static string ToJson(this GridDataResult self) => JsonConvert.SerializeObject(self, Converter.Settings);
    }

    internal static class Converter
    {
        /// <summary>
        /// Ignore stops $id, $ref and $type from being read as metadata. DateParseHandling.None
        /// keeps date-like strings as strings until a typed property needs them. The ISO converter
        /// then reads timestamps without an offset as UTC rather than local time.
        /// </summary>
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings()
        {
            MetadataPropertyHandling = MetadataPropertyHandling.Ignore,
            DateParseHandling = DateParseHandling.None,
            Converters =
            {
                new Newtonsoft.Json.Converters.IsoDateTimeConverter { DateTimeStyles = DateTimeStyles.AssumeUniversal }
            },
        };
    }
}
