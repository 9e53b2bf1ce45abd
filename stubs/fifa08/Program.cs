// A stand-in for fifa08.exe, the game itself, which is not part of this repository.
// It only shows what the launcher's Play hands it: the folder it was started in,
// then each argument, one a line. It reads no options and no game files.
// Started by the launcher it opens its own console window, and waits for Enter before it closes.

Console.WriteLine(Environment.CurrentDirectory);
foreach (string argument in args)
    Console.WriteLine(argument);
Console.ReadLine();
