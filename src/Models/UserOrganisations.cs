using System.Collections.Generic;

namespace NetFIELDRemoteProxy.Models
{
    /// <summary>
    /// One page of the user's organisations. RootOrgId is taken from the access token.
    /// </summary>
    public class UserOrganisations
    {
        public List<Organisation> Organisations { get; set; }
        public Pagination Pagination { get; set; }
        public int RootOrgId { get; set; }
    }
}
