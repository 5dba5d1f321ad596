namespace Melmedex.Study.Commands.Services.Dynamic.Update
{
    using System.Collections.Generic;

    using Melmedex.Core.Commands;
    using Melmedex.Core.ComponentSystem;
    using Melmedex.Core.DataSpecs;
    using Melmedex.Core.Locale;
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
    using Melmedex.Study.Services.Tasks.Import;
    using Melmedex.Study.Tasks.Logic.Commands;
    using Melmedex.Study.Tasks.Logic.ProjectSchematicIntegration;

    /// <summary>
    /// Dynamic command class for updating a geometry import source.
    /// </summary>
    public class UpdateGeometryImportSourceFromCADDynamicCommand : DynamicCommand, IMayBeCalledAsPartOfTaskUpdate
    {
        /// <summary>
        /// Name of the command.
        /// </summary>
        public const string Name = "UpdateGeometryImportSourceFromCAD";

        /// <summary>
        /// This task is part of a task update operation triggered by project schematic.
        /// </summary>
        private bool _partOfTaskUpdate = false;

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateGeometryImportSourceFromCADDynamicCommand"/> class.
        /// </summary>
        public UpdateGeometryImportSourceFromCADDynamicCommand()
        {
            LocalizedName = Message.Format("Update Geometry Import Source From CAD");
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
            // Call before Execute. The flag skips both the preceding-task refresh and the later
            // bring-up-to-date step.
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

            // Progress and cancellation are always reported as supported; the file definition that
            // is looked up does not change the result.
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
                TaskProjectSchematicCommandHelperLogic.RefreshTask(context, new NullProgressMonitor(), task.GetDataReference());
            }

            // Fails with a message the user can read if preceding tasks still block generating
            // this object, before any lock is taken.
            if (!TaskProjectSchematicHelper.CanGenerateIndividualObjectInTask(task.Container))
            {
                throw new UserReadableFailureException(
                    Message.Format(
                        "{0} cannot be updated. Update the preceding task(s) before updating the import source.",
                        importSource.DisplayText));
            }

            // The write lock is taken only if not already held, because the command itself is
            // created with CallWithWriteLock off.
            using (ContainerLockHelper.TakeWriteLockIfNecessary(DataContainerHelper.GetASimDataContainer().ContainerReference))
            {
                // Only geometry import sources pull values from the source system; other import
                // source kinds are left as they are.
                if (importSource is GeometryImportSource geometryImportSource)
                {
                    ImportUpdate.UpdateGeometryImportSourceFromCAD(geometryImportSource, context, this);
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
                var importSource = DynamicCommandContext.GetObject<ImportSource>();
                // The import source may have no container by the time this runs, so the task is
                // only brought up to date while the source still has a container.
                if (importSource.Container != null)
                {
                    TaskProjectSchematicStateHelper.Instance.BringTaskUpToDate(importSource.GetTaskThatContainsUserObject());
                }
            }

            // Reset on every run, so the next direct call is treated as a user call that refreshes
            // tasks again; it must follow the check above.
            _partOfTaskUpdate = false; // reset this flag after command execution

            base.PostExecute(context);
        }

        /// <inheritdoc />
        public override void ExtendCommandSpec(CommandSpec commandSpec)
        {
            base.ExtendCommandSpec(commandSpec);
            commandSpec.AddDataEntityBinding(
                Study.PluginName,
                typeof(GeometryImportSource).Name,
                CommandName);

            commandSpec.DocumentationDetails = "Updates a specific Geometry Import Source from the source CAD system.  Parameter values associated with the import source are synchronized with the current values defined in the source CAD system.";
        }

        /// <inheritdoc />
        public override IEnumerable<string> GetFilesThatAreGoingToBeModified()
        {
            // all files in the workbench container and its subdirectories could get updated
            return FileBackupHelper.GetFilesToBackup(DynamicCommandContext.ContainerReference);
        }
    }
}
