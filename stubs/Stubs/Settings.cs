// Part of the stand-ins: reads a stand-in's settings file, one "Name=value" a line.
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Stubs
{
    static class Settings
    {
        public static Dictionary<string, string> Read(string file)
        {
            return File.ReadAllLines(file).Select(l => l.Split(new[] { '=' }, 2)).Where(p => p.Length == 2)
                .ToDictionary(p => p[0].Trim(), p => p[1].Trim());
        }
    }
}
