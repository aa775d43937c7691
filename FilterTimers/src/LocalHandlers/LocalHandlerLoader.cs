/*
 * Builds a two-level handler table, keyed by header and then by type, from every method
 * FilterAssembly reports with a LocalPacketHandler attribute.
 */
using System;
using System.Collections.Generic;
using FilterAPI.Handlers;
using System.Reflection;

namespace FilterTimers.LocalHandlers
{
    class LocalHandlerLoader : HandlerLoader
    {
        public LocalHandlerLoader()
            : base()
        {
            foreach (Combine<LocalPacketHandler, MethodInfo> Handler in FilterAssembly.FindHandlers<LocalPacketHandler>())
            {
                LocalPacketHandler Attribute = Handler.PacketAttribute;
                MethodInfo MethodInfo = Handler.MethodInfo;
                if (!Handlers.ContainsKey(Attribute.Header))
                    Handlers.Add(Attribute.Header, new Dictionary<Byte, MethodInfo>());
                // When two methods share a header and type, the first one found stays and later
                // ones are skipped without an error.
                if (!Handlers[Attribute.Header].ContainsKey(Attribute.Type))
                    Handlers[Attribute.Header].Add(Attribute.Type, MethodInfo);
            }
        }
    }
}
