/*
 * Runs one step from the step file named on the command line and prints the runtime's response,
 * output data, error data and counts, or with --schema prints an operation's input and output
 * schemas. It returns 0 on success, 2 on wrong usage and 1 when loading or running the step
 * throws.
 */
using System;
using System.Xml.Linq;

using TIAPI;
using TIAPI.IntegrationToolSDK;

namespace Example
{
    /// <summary>
    /// The example host: runs one step file, or prints an operation's schemas.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length == 2 && args[0] == "--schema")
            {
                Console.WriteLine("Input schema:");
                // For an unknown operation SchemaText gives null, so an empty line is printed and
                // the exit code is still 0.
                Console.WriteLine(StepHost.SchemaText(args[1], false));
                Console.WriteLine("Output schema:");
                Console.WriteLine(StepHost.SchemaText(args[1], true));
                return 0;
            }
            if (args.Length != 1)
            {
                Console.WriteLine("Usage: Example.exe STEPFILE | Example.exe --schema OPERATION");
                return 2;
            }

            HostCallbacks host = new HostCallbacks();
            IRuntimeInitialise runtime;
            try
            {
                // A missing file or bad XML from XElement.Load also lands in the catch below.
                runtime = StepHost.RunStep(XElement.Load(args[0]), host);
            }
            catch (Exception error)
            {
                Console.WriteLine("Run failed: " + error.Message);
                return 1;
            }
            Console.WriteLine("Response:");
            Console.WriteLine(((TCXMLData2)runtime.Response).OutputXML);
            Console.WriteLine("Output data:");
            Console.WriteLine(((TCXMLData2)runtime.OutputData).OutputXML);
            Console.WriteLine("Error data:");
            Console.WriteLine(((TCXMLData2)runtime.ErrorData).OutputXML);
            // The two counts are read from host, which the runtime was given as its iteration
            // counter.
            Console.WriteLine("Success count: {0}, failure count: {1}, message count: {2}", host.SuccessCount, host.FailureCount, runtime.MessageCount);
            return 0;
        }
    }
}
