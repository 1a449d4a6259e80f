// The phone's public face for the program and the tests. Each run of the app's process is loaded in a fresh
// AssemblyLoadContext, as Android starts a new process with fresh statics (a new phone, a crash, a boot); the phone
// inside it (Device) runs the commands, and what survives the process (hardware, alarms, notifications) is handed on.
using System;
using System.IO;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;

namespace Phone
{
    public sealed class PhoneDevice : IDisposable
    {
        readonly string dataDir;
        object inner;

        public PhoneDevice(string dataDir)
        {
            this.dataDir = Path.GetFullPath(dataDir);
            Directory.CreateDirectory(this.dataDir);
            Start(null);
        }

        void Start(string state)
        {
            var process = new ProcessContext(Path.GetDirectoryName(typeof(PhoneDevice).Assembly.Location));
            var type = process.LoadFromAssemblyPath(typeof(PhoneDevice).Assembly.Location).GetType("Phone.Device", true);
            inner = Activator.CreateInstance(type, dataDir, state);
        }

        object Call(string method, params object[] args)
        {
            try
            {
                return inner.GetType().GetMethod(method).Invoke(inner, args);
            }
            catch (TargetInvocationException e)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
        }

        // Runs one command as typed on the phone's standard input; returns what the phone printed.
        public string Command(string line)
        {
            if (inner == null)
                throw new ObjectDisposedException(nameof(PhoneDevice));
            var output = (string)Call("Command", line);
            string state;
            while ((state = (string)Call("Handoff")) != null)
            {
                Call("Dispose");
                Start(state);
                output += (string)Call("Resume");
            }
            return output;
        }

        public void Dispose()
        {
            if (inner != null)
                Call("Dispose");
            inner = null;
        }

        sealed class ProcessContext : AssemblyLoadContext
        {
            readonly string dir;

            internal ProcessContext(string dir) : base("app process")
            {
                this.dir = dir;
            }

            protected override Assembly Load(AssemblyName name)
            {
                var path = Path.Combine(dir, name.Name + ".dll");
                return File.Exists(path) && !name.Name.StartsWith("System.") && !name.Name.StartsWith("Microsoft.") ? LoadFromAssemblyPath(path) : null;
            }
        }
    }
}
