/*
 * Creates a primitive box entity from the current selection, placed under a configuration that has
 * an output model. Execute walks the task graph from its leaf tasks with a ConfigureTaskVisitor
 * and binds each task's anchor object to a Configuration. For the first configuration in traversal
 * order that has an output model and a non-empty selection, it creates the box, stores the
 * selection on the box's constraint extension, and stops. ExtendCommandSpec documents the
 * selection member and binds the command to Configuration.
 */
namespace Melmedex.Study.Commands.Services.Dynamic.Geometry
{
    using Melmedex.Core.Commands;
    using Melmedex.Core.DataSpecs;
    using Melmedex.Core.Locale;
    using Melmedex.Study.Core;
    using Melmedex.Study.Core.Common.Referencing;
    using Melmedex.Study.Core.Common.Specs;
    using Melmedex.Study.Core.DataRepresentation;
    using Melmedex.Study.Core.DynamicCommands;
    using Melmedex.Study.Core.ExtensionMethods;
    using Melmedex.Study.Core.Objects;
    using Melmedex.Study.Queries.Services.Dynamic.Configuration;
    using Melmedex.Study.Services.Controls.Configure;
    using Melmedex.Study.Services.Controls.Geometry;
    using Melmedex.Study.Tasks.Logic.Queries;

    /// <summary>
    /// Insert a primitive box.
    /// </summary>
    public class InsertPrimitiveBox : RequiresLocationSetDynamicCommand
    {
        /// <summary>
        /// Name.
        /// </summary>
        public const string Name = "InsertPrimitiveBox";

        /// <summary>
        /// Initializes a new instance of the <see cref="InsertPrimitiveBox"/> class.
        /// </summary>
        public InsertPrimitiveBox()
        {
            LocalizedName = "Primitive Box From Selected Entities";
            BaseName = "Geometry";

            CommandName = Name;
            JournalVariableName = "model";
            UseSingleDataReferenceOutput = false;
        }

        /// <inheritdoc/>
        public override string EventName => "VirtualTopologyEvent";

        /// <inheritdoc/>
        public override string Feature => "ASim.ReleaseOperation";

        /// <summary>
        /// Determines whether the command is visible.
        /// </summary>
        /// <param name="userObject">User object.</param>
        /// <param name="currentSelection">Current selection.</param>
        /// <returns>True if the command should be visible.</returns>
        public override bool Visible(UserObject userObject, LocationSet currentSelection)
        {
            // The result ignores both the object and the selection, so the command is never shown
            // as visible.
            return false;
        }

        /// <inheritdoc/>
        public override void Execute(IFullContext context)
        {
            // Get the current model - if it exists
            var visitor = new ConfigureTaskVisitor();
            // Tasks arrive in leaf-first traversal order, and that order decides which
            // configuration receives the box.
            var tasks = TaskGraphTraversalQueryLogic.GetMatchingTasksByTraversingGraphStartingWithLeafTasks(CurrentContext.AsWriteContext, visitor);
            foreach (var task in tasks)
            {
                // Get the solver configuration - may not have one yet
                Melmedex.Study.Services.Controls.Configure.Configuration configuration = null;
                Melmedex.Study.Core.Common.Geometry.Model outputModel = null;
                UserObject anchorObject = null;
                // A task is skipped if its anchor does not bind to a Configuration, or if the
                // bound configuration is null or has no output model.
                if (TaskQueryLogic.GetAnchorObject(task).TryBind<Melmedex.Study.Services.Controls.Configure.Configuration>(out configuration))
                {
                    if (configuration != null)
                    {
                        if (configuration.OutputModel != null)
                        {
                            outputModel = configuration.OutputModel;
                            anchorObject = configuration;
                        }
                    }
                }

                // Both values are assigned together, so this passes only for a configuration that
                // has an output model.
                if (anchorObject != null && outputModel != null)
                {
                    var selection = new LocationSet(CurrentSelection, outputModel);
                    // When the location set is empty there is nothing to bound the box, so the
                    // loop moves on to the next task.
                    if (selection.LocationSetCount > 0)
                    {
                        var primitiveBox = CreationFactory.CreateEntity<PrimitiveBox>(anchorObject);
                        var consPb = primitiveBox.GetExtensionByType<PrimitiveBoxConstraint>();
                        // The constraint extension holds the picked entities that define the box
                        // bounds.
                        consPb.EntitiesInSelection = selection;
                        // The reference is created only after the constraint has its selection.
                        primitiveBox.CreateReference();
                        // Returning here means each execution creates at most one box.
                        return;
                    }
                }
            }
        }

        /// <inheritdoc/>
        public override void ExtendCommandSpec(CommandSpec commandSpec)
        {
            base.ExtendCommandSpec(commandSpec);

            // Document the member used to capture the picked entities
            LocationSetSpec locationSetSpec = commandSpec.GetMember(CurrentSelectionJournalName) as LocationSetSpec;
            // Documentation is skipped when the spec has no location-set member under the
            // selection journal name.
            if (locationSetSpec != null)
            {
                locationSetSpec.DocumentationDetails = "Location set used to define the box bounds.";
            }

            // The binding uses Configuration, which is the anchor type that Execute looks for.
            commandSpec.AddDataEntityBinding(Study.PluginName, typeof(Configuration).Name, CommandName);

            commandSpec.DocumentationDetails = "Inserts a primitive axis-alinged box that can be used to define an enclosure.";
        }
    }
}
