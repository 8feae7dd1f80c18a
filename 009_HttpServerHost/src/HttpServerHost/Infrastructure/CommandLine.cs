/*
 * Reads the command line, which must be exactly "--config" followed by the path of an existing
 * file, and keeps that path for later reads of ConfigPath. Any other input prints either a usage
 * line or a missing-file message and throws, so ConfigPath is only set after a successful Parse.
 */
using System;
using System.IO;

namespace HttpServerHost.Infrastructure
{
    public interface ICommandLine
    {
        void Parse(string[] args);
        string ConfigPath { get; }
    }

    class CommandLine : ICommandLine
    {
        static CommandLine commandLine;
        string configPath;

        /// <summary>
        /// The single instance is created lazily on first access.
        /// </summary>
        public static CommandLine Instance
        {
            get
            {
      
                if (commandLine == null)
                {
                    commandLine = new CommandLine();
                }

                return commandLine;
            }
        }
        public void Parse(string[] args)
        {
            // Only two arguments are accepted, and the flag is matched exactly and
            // case-sensitively; "--CONFIG x" or extra arguments go to the usage branch.
            if (args.Length == 2 && args[0] == "--config")
            {
                // The file's existence is checked here, so a path that passes is later read by
                // LoadConfig.
                if (File.Exists(args[1]))
                {
                    configPath = args[1];
                }
                else
                {
                    Console.WriteLine("configuration File '{0}' doesn't exist.", args[1]);

                    throw new Exception("Invalid command line parameters");
                }
            }
            else
            {
                Console.WriteLine("Usage: HttpServiceHost.exe --config {configPath}");

                throw new Exception("Invalid command line parameters");
            }
        }
        public string ConfigPath { get { return configPath; } }
    }
}
