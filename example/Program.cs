using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melmedex.Core.Commands;
using Melmedex.Study.Commands.Services.Dynamic.Import;
using Melmedex.Study.Core.Common.Import;
using Melmedex.Study.Core.DynamicCommands;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Tasks;
using Import = Melmedex.Study.Services.Controls.Import.Import;

namespace Melmedex.Study.Commands.Example
{
    /// <summary>
    /// Plays the host: builds a study with an import task, chooses the files named on the command line
    /// as import sources and generates each of them.
    /// </summary>
    internal static class Program
    {
        private static int Main(string[] args)
        {
            var study = new StudyContext();
            var import = new Import();
            study.AddTask(import, Directory.CreateTempSubdirectory("melmedex-").FullName);

            var choose = new ChooseImportSourcesDynamicCommand();
            if (!Run(choose, study, import, new Dictionary<string, object> { ["FilePaths"] = args }))
            {
                return 1;
            }

            var failed = false;
            foreach (var source in choose.DynamicCommandContainer.CreatedObjects.Cast<ImportSource>())
            {
                failed |= !Run(new GenerateImportSourceDynamicCommand(), study, source, new Dictionary<string, object>());
                Console.WriteLine($"{source.GetType().Name} {source.FilePath}: {(source.IsGenerated ? "generated" : "not generated")}");
            }

            return failed ? 1 : 0;
        }

        /// <summary>Registers and runs the command; a failure the user can read is printed.</summary>
        private static bool Run(DynamicCommand command, StudyContext study, UserObject on, Dictionary<string, object> parameters)
        {
            command.ExtendCommandSpec(new CommandSpec());
            try
            {
                CommandHost.Run(command, study, on, parameters);
                return true;
            }
            catch (UserReadableFailureException e)
            {
                Console.WriteLine(e.Message);
                return false;
            }
        }
    }
}
