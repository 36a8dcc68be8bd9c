namespace NetFIELDRemoteProxy.Models
{
    /// <summary>
    /// Outcome of an operation reported through a ResultMessage.
    /// </summary>
    public enum ResultCode
    {
        Ok = 0,
        Error
    }
}
