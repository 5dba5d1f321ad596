// Stand-in for the host platform: the meshing task's objects, a plain mesher and its state engine.
using System;
using System.Collections.Generic;
using System.Linq;
using Melmedex.Core.Commands;
using Melmedex.Core.Messaging.Commands;
using Melmedex.Core.Messaging.MessageStorage;
using Melmedex.Study.Core;
using Melmedex.Study.Core.Common;
using Melmedex.Study.Core.Common.Geometry;
using Melmedex.Study.Core.Common.Referencing;
using Melmedex.Study.Core.Contracts;
using Melmedex.Study.Core.DynamicCommands;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.ReferenceManager.Contracts.Enums;
using Melmedex.Study.IoC;
using Melmedex.Study.Meshing.AnsMeshingDriver.Contracts;
using Melmedex.Study.Meshing.AnsMeshingDriver.Contracts.Enums;
using Melmedex.Study.Services.Controls.Meshing;
using Melmedex.Study.Tasks;

namespace Melmedex.Study.Meshing.AnsMeshingDriver.Contracts.Enums
{
    public enum MeshingTechnology
    {
        SelectiveMeshing,
        Sweep,
    }

    public enum MeshingProcessState
    {
        Complete,
        MeshingFailed,
    }
}

namespace Melmedex.Study.Meshing.AnsMeshingDriver.Contracts
{
    public interface ISelectiveMeshingDriver
    {
    }

    public interface IMeshingState
    {
        MeshingProcessState GetConfigurationState();
    }

    public interface IAimMeshingStateEngine
    {
        IMeshingState GetMeshingState(object meshingContext);
    }

    /// <summary>The bodies to mesh in one run.</summary>
    public class SelectiveMeshingDriver : ISelectiveMeshingDriver
    {
        public List<Location> Bodies { get; } = new List<Location>();
    }

    public class MeshingState : IMeshingState
    {
        public MeshingState(MeshingProcessState state)
        {
            State = state;
        }

        public MeshingProcessState State { get; }

        public MeshingProcessState GetConfigurationState() => State;
    }

    /// <summary>Remembers how the last run of each meshing context ended.</summary>
    public class MeshingStateEngine : IAimMeshingStateEngine
    {
        private readonly Dictionary<object, MeshingState> _states = new Dictionary<object, MeshingState>();

        public void SetMeshingState(object meshingContext, MeshingProcessState state) => _states[meshingContext] = new MeshingState(state);

        public IMeshingState GetMeshingState(object meshingContext) => _states.TryGetValue(meshingContext, out var state) ? state : null;
    }
}

namespace Melmedex.Study.IoC
{
    /// <summary>Hands out the stand-in mesher driver, new each time, and the one state engine.</summary>
    public class AimDependencyResolver
    {
        private readonly Dictionary<Type, Func<object>> _factories;

        private AimDependencyResolver()
        {
            var stateEngine = new MeshingStateEngine();
            _factories = new Dictionary<Type, Func<object>>
            {
                [typeof(ISelectiveMeshingDriver)] = () => new SelectiveMeshingDriver(),
                [typeof(IAimMeshingStateEngine)] = () => stateEngine,
            };
        }

        public static AimDependencyResolver Resolver { get; } = new AimDependencyResolver();

        public T Resolve<T>() => (T)_factories[typeof(T)]();
    }
}

namespace Melmedex.Study.Services.Controls.Meshing
{
    /// <summary>A mesh: the bodies meshed and their elements.</summary>
    public class Mesh : UserObject
    {
        public Mesh(IEnumerable<Location> bodies, int elementCount)
        {
            Bodies = bodies.ToList();
            ElementCount = elementCount;
        }

        public IReadOnlyList<Location> Bodies { get; }

        public int ElementCount { get; }
    }

    public class MeshOperationsBase : UserObject
    {
    }

    public class Meshing : MeshOperationsBase
    {
        internal readonly List<string> PendingMessages = new List<string>();

        public MeshingTechnology MeshingTechnologyType { get; set; }

        public object MeshingContext { get; } = new object();

        public int ElementsPerBody { get; set; } = 4;

        public Mesh OutputMesh { get; set; }

        public bool CheckMeshingTechnologyContext(MeshingTechnology technology) => MeshingTechnologyType == technology;

        /// <summary>Starts a generation's messages afresh: drops the pending ones and those posted before.</summary>
        public void InitializeMeshingMessageDatabase()
        {
            PendingMessages.Clear();
            ClearMessagesBySourceCommand.InvokeAndWait(null, GetDataReference(), ClearMessagesOption.Input);
        }

        public void PostAllMeshingMessagesForThisTaskGenerate()
        {
            PendingMessages.ForEach(message => PostMessage(ClearMessagesOption.Input, message));
            PendingMessages.Clear();
        }
    }

    public class EntityMesh : UserObject, IWritableLocationClient
    {
        public LocationSet Location { get; set; }

        public IEnumerable<LocationSet> GetLocationSets() => new[] { Location };
    }

    public class MeshDiagnostics : UserObject
    {
        public int BodyCount { get; private set; }

        public int ElementCount { get; private set; }

        /// <summary>Counts the bodies and elements of its parent's mesh: a meshing's output, or the input mesh of a physics definition's task.</summary>
        public void UpdateDiagnostic(object options)
        {
            var parent = GetParentForCurrentPath();
            var mesh = parent is PhysicsDefinition
                ? TasksAPI.Instance.GetInput<Mesh>(parent)
                : (parent as Melmedex.Study.Services.Controls.Meshing.Meshing)?.OutputMesh;
            BodyCount = mesh?.Bodies.Count ?? 0;
            ElementCount = mesh?.ElementCount ?? 0;
        }
    }
}

namespace Melmedex.Study.Services.Common.Meshing
{
    using Meshing = Melmedex.Study.Services.Controls.Meshing.Meshing;

    public static class MeshingDriverHelper
    {
        /// <summary>Readies the driver for a new run.</summary>
        public static void InitializeDriver(ISelectiveMeshingDriver driver, Meshing meshing, Model model) => ((SelectiveMeshingDriver)driver).Bodies.Clear();
    }

    /// <summary>Meshes the driver's bodies: a body with no volume (a face) fails, the others get the anchor's elements per body.</summary>
    public class PartMeshHelper
    {
        private readonly Meshing _meshing;
        private readonly SelectiveMeshingDriver _driver;
        private readonly Action<ProgressEventArgs> _progress;
        private readonly List<Location> _meshed = new List<Location>();

        public PartMeshHelper(Meshing meshing, ISelectiveMeshingDriver driver, Action<ProgressEventArgs> progress)
        {
            _meshing = meshing;
            _driver = (SelectiveMeshingDriver)driver;
            _progress = progress;
        }

        public void RunMesher(Model model)
        {
            _meshed.Clear();
            var bodies = _driver.Bodies;
            for (var i = 0; i < bodies.Count; i++)
            {
                if (bodies[i].Reference.EntityType == EntityType.Face)
                {
                    _meshing.PendingMessages.Add($"Body {bodies[i].Reference.Id} has no volume and could not be meshed.");
                }
                else
                {
                    _meshed.Add(bodies[i]);
                }

                _progress(new ProgressEventArgs(100.0 * (i + 1) / bodies.Count, "Meshing bodies..."));
            }

            var state = _meshed.Count == bodies.Count ? MeshingProcessState.Complete : MeshingProcessState.MeshingFailed;
            ((MeshingStateEngine)AimDependencyResolver.Resolver.Resolve<IAimMeshingStateEngine>()).SetMeshingState(_meshing.MeshingContext, state);
        }

        public void UpdateMeshContainer(Model model) =>
            _meshing.OutputMesh = new Mesh(_meshed, _meshed.Count * _meshing.ElementsPerBody);

        public DynamicCommandContainer UpdateGraphicsContainer(IFullContext context, Mesh mesh)
        {
            var container = new DynamicCommandContainer();
            container.CreatedObjects.Add(mesh);
            return container;
        }
    }
}

namespace Melmedex.Study.Services.Extensions
{
    using Meshing = Melmedex.Study.Services.Controls.Meshing.Meshing;

    public static class ModelOperationExtensions
    {
        /// <summary>Gives the driver the model's bodies selected by the entity meshes, the suppressed ones only when asked.</summary>
        public static void CollectBodiesToMesh(Meshing meshing, ISelectiveMeshingDriver driver, Model model, List<EntityMesh> entityMeshes, bool includeSuppressed)
        {
            var bodies = ((SelectiveMeshingDriver)driver).Bodies;
            foreach (var entityMesh in entityMeshes.Where(m => includeSuppressed || !m.IsSuppressed))
            {
                var locations = entityMesh.Location?.GetLocations(model, RecursionLevel.TopLevel) ?? Enumerable.Empty<Location>();
                bodies.AddRange(locations.Where(l => !bodies.Contains(l)));
            }
        }

        public static void UpdateDiagnostics(Meshing meshing)
        {
            foreach (var diagnostics in meshing.Children.OfType<MeshDiagnostics>())
            {
                diagnostics.UpdateDiagnostic(null);
            }
        }
    }
}

namespace Melmedex.Study.Services.ProxyVisitors
{
    public static class OnMeshChangedProxyNotificationHelpers
    {
        /// <summary>Marks the tasks after the meshing task out of date.</summary>
        public static void HandleNewMeshGenerated(Mesh mesh, UserObject task)
        {
            foreach (var following in ((StudyTask)task).Following)
            {
                following.IsUpToDate = false;
                HandleNewMeshGenerated(mesh, following);
            }
        }
    }
}
