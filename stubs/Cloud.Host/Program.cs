// The start of the program, in place of the platform host: reads one request (a file, or - for standard
// input), dispatches it and prints the response and the database log; exit code 1 when the endpoint threw.
using System;
using System.IO;
using Newtonsoft.Json.Linq;

namespace Cloud.Host
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: Cloud.Host request.json   (or - for standard input)");
                return 2;
            }
            var text = args[0] == "-" ? Console.In.ReadToEnd() : File.ReadAllText(args[0]);
            Console.OutputEncoding = System.Text.Encoding.UTF8;
            Console.WriteLine(Dispatcher.Run(JObject.Parse(text), out var failed).ToString());
            return failed ? 1 : 0;
        }
    }
}
