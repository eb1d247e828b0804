/*
 * Data object for one log row. JsonPropertyName ties each property to the keys in the sample JSON
 * above, including the lower-case id and order.
 */
using Baserow.Net.Models.Attributes;
using Baserow.Net.Models.Log.Converter;
using Baserow.Net.Models.References;
using System.Text.Json.Serialization;

namespace Baserow.Net.Models.Log
{
    /*
        {
            "id": 6,
            "order": "1.00000000000000000000",
            "LogLevel": {
                "id": 110,
                "value": "Information",
                "color": "dark-blue"
            },
            "Timestamp": "2026-12-29T12:12:12Z",
            "Source": "TEst",
            "Message": "TEST",
            "Stacktrace": "TEST",
            "User": "TEST",
            "CreatedOn": "2025-12-29T12:12:12Z"
        }
    */
    public class LogDTO
    {
        /// <summary>
        /// Holds the select option object, with its id, value and color, as in the sample.
        /// </summary>
        [JsonPropertyName("LogLevel")]
        public SelectOption LogLevel { get; set; }

        /// <summary>
        /// Nullable, so a missing timestamp stays null. The attribute only stores the pattern
        /// string.
        /// </summary>
        [JsonPropertyName("Timestamp")]
        [DateTimeFormat("yyyy-MM-ddTHH:mm:ssZ")]
        public DateTime? Timestamp { get; set; }

        [JsonPropertyName("Source")]
        public string Source { get; set; } = string.Empty;

        [JsonPropertyName("Message")]
        public string Message { get; set; } = string.Empty;

        [JsonPropertyName("Stacktrace")]
        public string Stacktrace { get; set; } = string.Empty;

        [JsonPropertyName("User")]
        public string User { get; set; } = string.Empty;

        /// <summary>
        /// Defaults to the UTC time at construction, unless assigned or overwritten during
        /// deserialization.
        /// </summary>
        [JsonPropertyName("CreatedOn")]
        public DateTime CreatedOn { get; set; } = DateTime.UtcNow;

        /// <summary>
        /// Flagged with the ReadOnlyProperty marker. In the sample, id arrives as part of the row
        /// data.
        /// </summary>
        [JsonPropertyName("id")]
        [ReadOnlyProperty]
        public int Id { get; set; }

        /// <summary>
        /// The sample sends order as a quoted decimal string, which this converter can read, while
        /// Write emits it as a number.
        /// </summary>
        [JsonPropertyName("order")]
        [JsonConverter(typeof(StringToDecimalConverter))]
        public decimal Order { get; set; }
    }
}
