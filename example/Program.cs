// The start: plays BepInEx's and the game's part for the plug-in.
System.Console.WriteLine("start");
