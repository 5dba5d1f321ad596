/*
 * Lets the user browse for a geometry import file and stores the chosen path on a Modeling task.
 * Visible accepts either an import source or a Modeling that holds one, and copies that source's
 * FileFilter into Extensions before answering true. Execute does not use the object passed to
 * Visible: it resolves the Modeling from DynamicCommandContext and writes FilePath into that
 * Modeling's import source. ExtendCommandSpec ties the command spec to the Modeling data entity by
 * its type name.
 */
using Melmedex.Core.Commands;
using Melmedex.Core.DataSpecs;
using Melmedex.Core.Locale;
using Melmedex.Study.Core.DynamicCommands;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Services.Controls.Modeling;
using Melmedex.Study.Core.Common.Referencing;
using Melmedex.Study.Core.Common.Import;

namespace Melmedex.Study.Commands.Services.Dynamic.Modeling
{
    using Modeling = Melmedex.Study.Services.Controls.Modeling.Modeling;

    ///<summary> A dynamic command class for selecting a file path property. </summary>
    public class ChooseGeometryImportDynamicCommand : SingleSelectInteractiveFileDynamicCommand
    {
        ///<summary> The name of the command. </summary>
        public const string Name = "ChooseGeometryImport";

        ///<summary> A ChooseGeometryImportDynamicCommand constructor.</summary>
        public ChooseGeometryImportDynamicCommand()
        {
            CommandName = Name;
            LocalizedName = Message.Format("Choose Geometry Import");
            BaseName = "Modeling";
            UseSingleDataReferenceOutput = false;
        }

        /// <inheritdoc />
        public override string EventName => "ModelingPathEvent";

        /// <inheritdoc />
        public override bool SuppressStateProcessing => true;

        /// <inheritdoc />
        public override ExtensibleDynamicCommandCategory DynamicCommandCategory => ExtensibleDynamicCommandCategory.TaskCommands;

        /// <inheritdoc />
        public override string Feature => "ASim.ReleaseOperation";

        /// <inheritdoc />
        public override bool Visible(UserObject userObject, LocationSet currentSelection)
        {
            // The file filter follows the selected import source, or the one the selected Modeling
            // holds, so the dialog lists the formats that source accepts.
            if (userObject is Modeling modeling)
                userObject = modeling.ModelingImportSource;
            // A Modeling whose ModelingImportSource is null fails this pattern, so the command is
            // hidden for it.
            if (userObject is ModelingImportSource importSource)
            {
                // Extensions is overwritten on every Visible call, so it reflects the source most
                // recently checked.
                Extensions = importSource.FileFilter;
                return true;
            }
            return false;
        }
        /// <inheritdoc />
        public override void Execute(IFullContext context)
        {
            Modeling modelingNode = DynamicCommandContext.GetObject<Modeling>();
            if(modelingNode is null)
            {
                return;
            }
            ModelingImportSource modelingImportSource = modelingNode.ModelingImportSource;
            // A null or empty FilePath leaves the existing ImportedFilePath unchanged rather than
            // clearing it.
            if (modelingImportSource is null || string.IsNullOrEmpty(FilePath))
            {
                return;
            }
            modelingImportSource.ImportedFilePath = FilePath;
        }

        public override void ExtendCommandSpec(CommandSpec commandSpec)
        {
            base.ExtendCommandSpec(commandSpec);
            commandSpec.AddDataEntityBinding("Melmedex.Study.Addin.Addin:Study", typeof(Modeling).Name, CommandName);
            commandSpec.DocumentationDetails = "Browses for the geometry import file path and sets it for a Modeling Task.";
        }

        public bool AppliesTo(UserObject userObject)
        {
            return userObject is Modeling;
        }

        /// <summary>
        /// Returns a new instance on each call rather than this one.
        /// </summary>
        public DynamicCommand CreateOperation()
        {
            return new ChooseGeometryImportDynamicCommand();
        }
    }
}
