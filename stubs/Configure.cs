// Stand-in for the host platform: the configuration and its configure controls.
using Melmedex.Study.Core.Common.Geometry;
using Melmedex.Study.Core.DynamicCommands;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Core.State;

namespace Melmedex.Study.Services.Controls.Configure
{
    public class Configuration : UserObject
    {
        public bool HasJoinExecuted { get; set; }

        public Model OutputModel { get; set; }

        /// <summary>The models of the configuration's container.</summary>
        public ModelManagement GetModelManagement() => new ModelManagement(Container.GetDataObjectsByType<Model>());
    }

    public class BaseConfigureControl : UserObject
    {
        public int ControlId { get; set; }

        /// <summary>Generates the control, reporting its configuration's output model when asked.</summary>
        public void Execute(DynamicCommandContainer container, bool reportOutputModel)
        {
            GeneratedDataInfo.GeneratedDataState = GeneratedDataState.GeneratedAndUpToDate;
            if (reportOutputModel && GetParentForCurrentPath() is Configuration configuration)
            {
                container.CreatedObjects.Add(configuration.OutputModel);
            }
        }
    }

    public class SuppressControl : BaseConfigureControl
    {
    }

    public class MoveRotateControl : BaseConfigureControl
    {
    }
}
