using System.Security.Cryptography;
using System.Text.Json;

namespace ALNOLIA.HealthAgent;

public static class Cli
{
    private const string Help = @"IT SB Health Agent

  DorneNex koppeln --code <Kopplungscode aus der App> [--name <Gerätename>] [--bash /bin/bash] [--powershell /usr/bin/pwsh]
                         [--dir /etc/alnolia-health-agent] [--state /var/lib/alnolia-health-agent]
      Legt Gerätezertifikat, Schlüssel und config.json an (bzw. behält eine vorhandene Identität) und zeigt den Gerätecode.

  DorneNex geraetecode [--dir /etc/alnolia-health-agent]
      Zeigt den Gerätecode erneut.

  Ohne Befehl läuft der Dienst (Konfiguration aus HEALTHAGENT_CONFIG bzw. config.json neben dem Programm).";

    public static bool Handles(string[] args)
        => args.Length > 0 && args[0] is "koppeln" or "pair" or "geraetecode" or "device-code" or "--help" or "-h";

    // ---- Kopplung ----------------------------------------------------------------------------------

    private static string Option(string[] args, string name, string def)
    {
        // Only the first occurrence counts. A flag given last, with nothing after it, yields the
        // default, and the following argument is taken as the value even if it starts with "--".
        var i = Array.IndexOf(args, "--" + name);
        return i >= 0 && i + 1 < args.Length ? args[i + 1] : def;
    }
}
