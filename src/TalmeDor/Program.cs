Console.WriteLine("usage: TalmeDor <sources.json> <plugin assembly>...");
