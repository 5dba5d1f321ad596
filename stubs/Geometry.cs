// Stand-in for the host platform: models, their entities, location sets and the primitive box.
using System.Collections.Generic;
using System.Linq;
using Melmedex.Core.DataSpecs;
using Melmedex.Study.Core.Common.Geometry;
using Melmedex.Study.Core.Common.Referencing;
using Melmedex.Study.Core.DynamicCommands;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.ReferenceManager.Contracts;
using Melmedex.Study.Core.ReferenceManager.Contracts.Enums;
using Melmedex.Study.Core.State;

namespace Melmedex.Study.Core.ReferenceManager.Contracts.Enums
{
    public enum EntityType
    {
        Face,
        Entity,
        Volume,
        Primitive,
    }

    public enum AnalyticType
    {
        PointCloud,
        Box,
    }
}

namespace Melmedex.Study.Core.ReferenceManager.Contracts
{
    public interface IReference
    {
        EntityType EntityType { get; }

        ulong Id { get; }
    }

    public interface IWrapAnalyticalReference : IReference
    {
        AnalyticType AnalyticType { get; }

        ulong PrimitiveId { get; }
    }

    public class EntityReference : IReference
    {
        public EntityReference(EntityType entityType, ulong id)
        {
            EntityType = entityType;
            Id = id;
        }

        public EntityType EntityType { get; }

        public ulong Id { get; }
    }

    public class AnalyticalReference : EntityReference, IWrapAnalyticalReference
    {
        public AnalyticalReference(ulong id, AnalyticType analyticType, ulong primitiveId)
            : base(EntityType.Primitive, id)
        {
            AnalyticType = analyticType;
            PrimitiveId = primitiveId;
        }

        public AnalyticType AnalyticType { get; }

        public ulong PrimitiveId { get; }
    }
}

namespace Melmedex.Study.Core.Common.Referencing
{
    /// <summary>An entity of a model.</summary>
    public class Location
    {
        public Location(Model model, IReference reference)
        {
            Model = model;
            Reference = reference;
        }

        public Model Model { get; }

        public IReference Reference { get; }
    }

    public interface IWritableLocationClient
    {
        IEnumerable<LocationSet> GetLocationSets();
    }

    /// <summary>Picked entities, and objects picked as a whole.</summary>
    public class LocationSet
    {
        private readonly List<Location> _locations;

        public LocationSet(IEnumerable<Location> locations, IEnumerable<UserObject> objectSelections = null)
        {
            _locations = locations.ToList();
            ObjectSelections = (objectSelections ?? Enumerable.Empty<UserObject>()).ToList();
        }

        /// <summary>Keeps the locations of the set that belong to the model.</summary>
        public LocationSet(LocationSet set, Model model)
            : this(set.GetLocations(model, RecursionLevel.TopLevel), set.ObjectSelections)
        {
        }

        public int LocationSetCount => _locations.Count;

        public IEnumerable<UserObject> ObjectSelections { get; }

        public IEnumerable<Location> GetLocations(Model model, RecursionLevel recursionLevel) => _locations.Where(l => l.Model == model);

        public bool HasTopologicalSelections() => _locations.Count > 0;

        /// <summary>Whether every location of the model is a volume; bodies and primitives count as volumes when asked.</summary>
        public bool AreAllVolumes(Model model, bool bodiesAreVolumes, bool primitivesAreVolumes) =>
            GetLocations(model, RecursionLevel.TopLevel).All(l =>
                l.Reference.EntityType == EntityType.Volume ||
                (bodiesAreVolumes && l.Reference.EntityType == EntityType.Entity) ||
                (primitivesAreVolumes && l.Reference.EntityType == EntityType.Primitive));
    }

    public static class LocationSetExtensions
    {
        public static bool IsNullOrEmpty(this LocationSet set) => set == null || (set.LocationSetCount == 0 && !set.ObjectSelections.Any());
    }
}

namespace Melmedex.Study.Core.Common.Specs
{
    public class LocationSetSpec : DataSpec
    {
    }
}

namespace Melmedex.Study.Core.Common.Geometry
{
    public class ControlManager
    {
        public int? ActiveControlId { get; private set; }

        public void ActivateControlById(int controlId) => ActiveControlId = controlId;
    }

    /// <summary>The models of a container, found by their ids.</summary>
    public class ModelManagement
    {
        private readonly IEnumerable<Model> _models;

        public ModelManagement(IEnumerable<Model> models)
        {
            _models = models;
        }

        public Model GetConfigurationById(int modelId) => _models.FirstOrDefault(m => m.ModelID == modelId);
    }

    public class Model : UserObject
    {
        private readonly List<Location> _entities = new List<Location>();

        public int ModelID { get; set; }

        public string LengthUnit { get; set; } = "m";

        public ControlManager ControlManager { get; } = new ControlManager();

        public IReadOnlyList<Location> Entities => _entities;

        public string GetLengthUnitString() => LengthUnit;

        /// <summary>Adds an entity with the next free id.</summary>
        public Location AddEntity(EntityType entityType) => AddEntity(new EntityReference(entityType, NextId()));

        public Location AddEntity(IReference reference)
        {
            var location = new Location(this, reference);
            _entities.Add(location);
            return location;
        }

        public ulong NextId() => (ulong)_entities.Count + 1;
    }
}

namespace Melmedex.Study.Core.Common.Geometry.ImportSynchronization
{
    public static class ModelSynchronizer
    {
        public static void Synchronize(Model model, DynamicCommandContainer container)
        {
            model.GeneratedDataInfo.GeneratedDataState = GeneratedDataState.GeneratedAndUpToDate;
            container.ModifiedObjects.Add(model);
        }
    }
}

namespace Melmedex.Study.Services.Controls.Geometry
{
    using Melmedex.Study.Services.Controls.Configure;

    public class PrimitiveBoxConstraint
    {
        public LocationSet EntitiesInSelection { get; set; }
    }

    public class PrimitiveBox : UserObject
    {
        public PrimitiveBox()
        {
            AddExtension(new PrimitiveBoxConstraint());
        }

        /// <summary>Adds the box to its configuration's output model as an entity.</summary>
        public Location CreateReference()
        {
            var model = ((Configuration)Parent).OutputModel;
            var id = model.NextId();
            return model.AddEntity(new AnalyticalReference(id, AnalyticType.Box, id));
        }
    }
}
