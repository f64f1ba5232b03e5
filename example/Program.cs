// The host: loads the plug-in, starts the world, then runs one command a line from standard input.
using System;

Example.Host.Load();
Example.Host.StartWorld();
string line;
while ((line = Console.ReadLine()) != null) Example.Host.Run(line);
