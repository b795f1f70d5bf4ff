using System;
using System.IO;

namespace Setup {
    // Stand-in for the EVNEREX installer and the installed EVNEREX app. With /S or /P it installs a copy
    // of itself as <LocalApplicationData>/Programs/EVNEREX/EVNEREX.exe and appends the flag to install.log
    // beside it; run with no argument, as the installed app, it appends "launched". It exits 1 when it
    // cannot do that.
    internal static class Program {
        private static int Main(string[] args) {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "EVNEREX");
            string log = Path.Combine(dir, "install.log");
            try {
                if (args.Length == 0) {
                    File.AppendAllText(log, "launched\n");
                    return 0;
                }
                Directory.CreateDirectory(dir);
                File.Copy(typeof(Program).Assembly.Location, Path.Combine(dir, "EVNEREX.exe"), true);
                File.AppendAllText(log, args[0] + "\n");
                return 0;
            } catch (Exception ex) {
                Console.Error.WriteLine(ex.Message);
                return 1;
            }
        }
    }
}
