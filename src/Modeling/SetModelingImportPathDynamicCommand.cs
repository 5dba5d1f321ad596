using Melmedex.Core.Commands;
using Melmedex.Core.DataModel.DataObjects;
using Melmedex.Core.DataSpecs;
using Melmedex.Core.Locale;
using Melmedex.Study.Core.Common.Import;
using Melmedex.Study.Core.Common.Referencing;
using Melmedex.Study.Core.DynamicCommands;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Services.Controls.Modeling;
using Melmedex.Study.Services.Helpers;
using Melmedex.Utilities.Collections;
using System.Collections.Generic;

namespace Melmedex.Study.Commands.Services.Dynamic.Modeling
{
    using Modeling = Melmedex.Study.Services.Controls.Modeling.Modeling;

    ///<summary> A dynamic command class for selecting a file path property. </summary>
    public class SetModelingImportPathDynamicCommand : DynamicCommand
    {
        ///<summary> The name of the command. </summary>
        public static readonly string Name = "SetImportPath";

        /// <summary>
        /// Stays empty unless a "FilePath" parameter is passed as a string; an empty value leaves
        /// the import path unchanged.
        /// </summary>
        string _filePathParameter = "";

        ///<summary> The SetModelingImportPathDynamicCommand constructor. </summary>
        public SetModelingImportPathDynamicCommand()
        {
            CommandName = Name;
            LocalizedName = Message.Format("Set Import Path");
            BaseName = "Modeling";
            // The base write lock is turned off because Execute locks only the Modeling node's own
            // container.
            CallWithWriteLock = false;
            UseSingleDataReferenceOutput = false;
        }

        /// <inheritdoc />
        public override string EventName => "ModelingPathEvent";

        /// <inheritdoc />
        public override string Feature => "ASim.ReleaseOperation";

        /// <inheritdoc />
        public override bool Visible(UserObject userObject, LocationSet currentSelection) => userObject is Modeling;

        /// <inheritdoc />
        public override void Execute(IFullContext context)
        {
            Modeling modelingNode = DynamicCommandContext.GetObject<Modeling>();
            if (modelingNode is null)
            {
                return;
            }
            var containerReference = modelingNode.Container.ContainerReference;
            // The import source is read and written under the container lock, so a concurrent
            // change cannot land between the check and the assignment.
            using (context.ContainerWriteLock(containerReference))
            {
                ModelingImportSource modelingImportSource = modelingNode.ModelingImportSource;
                if (modelingImportSource == null || string.IsNullOrEmpty(_filePathParameter))
                {
                    return;
                }
                modelingImportSource.ImportedFilePath = _filePathParameter;
            }
        }

        /// <inheritdoc />
        public override void ExtendCommandSpec(CommandSpec commandSpec)
        {
            base.ExtendCommandSpec(commandSpec);
            // The "FilePath" member is required, matching the parameter read in
            // ParseAdditonalParameters.
            var filePathSpec = new FilePathSpec() { IsOptional = false };
            commandSpec.AddMember("FilePath", filePathSpec);
            commandSpec.AddDataEntityBinding("Melmedex.Study.Addin.Addin:Study", typeof(Modeling).Name, CommandName);
            commandSpec.DocumentationDetails = "Sets the import file path on a Modeling Task.";
        }

        /// <inheritdoc />
        public override void ParseAdditonalParameters(ReadOnlyDictionary<string, object> parameters)
        {
            base.ParseAdditonalParameters(parameters);
            if (parameters.ContainsKey("FilePath"))
            {
                // A value that is not a string becomes null and is then ignored by the empty check
                // in Execute.
                string filePath = parameters["FilePath"] as string;
                _filePathParameter = filePath;
            }
        }

        /// <summary>
        /// Gets a list of all files that are going to be modified. This can be used to determin whether AIM is going to modify the file(s)
        /// on disk before executing this command.
        /// </summary>
        /// <returns>The list of file(s) that are going to be modified.</returns>
        public override IEnumerable<string> GetFilesThatAreGoingToBeModified() => FileBackupHelper.GetFilesToBackup(DynamicCommandContext.ContainerReference);
    }
}
