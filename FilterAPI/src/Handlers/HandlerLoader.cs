/*
 * Keeps a two-level lookup from a header byte and a type byte to a handler method, and wraps a
 * found method and its arguments into an Action for later execution. Handlers starts empty and is
 * a public field, so it is filled by whoever holds the loader.
 */
using System;
using System.Collections.Generic;
using System.Reflection;

namespace FilterAPI.Handlers
{
    public class HandlerLoader
    {
        /// <summary>
        /// The outer key is the header and the inner key the type, so header 3 with type 1 resolves
        /// through Handlers[3][1].
        /// </summary>
        public Dictionary<Byte, Dictionary<Byte, MethodInfo>> Handlers;

        public HandlerLoader()
        {
            this.Handlers = new Dictionary<Byte, Dictionary<Byte, MethodInfo>>();
        }

        public Boolean HasHandler(Byte Header, Byte Type)
        {
            if (this.Handlers.ContainsKey(Header))
            {
                if (this.Handlers[Header].ContainsKey(Type))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns null when either the header or the type is absent, so callers check the result
        /// or call HasHandler first.
        /// </summary>
        public MethodInfo GetHandler(Byte Header, Byte Type)
        {
            Dictionary<Byte, MethodInfo> Types;

            if (this.Handlers.TryGetValue(Header, out Types))
            {
                MethodInfo Method;

                if (Types.TryGetValue(Type, out Method))
                {
                    return Method;
                }
            }

            return null;
        }

        /// <summary>
        /// The target is null, so TypeMethod must be static. Args are captured now, and an
        /// exception from the handler surfaces, wrapped in TargetInvocationException, only when the
        /// Action runs.
        /// </summary>
        public Action GetAction(MethodInfo TypeMethod, params Object[] Args)
        {
            return delegate { TypeMethod.Invoke(null, Args); };
        }
    }
}
