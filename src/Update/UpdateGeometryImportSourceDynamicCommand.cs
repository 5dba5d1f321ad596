namespace Melmedex.Study.Commands.Services.Dynamic.Update
{
    using Melmedex.Core.Commands;
    using Melmedex.Core.ComponentSystem;
    using Melmedex.Core.DataSpecs;
    using Melmedex.Core.Locale;
    using Melmedex.Core.Messaging;
    using Melmedex.Core.Messaging.Commands;
    using Melmedex.Core.Messaging.MessageStorage;
    using Melmedex.Core.ProgressMonitoring;
    using Melmedex.Study.Commands.Tasks.Helpers;
    using Melmedex.Study.Core;
    using Melmedex.Study.Core.Common.Import;
    using Melmedex.Study.Core.Common.ImportDefinitions;
    using Melmedex.Study.Core.Common.Referencing;
    using Melmedex.Study.Core.Common.Specs;
    using Melmedex.Study.Core.Contracts;
    using Melmedex.Study.Core.Contracts.DynamicCommands;
    using Melmedex.Study.Core.Contracts.Progress;
    using Melmedex.Study.Core.DataRepresentation;
    using Melmedex.Study.Core.DynamicCommands;
    using Melmedex.Study.Core.ExtensionMethods;
    using Melmedex.Study.Core.Objects;
    using Melmedex.Study.Queries.Tasks;
    using Melmedex.Study.Services.Contracts;
    using Melmedex.Study.Services.Helpers;
    using Melmedex.Study.Services.Tasks;
    using Melmedex.Study.Services.Tasks.Import;
    using Melmedex.Study.Tasks;
    using Melmedex.Study.Tasks.Logic.Commands;
    using Melmedex.Study.Tasks.Logic.ProjectSchematicIntegration;

    /// <summary>
    /// Dynamic command class for updating a geometry import source.
    /// </summary>
    public class UpdateGeometryImportSourceDynamicCommand : DynamicCommand, IMayBeCalledAsPartOfTaskUpdate
    {
        /// <summary>
        /// Name of the command.
        /// </summary>
        public const string Name = "UpdateGeometryImportSource";

        /// <summary>
        /// This task is part of a task update operation triggered by project schematic.
        /// </summary>
        private bool _partOfTaskUpdate = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateGeometryImportSourceDynamicCommand"/> class.
        /// </summary>
        public UpdateGeometryImportSourceDynamicCommand()
        {
            LocalizedName = Message.Format("Update Geometry Import Source");
            CommandName = Name;
            BaseName = "Generate";
            UseSingleDataReferenceOutput = false;
            CallWithWriteLock = false;
        }

        /// <summary>
        /// Method indicating that the command is being called as part of a project schematic system initiated task update.
        /// </summary>
        public void SetCommandIsPartOfTaskUpdate()
        {
            // Must be called before Execute, since the flag decides whether the preceding tasks
            // are refreshed and the task is brought up to date afterwards.
            _partOfTaskUpdate = true;
        }

        /// <inheritdoc />
        public override string EventName => "GenerateEvent";

        /// <inheritdoc />
        public override string Feature => "ASim.ReleaseOperation";

        /// <inheritdoc />
        public override bool Visible(UserObject userObject, LocationSet currentSelection)
        {
            return userObject is GeometryImportSource geometryImportSource && geometryImportSource.IsGenerated;
        }

        /// <inheritdoc />
        public override ProgressCancellation GetSupportedProgressCancellationTypes()
        {
            var importSource = DynamicCommandContext.GetObject<ImportSource>();

            var fileDefinition = ImportFileDefinitionManager.Instance.GetFileDefinitionByFilePath(importSource.FilePath);

            // Progress and cancellation are always reported as supported, whatever file definition
            // matches the source path.
            return ProgressCancellation.ProgressAndCancellation;
        }

        /// <inheritdoc />
        public override void Execute(IFullContext context)
        {
            var importSource = DynamicCommandContext.GetObject<ImportSource>();

            var task = importSource.GetTaskThatContainsUserObject();

            // If this command is not part of a task update operation, update preceding tasks
            // via project schematic
            if (!_partOfTaskUpdate)
            {
                // The refresh runs before the write lock is taken, because the command is created
                // with CallWithWriteLock off and the refresh may need its own locking.
                TaskProjectSchematicCommandHelperLogic.RefreshTask(context, new NullProgressMonitor(), task.GetDataReference());
            }

            // Refuses to run while preceding tasks still block generation of single objects, with a
            // message the user can act on, before anything is locked.
            if (!TaskProjectSchematicHelper.CanGenerateIndividualObjectInTask(task.Container))
            {
                throw new UserReadableFailureException(
                    Message.Format(
                        "{0} cannot be updated. Update the preceding task(s) before updating the import source.",
                        importSource.DisplayText));
            }

            // The lock is taken only if the caller does not already hold it, which lets this run
            // both on its own and inside a task update.
            using (ContainerLockHelper.TakeWriteLockIfNecessary(DataContainerHelper.GetASimDataContainer().ContainerReference))
            {
                // Only geometry import sources are updated; any other import source passes through
                // with no change.
                if (importSource is GeometryImportSource geometryImportSource)
                {
                    // Clear the messages for the import source
                    ClearMessagesBySourceCommand.InvokeAndWait(context, geometryImportSource.GetDataReference(), ClearMessagesOption.Input);
                    ImportUpdate.UpdateGeometryImportSource(geometryImportSource, context, this);
                }
            }
        }

        /// <inheritdoc />
        public override void PostExecute(IFullContext context)
        {
            // If this command is not part of a task update operation, bring the tasks
            // back in synch after processing this command
            if (!_partOfTaskUpdate)
            {
                TaskProjectSchematicStateHelper.Instance.BringTaskUpToDate(DynamicCommandContext.GetObject<ImportSource>().GetTaskThatContainsUserObject());
            }

            // The flag is reset on every run, so a later direct call from the user refreshes tasks
            // again. It must stay after the check above.
            _partOfTaskUpdate = false; // reset this flag after command execution

            base.PostExecute(context);
        }

        /// <inheritdoc />
        public override void ExtendCommandSpec(CommandSpec commandSpec)
        {
            base.ExtendCommandSpec(commandSpec);
            commandSpec.AddDataEntityBinding(Study.PluginName, typeof(GeometryImportSource).Name, CommandName);

            commandSpec.DocumentationDetails = "Updates a specific Geometry Import Source from the source CAD system.  Any changed parameter values associated with this import source are pushed to the source CAD system.";
        }
    }
}
