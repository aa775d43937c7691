/*
 * Attribute that marks a method as the handler for one local packet header and type.
 */
using System;

using FilterAPI.Handlers;

namespace FilterManager.LocalHandlers
{
    internal class LocalPacketHandler : PacketHandlerAttribute
    {
        public LocalPacketHandler(byte Header, byte Type) : base(Header, Type)
        {

        }
    }
}
