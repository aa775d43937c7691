/*
 * Attribute that marks local packet handler methods with a header byte and a type byte.
 */
using FilterAPI.Handlers;

namespace FilterDiscord.LocalHandlers
{
    class LocalPacketHandler : PacketHandlerAttribute
    {
        public LocalPacketHandler(byte Header, byte Type) : base(Header, Type) { }
    }
}
