/*
 * Forces a Modeling task's geometry to be resynchronized with its document. The command is visible
 * only when a Modeling is selected. Execute resolves the Modeling from DynamicCommandContext and
 * passes its data reference to ResyncDocument on a ModelingCommandAndQueryAdapter.
 * ExtendCommandSpec binds the command to the Modeling data entity by type name, the same way the
 * geometry import command does.
 */
using Melmedex.Core.Commands;
using Melmedex.Study.Core.DynamicCommands;
using Melmedex.Study.Contracts.Commands.Modeling;
using Melmedex.Study.Services.Controls.Modeling;
using Melmedex.Core.Locale;
using Melmedex.Study.Core.Common.Referencing;
using Melmedex.Study.Core.Objects;

namespace Melmedex.Study.Commands.Services.Dynamic.Modeling
{
    using Modeling = Melmedex.Study.Services.Controls.Modeling.Modeling;

    /// <summary> A dynamic command class for resyncing the geometry with the file specified in the Modeling object. </summary>
    public class ResyncGeometryDynamicCommand : DynamicCommand
    {
        ///<summary> The ResyncGeometryDynamicCommand constructor. </summary>
        public ResyncGeometryDynamicCommand()
        {
            // Name is a static readonly field declared below, but static fields are initialized
            // before any instance constructor runs, so CommandName receives "ResyncGeometry" here.
            CommandName = Name;
            LocalizedName = Message.Format("Resync Geometry");
            BaseName = "Modeling";
            UseSingleDataReferenceOutput = false;
        }

        ///<summary> The name of the command. </summary>
        public static readonly string Name = "ResyncGeometry";

        /// <inheritdoc />
        public override string EventName => "GenerateEvent";

        /// <inheritdoc />
        public override string Feature => "ASim.ReleaseOperation";

        /// <inheritdoc />
        public override bool Visible(UserObject userObject, LocationSet currentSelection) => userObject is Modeling;

        /// <inheritdoc />
        public override void Execute(IFullContext context)
        {
            var modelingNode = DynamicCommandContext.GetObject<Modeling>();
            // Without a Modeling in the context, the command returns without resyncing.
            if(modelingNode is null)
            {
                return;
            }
            // A fresh adapter is created on each execution; nothing is kept between calls.
            var modelingCommandAndQueryAdapter = new ModelingCommandAndQueryAdapter();
            modelingCommandAndQueryAdapter.ResyncDocument(modelingNode.GetDataReference());
        }

        /// <inheritdoc />
        public override void ExtendCommandSpec(CommandSpec commandSpec)
        {
            base.ExtendCommandSpec(commandSpec);
            commandSpec.AddDataEntityBinding("Melmedex.Study.Addin.Addin:Study", typeof(Modeling).Name, CommandName);
            commandSpec.DocumentationDetails = "Forces a resynchronization of the AIM model with the SC document.";
        }
    }
}
