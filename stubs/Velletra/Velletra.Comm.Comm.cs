// Stand-in for the maker's Velletra.Comm.Comm.
using System.Net;

namespace Velletra.Comm.Comm
{
    public static class SslFixery
    {
        public static void Fix()
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
        }
    }
}
