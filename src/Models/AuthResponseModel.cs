namespace NetFIELDRemoteProxy.Models
{
    /// <summary>
    /// The tokens of the signed-in session.
    /// </summary>
    public class AuthResponseModel
    {
        public string AccessToken { get; set; }
        public string RefreshToken { get; set; }
    }
}
