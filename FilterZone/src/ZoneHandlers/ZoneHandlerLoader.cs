/*
 * Builds the zone packet dispatch table by filing each method found with a ZonePacketHandler
 * attribute under its header and then its type in the inherited Handlers map. This mirrors the
 * local loader but keeps its own separate map.
 */
using FilterAPI.Handlers;
using System;
using System.Reflection;
using FilterZone.ZoneNetworking;

namespace FilterZone.ZoneHandlers
{
    class ZoneHandlerLoader : HandlerLoader
    {
        public ZoneHandlerLoader()
        {
            foreach (Combine<ZonePacketHandler, MethodInfo> Handler in FilterAssembly.FindHandlers<ZonePacketHandler>())
            {
                ZonePacketHandler Attribute = Handler.PacketAttribute;
                MethodInfo MethodInfo = Handler.MethodInfo;

                if (!Handlers.ContainsKey(Attribute.Header))
                    Handlers.Add(Attribute.Header, new System.Collections.Generic.Dictionary<byte, MethodInfo>());

                // A second method with an already registered header and type is skipped, so the
                // first one enumerated wins.
                if (!Handlers[Attribute.Header].ContainsKey(Attribute.Type))
                    Handlers[Attribute.Header].Add(Attribute.Type, MethodInfo);

            }
        }
    }

    class ZonePacketHandler : PacketHandlerAttribute
    {
        public ZonePacketHandler(byte Header, byte Type)
            : base(Header, Type)
        {
        }
    }
}
