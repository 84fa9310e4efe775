/*
 * Holds one user's point record for JSON, with each property stored under a key equal to its name
 * and both dates kept as strings.
 */
using Newtonsoft.Json;

namespace QuanoVik
{
    public class UserData
    {
        [JsonProperty("UserId")]
        public string UserId { get; set; }

        [JsonProperty("TotalPoints")]
        public int TotalPoints { get; set; }

        [JsonProperty("MonthPoints")]
        public int MonthPoints { get; set; }

        [JsonProperty("LastDate")]
        public string LastDate { get; set; }

        [JsonProperty("CurrentMonth")]
        public string CurrentMonth { get; set; }
    }
}
