using System;
using Melmedex.Core.Commands;
using Melmedex.Core.DataSpecs;
using Melmedex.Core.Locale;
using Melmedex.Study.Core.Common.Referencing;
using Melmedex.Study.Core.Common.ReferenceFrames;
using Melmedex.Study.Core.Common.ReferenceFrames.StackedTransforms;
using Melmedex.Study.Core.DynamicCommands;
using Melmedex.Study.Core.Objects;
using Melmedex.Utilities.Collections;

namespace Melmedex.Study.Commands.Services.Dynamic.ReferenceFrames
{
    /// <summary>
    /// Adds a stacked transform of the type given in TypeToAdd to the selected reference frame,
    /// then refreshes the frame's configuration transform.
    /// </summary>
    public class AddStackedTransformDynamicCommand : DynamicCommand
    {
        /// <summary>
        /// Name encompassing the type of stacked transform to add.
        /// </summary>
        public static readonly string TransformTypeParameterName = "Type";

        /// <summary>
        ///     Name passed to the new command via RPC.
        /// </summary>
        public static readonly string AddStackedTransformCommandName = "AddStackedTransform";

        /// <summary>
        ///     Name displayed to the user.
        /// </summary>
        public static readonly string AddStackedTransformLocalizedName = "Add";

        private TransformType _transformType;

        public AddStackedTransformDynamicCommand()
        {
            CommandName = AddStackedTransformCommandName;
            LocalizedName = AddStackedTransformLocalizedName.Format();
            UseSingleDataReferenceOutput = false;
        }

        /// <summary>
        /// The type of stacked transform to add.
        /// </summary>
        public TransformType TypeToAdd 
        { 
            get => _transformType;
            set => _transformType = value;
        }

        /// <inheritdoc/>
        public override string EventName
        {
            get
            {
                return typeof(AddStackedTransformDynamicCommand).Name;
            }
        }

        public override bool Visible(UserObject userObject, LocationSet currentSelection)
        {
            return userObject is ReferenceFrame;
        }

        /// <summary>
        ///     Extend the command with additional members if it has any. All extention members are required.
        /// </summary>
        /// <param name="commandSpec">The command spec to extend.</param>
        public override void ExtendCommandSpec(CommandSpec commandSpec)
        {
            base.ExtendCommandSpec(commandSpec);
            // Type is a required enum member of the command spec.
            commandSpec.AddMember(TransformTypeParameterName, new EnumSpec<TransformType>() { IsOptional = false });
            commandSpec.AddDataEntityBinding("Melmedex.Study.Addin.Addin:Study", typeof(ReferenceFrame).Name, CommandName);
        }

        /// <summary>
        /// Execute the command.
        /// </summary>
        /// <param name="context">The current context.</param>
        public override void Execute(IFullContext context)
        {
            var referenceFrame = DynamicCommandContext.GetObject<ReferenceFrame>();
            // A missing frame and a null result from AddStackedTransform are both reported as the
            // same failure.
            if (referenceFrame == null || referenceFrame.AddStackedTransform(TypeToAdd) == null)
            {
                throw new UserReadableFailureException("Could not add transform to reference frame.".Format());
            }

            // The configuration transform is refreshed only after a successful add.
            referenceFrame.UpdateConfigurationTransform(); 
        }

        /// <summary>
        ///     Extract additional command parameters from the command.
        /// </summary>
        /// <param name="parameters">Parameters being passed to the command.</param>
        public override void ParseAdditonalParameters(ReadOnlyDictionary<string, object> parameters)
        {
            base.ParseAdditonalParameters(parameters);
            try
            {
                // A missing key, or a value that cannot be cast to TransformType, throws and is
                // rethrown as a user-readable error.
                TypeToAdd = (TransformType) parameters[TransformTypeParameterName];
            }
            catch (Exception e)
            {
                throw new UserReadableFailureException("Error processing Type parameter of the new transform.".Format(), e);
            }
        }
    }
}
