// Stand-in for the outside data-file library's run-time compiler of the decryption routine.
using System;
using System.CodeDom.Compiler;
using System.IO;
using System.Reflection;
using Microsoft.CSharp;

namespace CS
{
    public class CSFile
    {
        /// <summary>
        /// Compiles the C# file (a relative path is taken from the program's folder) and returns
        /// the static method Method of the type TypeName.
        /// </summary>
        public static MethodInfo LoadCode(string FilePath, string TypeName, string Method)
        {
            using (CSharpCodeProvider Provider = new CSharpCodeProvider())
            {
                CompilerParameters Parameters = new CompilerParameters() { GenerateInMemory = true };
                CompilerResults Results = Provider.CompileAssemblyFromFile(Parameters, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FilePath));
                if (Results.Errors.HasErrors)
                    throw new InvalidOperationException(Results.Errors[0].ToString());
                return Results.CompiledAssembly.GetType(TypeName, true).GetMethod(Method);
            }
        }
    }
}
