// Stand-in for the host platform: reference frames and their stacked transforms.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Melmedex.Study.Core.Common.ReferenceFrames.StackedTransforms;
using Melmedex.Study.Core.Objects;

namespace Melmedex.Study.Core.Common.ReferenceFrames.StackedTransforms
{
    public enum TransformType
    {
        Translation,
        Rotation,
        Scaling,
    }

    /// <summary>One transform of a frame's stack: a move along X, a turn about Z (radians) or a uniform scale.</summary>
    public class StackedTransform
    {
        public StackedTransform(TransformType type, string name)
        {
            Type = type;
            Name = name;
            Value = type == TransformType.Scaling ? 1 : 0;
        }

        public TransformType Type { get; }

        public string Name { get; }

        public float Value { get; set; }

        public Matrix4x4 Matrix =>
            Type == TransformType.Translation ? Matrix4x4.CreateTranslation(Value, 0, 0)
            : Type == TransformType.Rotation ? Matrix4x4.CreateRotationZ(Value)
            : Matrix4x4.CreateScale(Value);
    }
}

namespace Melmedex.Study.Core.Common.ReferenceFrames
{
    public class ReferenceFrame : UserObject
    {
        private readonly List<StackedTransform> _stack = new List<StackedTransform>();

        public IReadOnlyList<StackedTransform> StackedTransforms => _stack;

        public Matrix4x4 ConfigurationTransform { get; private set; } = Matrix4x4.Identity;

        /// <summary>Pushes a transform of the type with a name unique in the frame; null for a value that is no transform type.</summary>
        public StackedTransform AddStackedTransform(TransformType type)
        {
            if (!Enum.IsDefined(typeof(TransformType), type))
            {
                return null;
            }

            var number = 1;
            while (_stack.Any(t => t.Name == $"{type} {number}"))
            {
                number++;
            }

            var transform = new StackedTransform(type, $"{type} {number}");
            _stack.Add(transform);
            return transform;
        }

        public bool RemoveStackedTransform(string name) => _stack.RemoveAll(t => t.Name == name) > 0;

        /// <summary>Composes the stack in order, the first transform applied first.</summary>
        public void UpdateConfigurationTransform() =>
            ConfigurationTransform = _stack.Aggregate(Matrix4x4.Identity, (matrix, t) => matrix * t.Matrix);
    }
}
