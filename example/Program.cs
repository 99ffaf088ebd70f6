// The start: the host's machine, with the loader and the game played by Game; one command a line.
using System;

var game = new Game();
while (true)
{
    if (!Console.IsInputRedirected) Console.Write("> ");
    string line = Console.ReadLine();
    if (line == null) break;
    if (Console.IsInputRedirected) Console.WriteLine("> " + line);
    if (!game.Do(line)) break;
}
