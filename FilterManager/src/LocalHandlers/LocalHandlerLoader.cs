/*
 * Builds the header-to-type table of local packet handlers by scanning FilterAssembly for methods
 * tagged with LocalPacketHandler; LocalClient.Received dispatches through this table.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

using FilterAPI.Handlers;

namespace FilterManager.LocalHandlers
{
    internal class LocalHandlerLoader : HandlerLoader
    {
        public LocalHandlerLoader()
        {
            foreach (var Handler in FilterAssembly.FindHandlers<LocalPacketHandler>())
            {
                LocalPacketHandler PacketAttribute = Handler.PacketAttribute;
                MethodInfo MethodInfo = Handler.MethodInfo;

                // A header's inner table is created the first time a handler for that header is
                // found.
                if (!Handlers.ContainsKey(PacketAttribute.Header))
                {
                    Handlers.Add(PacketAttribute.Header, new Dictionary<byte, MethodInfo>());
                }

                // When two methods claim the same header and type, the first one found stays and
                // the later ones are skipped without error.
                if (!Handlers[PacketAttribute.Header].ContainsKey(PacketAttribute.Type))
                {
                    Handlers[PacketAttribute.Header].Add(PacketAttribute.Type, MethodInfo);
                }
            }
        }
    }
}
