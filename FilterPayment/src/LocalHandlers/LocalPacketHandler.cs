using System;
using FilterAPI.Handlers;

namespace FilterPayment.LocalHandlers
{
    /// <summary>
    /// Marks a static method as the handler for one header and type pair from the relay.
    /// </summary>
    class LocalPacketHandler : PacketHandlerAttribute
    {
        public LocalPacketHandler(Byte Header, Byte Type)
            : base(Header, Type)
        { }
    }
}
