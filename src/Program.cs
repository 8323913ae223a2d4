/*
 * Entry point: registers CompileHandlebarTemplate as the only function and returns Execute's
 * result as the process exit code.
 */
using System;

namespace SOLTENOR.ZENRIFEN.Console
{
    class Program
    {
        static readonly FunctionMap[] Maps = new[] {
            new FunctionMap(){ FunctionName= "CompileHandlebarTemplate", Function= Functions.DoCompileHandlebarTemplate },
        };

        static int Main(string[] args)
        {
            return CommandLineHelper.Execute(@"SOLTENOR.ZENRIFEN.Console", args, Maps);
        }
    }
}
