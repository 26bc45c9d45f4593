// Stand-in for Windows PowerShell's runspace hosting API, which no package registry serves for
// net48: only the members that StartRun_Holder calls. It runs no PowerShell: a pipeline runs the
// commands of the modules that this stand-in holds (AutoSequencer.cs), once they are imported.
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace System.Management.Automation.Runspaces
{
    public class RunspaceConfiguration
    {
        public static RunspaceConfiguration Create()
        {
            return new RunspaceConfiguration();
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(RunspaceConfiguration configuration)
        {
            return new Runspace();
        }
    }

    public class Runspace : IDisposable
    {
        internal readonly HashSet<string> ImportedModules = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        public void Open()
        {
        }

        public Pipeline CreatePipeline()
        {
            return new Pipeline(this);
        }

        /// <summary>
        /// Closes the runspace: the modules imported into it are gone.
        /// </summary>
        public void Dispose()
        {
            ImportedModules.Clear();
        }
    }

    public class RunspaceInvoke
    {
        private readonly Runspace runspace;

        public RunspaceInvoke(Runspace runspace)
        {
            this.runspace = runspace;
        }

        /// <summary>
        /// "Import-Module NAME" marks NAME as imported in the runspace; any other line is accepted
        /// and does nothing.
        /// </summary>
        public Collection<PSObject> Invoke(string script)
        {
            string[] words = script.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 2 && words[0].Equals("Import-Module", StringComparison.OrdinalIgnoreCase))
            {
                runspace.ImportedModules.Add(words[1]);
            }
            return new Collection<PSObject>();
        }
    }

    public class Command
    {
        public readonly string CommandText;
        public readonly Dictionary<string, object> Parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);

        public Command(string command)
        {
            CommandText = command;
        }
    }

    public class Pipeline
    {
        private readonly Runspace runspace;
        public readonly Collection<Command> Commands = new Collection<Command>();
        public readonly PipelineReader<object> Error = new PipelineReader<object>();

        internal Pipeline(Runspace runspace)
        {
            this.runspace = runspace;
        }

        public bool HadErrors { get; private set; }

        /// <summary>
        /// Runs each command by name with its parameters. A command that no imported module holds
        /// throws, as PowerShell does.
        /// </summary>
        public Collection<PSObject> Invoke()
        {
            var output = new Collection<PSObject>();
            foreach (Command command in Commands)
            {
                if (!runspace.ImportedModules.Contains(AutoSequencer.ModuleName)
                    || !command.CommandText.Equals(AutoSequencer.CommandName, StringComparison.OrdinalIgnoreCase))
                {
                    throw new Exception("The term '" + command.CommandText + "' is not recognized as the name of a cmdlet, function, script file, or operable program.");
                }
                AutoSequencer.NewBatchAppVSequencerPackages(command.Parameters, output, Error);
            }
            HadErrors = !Error.EndOfPipeline;
            return output;
        }
    }

    /// <summary>
    /// The error records a pipeline wrote, each read once.
    /// </summary>
    public class PipelineReader<T>
    {
        private readonly Queue<T> records = new Queue<T>();

        public bool EndOfPipeline
        {
            get { return records.Count == 0; }
        }

        public T Read()
        {
            return records.Dequeue();
        }

        internal void Write(T record)
        {
            records.Enqueue(record);
        }
    }
}
