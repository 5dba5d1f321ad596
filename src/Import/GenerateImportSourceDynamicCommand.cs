/*
 * Generates the output of an import source. The command is visible only for an ImportSource that
 * has a non-empty file path and has not already been generated. Execute finds the task that
 * contains the source and stops with a user-readable failure if that task's container cannot
 * generate individual objects; otherwise it hands the work to ImportUpdate.GenerateImportSource.
 * PostExecute brings the containing task up to date, unless SetCommandIsPartOfTaskUpdate was
 * called before the run. It then clears that flag, so the flag covers one run only.
 */
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.Locale;
using Melmedex.Study.Core.Common.Import;
using Melmedex.Study.Core.Common.Referencing;
using Melmedex.Study.Core.Contracts.DynamicCommands;
using Melmedex.Study.Core.DynamicCommands;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Queries.Tasks;
using Melmedex.Study.Services.Contracts;
using Melmedex.Study.Services.Tasks.Import;
using Melmedex.Study.Tasks.Logic.ProjectSchematicIntegration;
using System.Collections.Generic;

namespace Melmedex.Study.Commands.Services.Dynamic.Import
{
    /// <summary>
    /// Generate data for an Import file.
    /// </summary>
    public class GenerateImportSourceDynamicCommand : DynamicCommand, IMayBeCalledAsPartOfTaskUpdate
    {
        /// <summary>
        /// The Name used to of the dynamic command.
        /// </summary>
        public const string Name = "GenerateImportSourceOperation";
        /// <summary>
        /// This flag is set by SetCommandIsPartOfTaskUpdate and cleared in PostExecute; while it is
        /// true, PostExecute skips updating the task.
        /// </summary>
        bool _partOfTaskUpdate;

        /// <summary>
        /// Creates an instance of GenerateImportSourceDynamicCommand.
        /// </summary>
        public GenerateImportSourceDynamicCommand()
        {
            CommandName = Name;
            LocalizedName = Message.Format("Generate");
            BaseName = Melmedex.Study.Core.DynamicCommands.DynamicCommandName.Import;
            UseSingleDataReferenceOutput = false;
        }

        /// <summary>
        /// Sets that the command is part of a task update.
        /// </summary>
        public void SetCommandIsPartOfTaskUpdate()
        {
            _partOfTaskUpdate = true;
        }

        /// <inheritdoc />
        public override string EventName => DynamicCommandEventName.ImportEvent;

        /// <inheritdoc />
        public override string Feature => "ASim.ReleaseOperation";

        /// <inheritdoc />
        public override bool Visible(UserObject userObject, LocationSet currentSelection)
        {
            // The value is null for any object that is not an ImportSource, and the short-circuit
            // then returns false before FilePath is read.
            var importSource = userObject as ImportSource;
            return importSource != null
                && !string.IsNullOrEmpty(importSource.FilePath)
                && !importSource.IsGenerated;
        }

        /// <inheritdoc />
        public override List<string> ContextMenuBasePath()
        {
            return new List<string>();
        }

        /// <inheritdoc/>
        public override ProgressCancellation GetSupportedProgressCancellationTypes()
        {
            var source = DynamicCommandContext.GetObject<ImportSource>();
            var definitions = ImportFileDefinitionManager.Instance;
            var file_definition = definitions.GetFileDefinitionByFilePath(source.FilePath);
            // The result is None in every case.
            return ProgressCancellation.None;
        }

        /// <inheritdoc />
        public override void Execute(IFullContext context)
        {
            var importObj = DynamicCommandContext.GetObject<ImportSource>();
            var task = UserObjectToTaskQueryLogic.GetTaskThatContainsUserObject(importObj);
            // The task's container is asked first, so the failure message, which names the
            // source's DisplayText, appears before any import work starts.
            if(!TaskProjectSchematicHelper.CanGenerateIndividualObjectInTask(task.Container))
                throw new UserReadableFailureException(Message.Format("{0} cannot be generated. Update the preceding task(s) before generating the import source.", importObj.DisplayText));

            // The command passes itself along with the context.
            ImportUpdate.GenerateImportSource(importObj, context, this);
        }

        /// <inheritdoc />
        public override void PostExecute(IFullContext context)
        {
            // When the command runs alone, the containing task is looked up again from the same
            // import source and brought up to date after generation.
            if (!_partOfTaskUpdate)
                Melmedex.Study.Commands.Tasks.Helpers.TaskProjectSchematicStateHelper.Instance.BringTaskUpToDate(UserObjectToTaskQueryLogic.GetTaskThatContainsUserObject(DynamicCommandContext.GetObject<ImportSource>())); // the file may be configured with multiple files, so we do not want to bring them up-to-date after each individual file is updated
            // The flag is reset whichever branch ran, so a later standalone run of this same
            // instance updates its task again.
            _partOfTaskUpdate = false;
            base.PostExecute(context);
        }

        /// <inheritdoc/>
        public override void ExtendCommandSpec(CommandSpec commandSpec)
        {
            base.ExtendCommandSpec(commandSpec);
            // The binding registers this command name for the GeometryImportSource entity type
            // under the Study addin identifier.
            commandSpec.AddDataEntityBinding("Melmedex.Study.Addin.Addin:Study", typeof(Core.Common.Import.GeometryImportSource).Name, CommandName);
            commandSpec.DocumentationDetails = "Generates the output for a specific Geometry Import Source.";
        }
    }
}
