/*
 * Collects every method marked as a local packet handler and indexes it by packet header, then by
 * type, in the Handlers table inherited from HandlerLoader.
 */
using System.Collections.Generic;
using System.Reflection;
using FilterAPI.Handlers;

namespace FilterDiscord.LocalHandlers
{
    class LocalHandlerLoader : HandlerLoader
    {
        public LocalHandlerLoader()
        {
            foreach (var Handler in FilterAssembly.FindHandlers<LocalPacketHandler>())
            {
                var Attribute = Handler.PacketAttribute;
                var Method = Handler.MethodInfo;

                if (!Handlers.ContainsKey(Attribute.Header))
                    Handlers.Add(Attribute.Header, new Dictionary<byte, MethodInfo>());
                // If a header and type pair repeats, the first method found is kept and later ones
                // are ignored.
                if (!Handlers[Attribute.Header].ContainsKey(Attribute.Type))
                    Handlers[Attribute.Header].Add(Attribute.Type, Method);
            }
        }
    }
}
