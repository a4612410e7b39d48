// Stand-in for SketchUp installs (SketchUp, the CAD program, can't be had here).
// For each year given, as the SketchUp installer would: registers
// HKCU\SOFTWARE\SketchUp\SketchUp <year>\InstallLocation (under Mono, in ~/.mono/registry),
// puts a SketchUp.exe stand-in in that install folder (~/SketchUp/SketchUp <year>), and creates
// the user Plugins folder. The SketchUp.exe stand-in prints the .rb plugins it finds in that
// Plugins folder, as SketchUp would load them, and keeps what it printed in SketchUp.log beside it.
// Usage: mono SketchUp.exe 2021 2023
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

static class SketchUpStandIn
{
    static void Main(string[] years)
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
        string appData = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData);
        foreach (string year in years)
        {
            string name = "SketchUp " + year;
            string installDir = Path.Combine(home, "SketchUp", name);
            string plugins = Path.Combine(appData, "SketchUp", name, "SketchUp", "Plugins");
            Directory.CreateDirectory(installDir);
            Directory.CreateDirectory(plugins);
            string exe = Path.Combine(installDir, "SketchUp.exe");
            File.WriteAllText(exe, "#!/bin/sh\n"
                + "# Stand-in for " + name + " (stubs/sketchup): prints the .rb plugins it would load.\n"
                + "{ echo '" + name + "'; for f in '" + plugins + "'/*.rb; do [ -e \"$f\" ] && echo \"  loads $(basename \"$f\")\"; done; }"
                + " | tee '" + Path.Combine(installDir, "SketchUp.log") + "'\n");
            Process.Start("chmod", "+x '" + exe + "'").WaitForExit();
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"SOFTWARE\SketchUp\" + name + @"\InstallLocation"))
                key.SetValue("", installDir);
            Console.WriteLine(name + ": " + installDir + ", plugins in " + plugins);
        }
    }
}
