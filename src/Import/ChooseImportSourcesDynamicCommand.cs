using Melmedex.Core.Commands;
using Melmedex.Study.Core.Common.Import;
using Melmedex.Study.Core.Contracts.DynamicCommands;
using Melmedex.Study.Core.DynamicCommands;
using Melmedex.Core.Locale;
using System;
using System.Collections.Generic;
using Melmedex.Study.Services.Controls.Import;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.DataSpecs;
using Melmedex.Study.Core.Common.Referencing;
using Melmedex.Study.Core.Common.Solver.ElectroMagnetic.Studies;
using Melmedex.Study.Core.Commands;
using Melmedex.Study.Core.DataModelInformation;
using Melmedex.Study.Core.Helpers;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Services.PhysicsCoupling.SIETImport;
using Melmedex.Study.Core;

namespace Melmedex.Study.Commands.Services.Dynamic.Import
{
    using Import = Melmedex.Study.Services.Controls.Import.Import;

    /// <summary>
    /// A command to process multiple geometry file selection and to create import sources.
    /// </summary>
    public class ChooseImportSourcesDynamicCommand : MultiSelectInteractiveFileDynamicCommand
    {
        /// <summary>
        /// The operation name.
        /// </summary>
        public const string Name = "ChooseImportSources";

        /// <summary>
        /// Constructor.
        /// </summary>
        public ChooseImportSourcesDynamicCommand()
        {
            CommandName = Name;
            LocalizedName = Message.Format("Choose File(s)...");
            BaseName = "Import";
            UseSingleDataReferenceOutput = false;
        }

        public override String EventName
        {
            get { return "GenerateEvent"; }
        }

        public override String Feature
        {
            get { return "ASim.ReleaseOperation"; }
        }

        /// <summary>
        /// Determines if the command will appear in the main ribbon, context menu, or both.
        /// </summary>
        public override ExtensibleDynamicCommandCategory DynamicCommandCategory
        {
            get
            {
                return ExtensibleDynamicCommandCategory.Procedural;
            }
        }

        /// <summary>
        /// Determines the visibility of this command for the creation operation menu masking.
        /// </summary>
        /// <param name="userObject"></param>
        /// <param name="currentSelection"></param>
        /// <returns></returns>
        public override bool Visible(UserObject userObject, LocationSet currentSelection)
        {
            var importTask = userObject as Import;
            if (importTask != null)
            {
                // Use all import file filter when beta pref is set else use just geometry file filter

                Extensions = QueryHelper.AreBetaOptionsEnabled ? ImportFileDefinitionManager.Instance.AllImportsFileFilter : ImportFileDefinitionManager.Instance.GeometryFileFilter;

                return true;
            }

            return false;
        }

        /// <summary>
        /// Overridden to have the context menu item placed at the top level instead of
        /// under the create menu.
        /// </summary>
        /// <returns></returns>
        public override List<string> ContextMenuBasePath()
        {
            return new List<string>();
        }

        /// <summary>
        /// Main command execution routine.
        /// </summary>
        /// <param name="context"></param>
        public override void Execute(IFullContext context)
        {
            DynamicCommandContainer = new DynamicCommandContainer();
            Import importTask = DynamicCommandContext.GetObject<Import>();

            // Each chosen file becomes its own source. A failure on any file throws, and the
            // sources already created for earlier files are not removed here.
            foreach (string filePath in FilePaths)
            {
                var fileDef = ImportFileDefinitionManager.Instance.GetFileDefinitionByFilePath(filePath);
                // A path whose type has no file definition stops the whole run with a translator
                // error.
                if (fileDef == null)
                {
                    throw new Melmedex.Core.Commands.UserReadableFailureException(Message.Format("The CAD translator for this file type was not found."));
                }
                ImportSource importSource;
                var importMode = fileDef.ImportMode;
                // Geometry files give a GeometryImportSource and SIET files an SIETImportSource;
                // any other mode throws.
                if (importMode == ImportMode.Geometry)
                {
                    importSource = CreationFactory.CreateEntity(typeof(GeometryImportSource).Name, importTask) as GeometryImportSource;
                }
                else if (importMode == ImportMode.SIET)
                {
                    importSource = CreationFactory.CreateEntity(typeof(SIETImportSource).Name, importTask) as SIETImportSource;
                }
                else
                {
                    throw new Melmedex.Core.Commands.UserReadableFailureException(Message.Format("Invalid file import mode."));
                }
                importTask.UpdateGeneratedDataState();
                // The path is set after the state update, the reverse of the order used in the
                // single-source command.
                importSource.FilePath = filePath;
                DynamicCommandContainer.CreatedObjects.Add(importSource);
                ImportantObjectEventPublisher.PublishImportantObjectEvent(context.EventManager, importSource.GetDataReference());
            }
        }

        /// <summary>
        /// This method provides the ability to extend the Command Spec generated by the
        /// attribute for this command.
        /// </summary>
        /// <param name="commandSpec"></param>
        public override void ExtendCommandSpec(CommandSpec commandSpec)
        {
            base.ExtendCommandSpec(commandSpec);

            commandSpec.AddDataEntityBinding("Melmedex.Study.Addin.Addin:Study", typeof(Import).Name, CommandName);
            commandSpec.DocumentationDetails = "Multiple selection of import source files.  The file list is processed and import source objects are created within the Import Task.";
        }

        /// <summary>
        /// Determines whether this command applies to the given object.
        /// </summary>
        public bool AppliesTo(UserObject userObject)
        {
            return (userObject is Import);
        }

        /// <summary>
        /// Creates a new instance of this command.
        /// </summary>
        public DynamicCommand CreateOperation()
        {
            return new ChooseImportSourcesDynamicCommand();
        }
    }
}
