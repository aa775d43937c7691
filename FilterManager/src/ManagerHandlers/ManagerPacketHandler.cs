/*
 * Attribute that marks a method as the handler for one manager packet header and type.
 */
using System;

using FilterAPI.Handlers;

namespace FilterManager.ManagerHandlers
{
    internal class ManagerPacketHandler : PacketHandlerAttribute
    {
        public ManagerPacketHandler(byte Header, byte Type) : base(Header, Type)
        {

        }
    }
}
