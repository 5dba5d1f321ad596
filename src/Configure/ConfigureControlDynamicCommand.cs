/*
 * Adds two commands for a configure control, one to edit it and one to generate its output. Both
 * commands are visible only when the selected object is a BaseConfigureControl whose parent on the
 * current path is a Configuration that has run its join. The edit command finds the control's
 * model, makes the control active there, and marks the control's generated data as invalid. It
 * then synchronizes the output model into a new container and publishes an event for the control.
 * The generate command hands a new container to the control's own Execute method.
 */
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.Locale;
using Melmedex.Study.Core.Common.Geometry.ImportSynchronization;
using Melmedex.Study.Core.Common.Referencing;
using Melmedex.Study.Core.Common.UI;
using Melmedex.Study.Core.Contracts;
using Melmedex.Study.Core.Contracts.DynamicCommands;
using Melmedex.Study.Core.DynamicCommands;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.State;
using Melmedex.Study.Services.Controls.Configure;
using System.Collections.Generic;

namespace Melmedex.Study.Commands.Services.Dynamic.Configure
{
    /// <summary>
    /// Edit operation for the Configure Control.
    /// </summary>
    public class ConfigureEditControlDynamicCommand : DynamicCommand
    {
        /// <summary>
        /// The name used in the system.
        /// </summary>
        public const string Name = "EditConfigureControlCommand";

        /// <summary>
        /// Creates an instance of the ConfigureEditControlDynamicCommand.
        /// </summary>
        public ConfigureEditControlDynamicCommand()
        {
            // CommandName takes the Name constant, and Execute copies it into the container's
            // InternalOperationName.
            CommandName = Name;
            LocalizedName = Message.Format("Edit Control");
            BaseName = Core.DynamicCommands.DynamicCommandName.Configure;
            UseSingleDataReferenceOutput = false;
        }

        /// <inheritdoc/>
        public override string EventName => DynamicCommandEventName.GenerateEvent;

        /// <inheritdoc/>
        public override bool Visible(UserObject userObject, LocationSet currentSelection)
        {
            // The checks run in order: the object must be a configure control, and then its parent
            // for the current path must be a Configuration. If either check fails, the command is
            // hidden.
            if (!(userObject is BaseConfigureControl))
                return false;
            if (!(userObject.GetParentForCurrentPath() is Configuration cfg))
                return false;
            // Even when both type checks pass, the command stays hidden until the configuration
            // reports that its join has executed.
            return cfg.HasJoinExecuted;
        }

        /// <inheritdoc/>
        public override List<string> ContextMenuBasePath()
        {
            // An empty list gives the command no base path in the context menu.
            return new List<string>();
        }

        /// <inheritdoc/>
        public override string Feature => "AIM.ConfigureControl";

        /// <inheritdoc/>
        public override void Execute(IFullContext context)
        {
            var control = DynamicCommandContext.GetObject<BaseConfigureControl>();
            // The parent is read as a Configuration, the same condition that Visible checks before
            // it shows the command.
            Configuration configuration = control.GetParentForCurrentPath() as Configuration;

            // Each run builds a new container, with category Edit and tagged with the command
            // name, to collect what this run produces.
            DynamicCommandContainer = new DynamicCommandContainer();
            DynamicCommandContainer.Category = DynamicCommandCategory.Edit;
            DynamicCommandContainer.InternalOperationName = CommandName;

            // The model configuration is found by the output model's ModelID, and the control is
            // then activated by its own ControlId in that model's control manager.
            var model = configuration.GetModelManagement().GetConfigurationById(configuration.OutputModel.ModelID);
            model.ControlManager.ActivateControlById(control.ControlId);

            // Setting the control's generated data state to Invalid happens before the output
            // model is synchronized.
            control.GeneratedDataInfo.GeneratedDataState = GeneratedDataState.Invalid;

            // Synchronization writes into the same container, and the output model itself is then
            // added to CreatedObjects.
            ModelSynchronizer.Synchronize(configuration.OutputModel, DynamicCommandContainer);
            DynamicCommandContainer.CreatedObjects.Add(configuration.OutputModel);

            // The event is sent last, through the context's event manager, carrying the control's
            // data reference.
            ImportantObjectEventPublisher.PublishImportantObjectEvent(context.EventManager, control.GetDataReference());
        }
    }

    /// <summary>
    /// Generate operation for the Configure Control.
    /// </summary>
    public class GenerateConfigureControlDynamicCommand : DynamicCommand
    {
        /// <summary>
        /// The name used in the system.
        /// </summary>
        public const string Name = "GenerateConfigureControlCommand";

        /// <summary>
        /// Creates an instance of the GenerateConfigureControlDynamicCommand.
        /// </summary>
        public GenerateConfigureControlDynamicCommand()
        {
            CommandName = Name;
            LocalizedName = Message.Format("Generate");
            BaseName = Core.DynamicCommands.DynamicCommandName.Configure;
            UseSingleDataReferenceOutput = false;
        }

        /// <inheritdoc/>
        public override string EventName => DynamicCommandEventName.GenerateEvent;

        /// <inheritdoc/>
        public override string Feature => "ASim.ReleaseOperation";

        /// <inheritdoc/>
        public override bool Visible(UserObject userObject, LocationSet currentSelection)
        {
            // This is the same gating as the edit command: a configure control whose current-path
            // parent is a Configuration with its join executed.
            if (!(userObject is BaseConfigureControl control))
                return false;
            if (!(control.GetParentForCurrentPath() is Configuration cfg))
                return false;
            return cfg.HasJoinExecuted;
        }

        /// <inheritdoc/>
        public override List<string> ContextMenuBasePath()
        {
            return new List<string>();
        }

        /// <inheritdoc/>
        public override void Execute(IFullContext context)
        {
            // The control does the generating itself; this command only supplies a new container
            // tagged with its name, and passes true.
            BaseConfigureControl configureControl = DynamicCommandContext.GetObject<BaseConfigureControl>();

            DynamicCommandContainer = new DynamicCommandContainer();
            DynamicCommandContainer.InternalOperationName = CommandName;

            configureControl.Execute(DynamicCommandContainer, true);
        }

        /// <inheritdoc/>
        public override void ExtendCommandSpec(CommandSpec commandSpec)
        {
            base.ExtendCommandSpec(commandSpec);
            // These bindings register this command name for the SuppressControl and
            // MoveRotateControl entity types under the Study addin identifier.
            commandSpec.AddDataEntityBinding("Melmedex.Study.Addin.Addin:Study", typeof(SuppressControl).Name, CommandName);
            commandSpec.AddDataEntityBinding("Melmedex.Study.Addin.Addin:Study", typeof(MoveRotateControl).Name, CommandName);
            commandSpec.DocumentationDetails = "Generates the output for a specific Configure Control.";
        }
    }

}
