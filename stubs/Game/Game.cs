// Stand-in for the game TORMETRO 10, which is not ours: it reads tormetro10.toml from its own
// folder, prints each key it read, and runs until it is ended.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading;

static class Game {
    static int Main() {
        string folder = AppDomain.CurrentDomain.BaseDirectory;
        var config = new Dictionary<string, string>();
        foreach (string line in File.ReadAllLines(Path.Combine(folder, "tormetro10.toml"))) {
            int eq = line.IndexOf('=');
            if (eq <= 0 || line.TrimStart().StartsWith("[")) continue;
            string key = line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
            if (value.Length >= 2 && value.StartsWith("\"") && value.EndsWith("\"")) {
                var text = new StringBuilder();   // a TOML basic string: \\ and \" escaped
                for (int i = 1; i < value.Length - 1; i++)
                    text.Append(value[i] == '\\' ? value[++i] : value[i]);
                value = text.ToString();
            }
            config[key] = value;
            Console.WriteLine(key + " = " + value);
        }
        Thread.Sleep(Timeout.Infinite);
        return 0;
    }
}
