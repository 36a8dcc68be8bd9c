namespace NetFIELDRemoteProxy.Models
{
    /// <summary>
    /// A result code with the message shown to the user when it is an error.
    /// </summary>
    public class ResultMessage
    {
        public ResultCode resultCode;
        public string message;
    }
}
