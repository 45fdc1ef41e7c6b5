namespace NetIdentConfiguration
{
    public enum NetIdentMsgType: int
    {
        //from an applicant has been received a query in a broadcast by a device
        NETIDENTIDENTIFYREQ = 1,
        //response from a device to the query above
        NETIDENTIDENTIFYREPLY,
        //from an applicant to a device identified in the broadcast query above
        NETIDENTSETADDRREQ,
        /// <summary>
        /// This is implicitly 4, since values count up from 1. Inserting members above shifts it.
        /// </summary>
        NETIDENTSETADDRREPLY
    }
}
