/*
 * Pairs a UdpClient with a flag saying whether its asynchronous receive should re-arm.
 */
using System.Net.Sockets;

namespace TALDEZA.LanteTro
{
    internal class CallbackInfo
    {
        public UdpClient Client;

        public bool Retrigger { get; set; }
    }
}
