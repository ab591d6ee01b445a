using System;
using DyeYourGear.Example;

// The start: builds the world, loads the plug-in, runs one command a line from standard input, each
// followed by a frame, and destroys the plug-in at the end of input.
var world = new World();
world.Start();
for (string? line; (line = Console.ReadLine()) != null;) world.Run(line);
world.Stop();
