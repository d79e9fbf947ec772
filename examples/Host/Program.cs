// The start: does the host's part (BepInEx's chainloader inside the game) in a stand-in host.
// CorePlugin is not in the build yet; until it is, this only says so.
System.Console.WriteLine("TelleTec: CorePlugin is not in the build yet (see README).");
