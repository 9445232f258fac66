/*
 * Pairs a token GUID with its expiry; both stay at default values until assigned.
 */
using System;

namespace SolVe_Desktop___External_Authorization
{
    public class SolVeToken
    {
        public Guid TokenGuid;

        public DateTime TokenExpiry;

        public SolVeToken()
        {
        }
    }
}
