/*
 * Pairs each public method that carries a given attribute with that attribute instance, searching
 * every loaded assembly outside the global assembly cache. FindHandlers builds the query, and each
 * match comes back as a Combine holding the attribute and the MethodInfo it decorates, ready for
 * mapping packets to methods.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace FilterAPI.Handlers
{
    public class Combine<To, With>
    {
        public To PacketAttribute { get; private set; }
        public With MethodInfo { get; private set; }

        public Combine(To TransferPacketAttribute, With TransferMethodInfo)
        {
            this.PacketAttribute = TransferPacketAttribute;
            this.MethodInfo = TransferMethodInfo;
        }
    }

    public class FilterAssembly
    {
        /// <summary>
        /// The query is lazy, so assemblies are scanned only when the result is enumerated, and
        /// each enumeration scans again. GetMethods yields public instance and static methods, and
        /// the false argument leaves out attributes inherited from base declarations.
        /// </summary>
        public static IEnumerable<Combine<PacketAttribute, MethodInfo>> FindHandlers<PacketAttribute>()
        where PacketAttribute : Attribute
        {
            return AppDomain.CurrentDomain.GetAssemblies()
            .Where(Assembly => !Assembly.GlobalAssemblyCache)
            .SelectMany(Assembly => Assembly.GetTypes())
            .SelectMany(Type => Type.GetMethods())
            .Select(Method => new { Method, CustomAttribute = Attribute.GetCustomAttribute(Method, typeof(PacketAttribute), false) as PacketAttribute })
            .Where(s => s.CustomAttribute != null)
            .Select(s => new Combine<PacketAttribute, MethodInfo>(s.CustomAttribute, s.Method));
        }
    }
}
