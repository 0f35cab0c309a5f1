/*
 * Command-line entry point that builds installers from a JSON configuration. It checks the
 * arguments, makes every path absolute, loads and validates the configuration, then runs
 * BuilderService synchronously and prints each produced installer path on its own line. Exit code
 * 0 means success. Exit code 1 covers bad usage, a missing or invalid configuration and a failed
 * build, and the reason goes to standard error.
 */
using System;
using System.IO;
using Winstaller.Cli.Services;
using Winstaller.Core.Configuration;
using Winstaller.Core.Services;

namespace Winstaller.Cli
{
    public static class Program
    {
        private const string Usage =
            "Usage: winstaller build <config.json> [output folder] [template exe]\n" +
            "  output folder  defaults to \"output\" beside the config file\n" +
            "  template exe   base installer to use instead of the ones found for the config's target";

        public static int Main(string[] args)
        {
            // Only "build" is accepted, matched case-sensitively, with 2 to 4 arguments in total,
            // for example "build app.json" or "build app.json out base.exe".
            if (args.Length < 2 || args.Length > 4 || args[0] != "build")
            {
                Console.Error.WriteLine(Usage);
                return 1;
            }

            string configPath = Path.GetFullPath(args[1]);
            string configDir = Path.GetDirectoryName(configPath)!;
            string outputDir = args.Length > 2 ? Path.GetFullPath(args[2]) : Path.Combine(configDir, "output");
            string? templatePath = args.Length > 3 ? Path.GetFullPath(args[3]) : null;

            InstallerConfig config;
            try
            {
                if (!File.Exists(configPath))
                {
                    Console.Error.WriteLine($"Configuration file not found: {configPath}");
                    return 1;
                }

                // Only JSON parse and validation errors are turned into exit code 1 below; other
                // exceptions, such as I/O failures while reading, leave Main unhandled.
                config = ConfigLoader.LoadFromFile(configPath);
            }
            catch (Exception ex) when (ex is JsonParseException || ex is ConfigValidationException)
            {
                Console.Error.WriteLine($"Invalid configuration {configPath}: {ex.Message}");
                return 1;
            }

            var builder = new BuilderService(config, new ConsoleLogger(), configDir);
            BuildResult result = builder.BuildAsync(outputDir, templatePath).GetAwaiter().GetResult();
            if (!result.Success)
            {
                Console.Error.WriteLine(result.ErrorMessage);
                return 1;
            }

            foreach (var path in result.InstallerPaths)
            {
                Console.WriteLine(path);
            }

            return 0;
        }
    }
}
