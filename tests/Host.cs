using System;
using System.IO;
using System.Linq;
using Melmedex.Core.Commands;
using Melmedex.Study.Core.DynamicCommands;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Tasks;

// The stand-in host keeps preferences and features in shared state, so tests run one at a time.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace Melmedex.Study.Commands.Tests
{
    /// <summary>Plays the host: registers a command and runs it on an object of a study.</summary>
    internal static class Host
    {
        public static CommandSpec Register(DynamicCommand command)
        {
            var spec = new CommandSpec();
            command.ExtendCommandSpec(spec);
            return spec;
        }

        public static T Run<T>(T command, UserObject on, StudyContext study = null, params (string Key, object Value)[] parameters)
            where T : DynamicCommand
        {
            Register(command);
            CommandHost.Run(command, study ?? new StudyContext(), on, parameters.ToDictionary(p => p.Key, p => p.Value));
            return command;
        }

        public static string Folder()
        {
            var folder = Path.Combine(Path.GetTempPath(), "melmedex-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static string WriteFile(string folder, string name)
        {
            var path = Path.Combine(folder, name);
            File.WriteAllText(path, name);
            return path;
        }
    }
}
