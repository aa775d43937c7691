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
                var Packet = Handler.PacketAttribute;
                var Method = Handler.MethodInfo;

                if (!Handlers.ContainsKey(Packet.Header))
                    Handlers.Add(Packet.Header, new Dictionary<byte, MethodInfo>());
                if (!Handlers[Packet.Header].ContainsKey(Packet.Type))
                    Handlers[Packet.Header].Add(Packet.Type, Method);
            }
        }
    }
}
