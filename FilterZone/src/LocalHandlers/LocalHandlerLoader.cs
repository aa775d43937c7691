/*
 * Builds the local packet dispatch table by filing each method found with a LocalPacketHandler
 * attribute under its header and then its type in the inherited Handlers map. LocalClient looks
 * packets up in this map when they arrive.
 */
using FilterAPI.Handlers;
using System;
using System.Reflection;
using FilterZone.LocalNetworking;
namespace FilterZone.LocalHandlers
{
    class LocalHandlerLoader : HandlerLoader
    {
        public LocalHandlerLoader()
        {
            foreach (Combine<LocalPacketHandler, MethodInfo> Handler in FilterAssembly.FindHandlers<LocalPacketHandler>())
            {
                LocalPacketHandler Attribute = Handler.PacketAttribute;
                MethodInfo MethodInfo = Handler.MethodInfo;

                if (!Handlers.ContainsKey(Attribute.Header))
                    Handlers.Add(Attribute.Header, new System.Collections.Generic.Dictionary<byte, MethodInfo>());

                // If two methods claim the same header and type, the first one enumerated is kept
                // and the later ones are skipped without any error.
                if (!Handlers[Attribute.Header].ContainsKey(Attribute.Type))
                    Handlers[Attribute.Header].Add(Attribute.Type, MethodInfo);

            }
        }
    }

    /// <summary>
    /// Marks a method as the handler for one local header and type pair.
    /// </summary>
    class LocalPacketHandler : PacketHandlerAttribute
    {
        public LocalPacketHandler(byte Header, byte Type)
            : base(Header, Type)
        {
        }
    }
}
