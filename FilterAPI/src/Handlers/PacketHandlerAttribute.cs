/*
 * Marks a method with the header and type byte pair it handles, so FindHandlers can locate it.
 */
using System;

namespace FilterAPI.Handlers
{
    public class PacketHandlerAttribute : Attribute
    {
        public Byte Header { get; private set; }
        public Byte Type { get; private set; }

        public PacketHandlerAttribute(Byte THeader, Byte TType)
        {
            this.Header = THeader;
            this.Type = TType;
        }
    }
}
