using System;
using Melmedex.Core.Commands;
using Melmedex.Core.DataSpecs;
using Melmedex.Core.Locale;
using Melmedex.Study.Core.Common.Referencing;
using Melmedex.Study.Core.Common.ReferenceFrames;
using Melmedex.Study.Core.DynamicCommands;
using Melmedex.Study.Core.Objects;
using Melmedex.Utilities.Collections;

namespace Melmedex.Study.Commands.Services.Dynamic.ReferenceFrames
{
    /// <summary>
    /// Removes the stacked transform named in TransformName from the selected reference frame.
    /// </summary>
    public class RemoveStackedTransformDynamicCommand : DynamicCommand
    {
        /// <summary>
        /// Name of the transform to remove.
        /// </summary>
        public static readonly string TranformNameParameterName = "Name";

        /// <summary>
        ///     Name passed to the new command via RPC.
        /// </summary>
        public static readonly string RemoveStackedTransformCommandName = "RemoveStackedTransform";

        /// <summary>
        ///     Name displayed to the user.
        /// </summary>
        public static readonly string RemoveStackedTransformLocalizedName = "Remove";

        private string _transformName;
        
        public RemoveStackedTransformDynamicCommand()
        {
            CommandName = RemoveStackedTransformCommandName;
            LocalizedName = RemoveStackedTransformLocalizedName.Format();
            UseSingleDataReferenceOutput = false;
        }

        public string TransformName
        { 
            get => _transformName;
            set => _transformName = value;
        }

        /// <inheritdoc/>
        public override string EventName
        {
            get
            {
                return typeof(RemoveStackedTransformDynamicCommand).Name;
            }
        }

        /// <summary>
        ///     True if visible.
        /// </summary>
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
            // Name is a required string member.
            commandSpec.AddMember(TranformNameParameterName, new StringSpec{IsOptional = false});
            commandSpec.AddDataEntityBinding("Melmedex.Study.Addin.Addin:Study", typeof(ReferenceFrame).Name, CommandName);
        }

        /// <summary>
        /// Execute the command.
        /// </summary>
        /// <param name="context">The current context.</param>
        public override void Execute(IFullContext context)
        {
            var referenceFrame = DynamicCommandContext.GetObject<ReferenceFrame>();
            if (referenceFrame == null)
            {
                throw new UserReadableFailureException("Could not remove transform from reference frame.".Format());
            }

            // A false result means no transform was removed, and the error names the value that
            // was requested.
            if (!referenceFrame.RemoveStackedTransform(TransformName))
            {
                throw new UserReadableFailureException("{0} is not a valid transform to remove.".Format(TransformName));
            }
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
                // A missing key throws, which is rethrown as a user-readable error. Any value is
                // converted to its string form.
                TransformName = parameters[TranformNameParameterName].ToString();
            }
            catch (Exception e)
            {
                throw new UserReadableFailureException("Error processing TransformName parameter.".Format(), e);
            }
        }
    }
}
