/* Starts the example: runs the commands read from standard input, one a line. */
using System;
using System.Globalization;
using RimStream.Example;

CultureInfo.DefaultThreadCurrentCulture = CultureInfo.InvariantCulture;
var host = new Host();
for (string line; (line = Console.ReadLine()) != null;)
{
    Console.WriteLine("> " + line);
    var output = host.Run(line);
    if (output != null) Console.WriteLine(output);
}
