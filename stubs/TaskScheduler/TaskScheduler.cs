// Stand-in for the Windows Task Scheduler and its COM interop, which this machine does not have.
// Tasks are the Task Scheduler's XML task files under %SystemRoot%\System32\Tasks\<folder>\<task>,
// reduced to their Exec actions; only the members that the uninstaller calls are here.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace HP.SupportFramework.ServiceManager.Scheduler
{
    public enum TaskActionType
    {
        Execute = 0
    }

    public enum TaskCreation
    {
        CREATE_OR_UPDATE = 6
    }

    public enum TaskLogonType
    {
        Group = 4
    }

    public interface ITaskFolder
    {
        List<IRegisteredTask> GetTasks(int flags);
        void DeleteTask(string name, int flags);
        IRegisteredTask RegisterTaskDefinition(string path, ITaskDefinition definition, int flags, object userId, object password, TaskLogonType logonType, object sddl);
    }

    public interface IRegisteredTask
    {
        string Name { get; }
        ITaskDefinition Definition { get; }
        void Stop(int flags);
    }

    public interface ITaskDefinition
    {
        ActionCollection Actions { get; }
    }

    public interface IExecAction
    {
        string Id { get; set; }
        string Path { get; set; }
        string Arguments { get; set; }
        string WorkingDirectory { get; set; }
    }

    public class TaskSchedulerClass
    {
        public bool Connected { get; private set; }

        /// <summary>
        /// All arguments are ignored and no connection is made; Connected just turns true, whereas
        /// the Task Scheduler connects to the named or local machine.
        /// </summary>
        public void Connect(object serverName, object user, object domain, object password)
        {
            Connected = true;
        }

        public ITaskFolder GetFolder(string path)
        {
            string folder = Environment.GetEnvironmentVariable("SystemRoot") + "\\System32\\Tasks" + path;
            if (!Directory.Exists(folder))
            {
                throw new FileNotFoundException("The system cannot find the file specified.", path);
            }
            return new TaskFolder(folder);
        }
    }

    public class ActionCollection
    {
        private readonly List<IExecAction> actions = new List<IExecAction>();

        // Task Scheduler collections are 1-based
        public IExecAction this[int index]
        {
            get { return actions[index - 1]; }
        }

        public void Clear()
        {
            actions.Clear();
        }

        /// <summary>
        /// The type is ignored and an exec action is always created, unlike the Task Scheduler,
        /// which creates the kind of action asked for.
        /// </summary>
        public IExecAction Create(TaskActionType type)
        {
            IExecAction action = new ExecAction();
            actions.Add(action);
            return action;
        }

        internal IEnumerable<IExecAction> All
        {
            get { return actions; }
        }
    }

    internal class ExecAction : IExecAction
    {
        public string Id { get; set; }
        public string Path { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
    }

    internal class TaskDefinition : ITaskDefinition
    {
        private static readonly XNamespace ns = "http://schemas.microsoft.com/windows/2004/02/mit/task";

        private readonly ActionCollection actions = new ActionCollection();

        public ActionCollection Actions
        {
            get { return actions; }
        }

        internal static TaskDefinition Load(string file)
        {
            TaskDefinition definition = new TaskDefinition();
            foreach (XElement exec in XDocument.Load(file).Descendants(ns + "Exec"))
            {
                IExecAction action = definition.actions.Create(TaskActionType.Execute);
                action.Id = (string)exec.Attribute("id");
                action.Path = (string)exec.Element(ns + "Command");
                action.Arguments = (string)exec.Element(ns + "Arguments");
                action.WorkingDirectory = (string)exec.Element(ns + "WorkingDirectory");
            }
            return definition;
        }

        internal void Save(string file)
        {
            XElement actionsElement = new XElement(ns + "Actions", new XAttribute("Context", "Author"),
                actions.All.Select(action => new XElement(ns + "Exec",
                    action.Id == null ? null : new XAttribute("id", action.Id),
                    new XElement(ns + "Command", action.Path),
                    action.Arguments == null ? null : new XElement(ns + "Arguments", action.Arguments),
                    action.WorkingDirectory == null ? null : new XElement(ns + "WorkingDirectory", action.WorkingDirectory))));
            // Only the actions are saved, so a task's triggers, principal and settings are lost,
            // unlike a real registration, which keeps the whole definition.
            new XDocument(new XElement(ns + "Task", new XAttribute("version", "1.2"), actionsElement)).Save(file);
        }
    }

    internal class RegisteredTask : IRegisteredTask
    {
        private readonly string file;

        internal RegisteredTask(string file)
        {
            this.file = file;
        }

        public string Name
        {
            get { return System.IO.Path.GetFileName(file); }
        }

        public ITaskDefinition Definition
        {
            get { return TaskDefinition.Load(file); }
        }

        public void Stop(int flags)
        {
            // no task instance runs here, so there is nothing to stop
        }
    }

    internal class TaskFolder : ITaskFolder
    {
        private readonly string folder;

        internal TaskFolder(string folder)
        {
            this.folder = folder;
        }

        public List<IRegisteredTask> GetTasks(int flags)
        {
            return Directory.GetFiles(folder).Select(file => (IRegisteredTask)new RegisteredTask(file)).ToList();
        }

        public void DeleteTask(string name, int flags)
        {
            File.Delete(folder + "\\" + name);
        }

        /// <summary>
        /// Flags, account, password, logon type and security descriptor are ignored here, unlike
        /// the Task Scheduler, which registers the task under them.
        /// </summary>
        public IRegisteredTask RegisterTaskDefinition(string path, ITaskDefinition definition, int flags, object userId, object password, TaskLogonType logonType, object sddl)
        {
            ((TaskDefinition)definition).Save(folder + "\\" + path);
            return new RegisteredTask(folder + "\\" + path);
        }
    }
}
