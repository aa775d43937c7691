using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.Serialization;
using System.Text;

namespace FilterTests
{
    /// <summary>
    /// Takes Console.Out while it lives and keeps each line written with the console colour in force
    /// when it was written; also calls the private steps of the console programs.
    /// </summary>
    internal class ConsoleCapture : TextWriter
    {
        private readonly TextWriter Old = Console.Out;
        private readonly List<Tuple<ConsoleColor, string>> Lines = new List<Tuple<ConsoleColor, string>>();

        /// <summary>
        /// Mono drops console colours when its output is not a terminal (its console driver is then
        /// a null driver). The driver put in its place here is that null driver keeping the last
        /// foreground colour set, so that the colour a program chose can be read back.
        /// </summary>
        static ConsoleCapture()
        {
            Type NullDriver = typeof(Console).Assembly.GetType("System.NullConsoleDriver");
            Type Driver = typeof(Console).Assembly.GetType("System.IConsoleDriver");
            FieldInfo Current = typeof(Console).Assembly.GetType("System.ConsoleDriver").GetField("driver", BindingFlags.Static | BindingFlags.NonPublic);
            if (NullDriver == null || !NullDriver.IsInstanceOfType(Current.GetValue(null)))
                return;

            TypeBuilder Builder = AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName("ColourKeepingDriver"), AssemblyBuilderAccess.Run)
                .DefineDynamicModule("ColourKeepingDriver").DefineType("ColourKeepingDriver", TypeAttributes.Public, NullDriver, new Type[] { Driver });
            FieldBuilder Colour = Builder.DefineField("Colour", typeof(ConsoleColor), FieldAttributes.Public | FieldAttributes.Static);
            MethodBuilder Get = Builder.DefineMethod("get_ForegroundColor", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final, typeof(ConsoleColor), Type.EmptyTypes);
            ILGenerator IL = Get.GetILGenerator();
            IL.Emit(OpCodes.Ldsfld, Colour);
            IL.Emit(OpCodes.Ret);
            Builder.DefineMethodOverride(Get, Driver.GetMethod("get_ForegroundColor"));
            MethodBuilder Set = Builder.DefineMethod("set_ForegroundColor", MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.Final, null, new Type[] { typeof(ConsoleColor) });
            IL = Set.GetILGenerator();
            IL.Emit(OpCodes.Ldarg_1);
            IL.Emit(OpCodes.Stsfld, Colour);
            IL.Emit(OpCodes.Ret);
            Builder.DefineMethodOverride(Set, Driver.GetMethod("set_ForegroundColor"));
            Current.SetValue(null, FormatterServices.GetUninitializedObject(Builder.CreateType()));
        }

        public ConsoleCapture()
        {
            Console.SetOut(this);
        }

        public override Encoding Encoding
        {
            get { return Encoding.UTF8; }
        }

        public override void WriteLine(string Value)
        {
            lock (Lines)
                Lines.Add(Tuple.Create(Console.ForegroundColor, Value));
        }

        /// <summary>
        /// The lines written so far that contain Text, with their colours.
        /// </summary>
        public List<Tuple<ConsoleColor, string>> With(string Text)
        {
            lock (Lines)
                return Lines.Where(Line => Line.Item2.Contains(Text)).ToList();
        }

        protected override void Dispose(bool Disposing)
        {
            Console.SetOut(Old);
            base.Dispose(Disposing);
        }

        public static object Call(Type Program, string Method)
        {
            return Program.GetMethod(Method, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public).Invoke(null, null);
        }

        public static object Field(Type Program, string Name)
        {
            return Program.GetField(Name, BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
        }
    }
}
