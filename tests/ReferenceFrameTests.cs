/*
 * Tests the dynamic commands that add and remove stacked transforms on a reference frame. They
 * cover how transforms are named per type, the recomputed configuration transform, the registered
 * spec, and the user-readable failures along with their inner exceptions. Commands run with a null
 * study context, and parameters are passed as name-value pairs.
 */
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Melmedex.Core.Commands;
using Melmedex.Core.DataSpecs;
using Melmedex.Study.Commands.Services.Dynamic.ReferenceFrames;
using Melmedex.Study.Core.Common.ReferenceFrames;
using Melmedex.Study.Core.Common.ReferenceFrames.StackedTransforms;
using Melmedex.Study.Core.Objects;
using Xunit;

namespace Melmedex.Study.Commands.Tests
{
    public class ReferenceFrameTests
    {
        [Fact]
        public void AddStackedTransformPushesTransformsAndUpdatesConfiguration()
        {
            var frame = new ReferenceFrame();
            // The frame starts with a translation of value 2, which only shows up in
            // `ConfigurationTransform` once the command recomputes it.
            frame.AddStackedTransform(TransformType.Translation).Value = 2;

            Host.Run(new AddStackedTransformDynamicCommand(), frame, null, ("Type", TransformType.Rotation));
            Host.Run(new AddStackedTransformDynamicCommand(), frame, null, ("Type", TransformType.Rotation));

            // Names are numbered per transform type, so the second rotation becomes "Rotation 2"
            // while the translation stays "Translation 1".
            Assert.Equal(new[] { "Translation 1", "Rotation 1", "Rotation 2" }, frame.StackedTransforms.Select(t => t.Name));
            Assert.Equal(TransformType.Rotation, frame.StackedTransforms[2].Type);
            // The two newly added rotations leave the matrix equal to a translation of 2 along X
            // alone.
            Assert.Equal(Matrix4x4.CreateTranslation(2, 0, 0), frame.ConfigurationTransform);
        }

        [Fact]
        public void AddStackedTransformShowsOnFramesAndDeclaresItsType()
        {
            var command = new AddStackedTransformDynamicCommand();
            var spec = Host.Register(command);

            Assert.True(command.Visible(new ReferenceFrame(), null));
            Assert.False(command.Visible(new UserObject(), null));
            // The Type parameter is declared as a required enum spec.
            Assert.False(Assert.IsType<EnumSpec<TransformType>>(spec.GetMember("Type")).IsOptional);
            var binding = Assert.Single(spec.DataEntityBindings);
            // The single binding pairs the ReferenceFrame entity with the AddStackedTransform
            // command name.
            Assert.Equal(("ReferenceFrame", "AddStackedTransform"), (binding.EntityType, binding.Command));
        }

        [Fact]
        public void AddStackedTransformRejectsBadTypesAndOtherObjects()
        {
            // A missing Type surfaces as a KeyNotFoundException inside the failure.
            var missing = Assert.Throws<UserReadableFailureException>(() => Host.Run(new AddStackedTransformDynamicCommand(), new ReferenceFrame()));
            var notAType = Assert.Throws<UserReadableFailureException>(() =>
                Host.Run(new AddStackedTransformDynamicCommand(), new ReferenceFrame(), null, ("Type", "Rotation")));
            var notAFrame = Assert.Throws<UserReadableFailureException>(() =>
                Host.Run(new AddStackedTransformDynamicCommand(), new UserObject(), null, ("Type", TransformType.Scaling)));

            Assert.Equal("Error processing Type parameter of the new transform.", missing.Message);
            Assert.IsType<KeyNotFoundException>(missing.InnerException);
            Assert.Equal("Error processing Type parameter of the new transform.", notAType.Message);
            Assert.IsType<System.InvalidCastException>(notAType.InnerException);
            Assert.Equal("Could not add transform to reference frame.", notAFrame.Message);
        }

        [Fact]
        public void RemoveStackedTransformRemovesTheNamedTransform()
        {
            var frame = new ReferenceFrame();
            frame.AddStackedTransform(TransformType.Translation).Value = 2;
            frame.AddStackedTransform(TransformType.Scaling).Value = 3;
            // The transform is recomputed explicitly so that the starting matrix combines both
            // transforms before the removal.
            frame.UpdateConfigurationTransform();

            Host.Run(new RemoveStackedTransformDynamicCommand(), frame, null, ("Name", "Translation 1"));

            Assert.Equal("Scaling 1", Assert.Single(frame.StackedTransforms).Name);
            // After removing the translation, only the scale of 3 remains in the recomputed
            // matrix.
            Assert.Equal(Matrix4x4.CreateScale(3), frame.ConfigurationTransform);
        }

        [Fact]
        public void RemoveStackedTransformReportsUnknownNamesMissingNamesAndOtherObjects()
        {
            // Each failure case has its own message: an unknown name, a missing Name parameter
            // (reported as TransformName), and a target that is not a frame.
            var unknown = Assert.Throws<UserReadableFailureException>(() =>
                Host.Run(new RemoveStackedTransformDynamicCommand(), new ReferenceFrame(), null, ("Name", "Rotation 7")));
            var missing = Assert.Throws<UserReadableFailureException>(() => Host.Run(new RemoveStackedTransformDynamicCommand(), new ReferenceFrame()));
            var notAFrame = Assert.Throws<UserReadableFailureException>(() =>
                Host.Run(new RemoveStackedTransformDynamicCommand(), new UserObject(), null, ("Name", "Rotation 1")));

            Assert.Equal("Rotation 7 is not a valid transform to remove.", unknown.Message);
            Assert.Equal("Error processing TransformName parameter.", missing.Message);
            Assert.Equal("Could not remove transform from reference frame.", notAFrame.Message);
        }
    }
}
