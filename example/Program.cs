// The host's part comes with the issue 'The start'; until then the example only builds.
System.Console.WriteLine("BetterCoop's start is not in the build yet.");
