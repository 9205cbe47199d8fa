/*
 * Command-line entry point that builds a proxy-class generator from the arguments, runs it, and
 * turns the outcome into a process exit code: 0 when help is printed or generation succeeds, 1 for
 * bad options or a failed run.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using InterSystems.Data.IRISTypes;
using InterSystems.Data.IRISClient.ObjBind;

namespace dotnet_generator
{
    class ConsoleRunner
    {
        static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                // Print help and exit
                DotNetGenerator.PrintHelp();
                return 0;
            }

            var generator = new DotNetGenerator();
            string error;
            List<string> cls;
            // Option errors go to standard output rather than standard error before the program
            // exits with 1.
            if(!DotNetGenerator.SetGeneratorOptions(generator, args, out error, out cls))
            {
                Console.Out.WriteLine("Error: " + error);
                return 1;
            }

            List<IRISStatus> sl;
            if (generator.RunGenerator(out sl, out error))
            {
                Console.Out.WriteLine("Successfully generated proxy class(es)");
                return 0;
            }

            if (sl != null && sl.Count > 0)
            {
                foreach (var status in sl)
                {
                    // Only statuses with a positive code are reported; zero or negative codes are
                    // skipped.
                    if (status.Code > 0)
                        Console.Error.WriteLine(status.Message);
                }
            }

            if (error != null)
                Console.Error.WriteLine(error);

            return 1;
        }
    }
}
