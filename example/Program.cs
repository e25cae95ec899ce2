/*
 * Starts the example: loads RimStream as the game would, then runs the commands read from standard
 * input, one a line, printing what each gives.
 */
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
