// Stand-in for the host platform: the study's tasks, their containers and their state.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Melmedex.Core.Commands;
using Melmedex.Core.DataModel;
using Melmedex.Core.ProgressMonitoring;
using Melmedex.Study.Core.Contracts.DynamicCommands;
using Melmedex.Study.Core.Objects;
using Melmedex.Study.Queries.Services.Dynamic.Configuration;
using Melmedex.Study.Queries.Tasks;
using Melmedex.Study.Tasks;

namespace Melmedex.Study.Tasks
{
    /// <summary>A task of the study: its own container, an anchor and the tasks before it.</summary>
    public class StudyTask : UserObject
    {
        private readonly List<StudyTask> _following = new List<StudyTask>();

        public StudyTask(UserObject anchor, string folder, IEnumerable<StudyTask> preceding)
        {
            UseOwnContainer(folder);
            Anchor = Add(anchor);
            Preceding = preceding.ToList();
            foreach (var task in Preceding)
            {
                task._following.Add(this);
            }
        }

        public UserObject Anchor { get; }

        public IReadOnlyList<StudyTask> Preceding { get; }

        public IReadOnlyList<StudyTask> Following => _following;

        /// <summary>What the task takes from the tasks before it.</summary>
        public object Input { get; set; }

        public bool IsUpToDate { get; set; }
    }

    /// <summary>The study a command runs in: its tasks and the events its commands publish.</summary>
    public class StudyContext : IFullContext
    {
        public List<StudyTask> Tasks { get; } = new List<StudyTask>();

        public object EventManager { get; } = new EventManager();

        public object AsWriteContext => this;

        public StudyTask AddTask(UserObject anchor, string folder = null, params StudyTask[] preceding)
        {
            var task = new StudyTask(anchor, folder, preceding);
            Tasks.Add(task);
            return task;
        }

        public IDisposable ContainerWriteLock(DataReference containerReference)
        {
            containerReference.TryBind<DataContainer>(out var container);
            return container.TakeWriteLock();
        }
    }

    public class TasksAPI
    {
        public static TasksAPI Instance { get; } = new TasksAPI();

        /// <summary>The input of the task that holds the object.</summary>
        public T GetInput<T>(UserObject userObject) where T : class =>
            (userObject.GetTaskThatContainsUserObject() as StudyTask)?.Input as T;
    }

    public class TaskOutput : UserObject
    {
        public List<object> OutputObjects { get; } = new List<object>();

        public void AddOutputObject(object output) => OutputObjects.Add(output);
    }
}

namespace Melmedex.Study.Queries.Tasks
{
    public static class UserObjectToTaskQueryLogic
    {
        /// <summary>The task whose container holds the object.</summary>
        public static UserObject GetTaskThatContainsUserObject(this UserObject userObject) => userObject.Container?.Owner as StudyTask;
    }
}

namespace Melmedex.Study.Queries.Services.Dynamic.Configuration
{
    /// <summary>Accepts the tasks anchored on a configuration.</summary>
    public class ConfigureTaskVisitor
    {
        public bool Accepts(StudyTask task) => task.Anchor is Melmedex.Study.Services.Controls.Configure.Configuration;
    }
}

namespace Melmedex.Study.Tasks.Logic.Queries
{
    public static class TaskGraphTraversalQueryLogic
    {
        /// <summary>The study's tasks from the leaves back through the tasks before them, those the visitor accepts.</summary>
        public static IEnumerable<UserObject> GetMatchingTasksByTraversingGraphStartingWithLeafTasks(object writeContext, ConfigureTaskVisitor visitor)
        {
            var order = ((StudyContext)writeContext).Tasks.Where(t => t.Following.Count == 0).ToList();
            for (var i = 0; i < order.Count; i++)
            {
                order.AddRange(order[i].Preceding.Where(t => !order.Contains(t)));
            }

            return order.Where(visitor.Accepts).ToList();
        }
    }

    public static class TaskQueryLogic
    {
        public static DataReference GetAnchorObject(UserObject task) => ((StudyTask)task).Anchor.GetDataReference();
    }
}

namespace Melmedex.Study.Tasks.Logic.ProjectSchematicIntegration
{
    public static class TaskProjectSchematicHelper
    {
        /// <summary>True when every task before the container's task is up to date.</summary>
        public static bool CanGenerateIndividualObjectInTask(DataContainer container) =>
            ((StudyTask)container.Owner).Preceding.All(t => t.IsUpToDate);
    }
}

namespace Melmedex.Study.Tasks.Logic.Commands
{
    public static class TaskProjectSchematicCommandHelperLogic
    {
        /// <summary>Brings every task upstream of the referenced task up to date.</summary>
        public static void RefreshTask(IFullContext context, NullProgressMonitor monitor, DataReference taskReference)
        {
            taskReference.TryBind<StudyTask>(out var task);
            foreach (var preceding in task.Preceding)
            {
                RefreshTask(context, monitor, preceding.GetDataReference());
                preceding.IsUpToDate = true;
            }
        }
    }
}

namespace Melmedex.Study.Commands.Tasks.Helpers
{
    public class TaskProjectSchematicStateHelper
    {
        public static TaskProjectSchematicStateHelper Instance { get; } = new TaskProjectSchematicStateHelper();

        public void BringTaskUpToDate(UserObject task) => ((StudyTask)task).IsUpToDate = true;
    }
}

namespace Melmedex.Study.Services.Helpers
{
    public static class FileBackupHelper
    {
        /// <summary>Every file under the container's folder, subfolders included.</summary>
        public static IEnumerable<string> GetFilesToBackup(DataReference containerReference)
        {
            containerReference.TryBind<DataContainer>(out var container);
            return container?.Folder == null
                ? Enumerable.Empty<string>()
                : Directory.GetFiles(container.Folder, "*", SearchOption.AllDirectories);
        }
    }

    public static class DataContainerHelper
    {
        private static readonly DataContainer StudyDataContainer = new DataContainer(null);

        /// <summary>The container of the study's own data.</summary>
        public static DataContainer GetASimDataContainer() => StudyDataContainer;
    }
}

namespace Melmedex.Study.Services.Contracts
{
    public interface IMayBeCalledAsPartOfTaskUpdate
    {
        void SetCommandIsPartOfTaskUpdate();
    }
}
