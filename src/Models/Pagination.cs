namespace NetFIELDRemoteProxy.Models
{
    /// <summary>
    /// Paging data of a list response; Total is the number of entries on all pages.
    /// </summary>
    public class Pagination
    {
        public int Total { get; set; }
    }
}
