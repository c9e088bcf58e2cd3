using Newtonsoft.Json;

namespace WelleNia
{
    public static class JSONParser
    {
        /// <summary>
        /// Null for empty text; malformed text throws.
        /// </summary>
        public static T FromJson<T>(string json) => JsonConvert.DeserializeObject<T>(json);
    }
}
