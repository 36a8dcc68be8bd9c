using Newtonsoft.Json;

namespace NetFIELDRemoteProxy.Models
{
    /// <summary>
    /// Body of the sign-in request: either email and password, or a refresh token grant.
    /// </summary>
    public class AuthRequestModel
    {
        [JsonProperty("email")]
        public string Email { get; set; }
        [JsonProperty("password")]
        public string Password { get; set; }
        [JsonProperty("stayLoggedIn")]
        public bool StayLoggedIn { get; set; }
        [JsonProperty("grantType")]
        public string GrantType { get; set; }
        [JsonProperty("refreshToken")]
        public string RefreshToken { get; set; }
    }
}
