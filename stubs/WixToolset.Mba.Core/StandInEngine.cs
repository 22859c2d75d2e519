// Stand-in for the Burn engine side (the native host that loads a WiX v4 managed BA). It is not
// an installer: it installs nothing. It keeps the bundle's variables, reports the package states
// and related bundles it is given, and raises the BA's events from its own thread in the order
// Burn does: detect -> plan -> apply -> quit.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Threading;

namespace WixToolset.Mba.Core
{
    public sealed class StandInEngine : IEngine, IBootstrapperCommand
    {
        private readonly Dictionary<string, string> _variables;
        private readonly IDictionary<string, PackageState> _packages;
        private readonly IDictionary<string, RelationType> _relatedBundles;
        private readonly BlockingCollection<Action> _queue = new BlockingCollection<Action>();
        private BootstrapperApplication _ba;

        /// <param name="variables">Bundle variables, e.g. WixBundleVersion.</param>
        /// <param name="packages">Package id and the state detection reports for it.</param>
        /// <param name="relatedBundles">Version of a related bundle on the machine and its relation; may be null.</param>
        public StandInEngine(LaunchAction action, Display display, IDictionary<string, string> variables,
            IDictionary<string, PackageState> packages, IDictionary<string, RelationType> relatedBundles = null)
        {
            Action = action;
            Display = display;
            _variables = new Dictionary<string, string>(variables, StringComparer.OrdinalIgnoreCase);
            _packages = packages;
            _relatedBundles = relatedBundles ?? new Dictionary<string, RelationType>();
        }

        public LaunchAction Action { get; }
        public Display Display { get; }

        /// <summary>Exit code handed to Quit.</summary>
        public int ExitCode { get; private set; }

        /// <summary>
        /// Creates the BA through the factory and runs it on the calling thread (STA for a WPF BA);
        /// returns the exit code the BA passed to Quit.
        /// </summary>
        public int Run(BaseBootstrapperApplicationFactory factory)
        {
            _ba = (BootstrapperApplication)factory.CreateInternal(this, this);
            var worker = new Thread(() => { foreach (var step in _queue.GetConsumingEnumerable()) step(); })
            {
                IsBackground = true,
                Name = "engine"
            };
            worker.Start();
            _ba.RunInternal();
            _queue.CompleteAdding();
            return ExitCode;
        }

        public void Detect(IntPtr hwndParent) => _queue.Add(() =>
        {
            foreach (var related in _relatedBundles)
                _ba.Raise(new DetectRelatedBundleEventArgs(related.Value, related.Key));
            foreach (var package in _packages)
                _ba.Raise(new DetectPackageCompleteEventArgs(package.Key, package.Value));
            _ba.Raise(new DetectCompleteEventArgs());
        });

        public void Plan(LaunchAction action) => _queue.Add(() => _ba.Raise(new PlanCompleteEventArgs(0)));

        public void Apply(IntPtr hwndParent) => _queue.Add(() =>
        {
            _ba.Raise(new ApplyBeginEventArgs());
            for (int p = 0; p <= 100; p += 25)
                _ba.Raise(new CacheAcquireProgressEventArgs(p));
            for (int p = 0; p <= 100; p += 25)
                _ba.Raise(new ExecuteProgressEventArgs(p));
            _ba.Raise(new ApplyCompleteEventArgs(0));
        });

        public void Quit(int exitCode)
        {
            ExitCode = exitCode;
            _queue.CompleteAdding();
        }

        /// <summary>Replaces each [Name] with the variable's value; unknown names become empty.</summary>
        public string FormatString(string format)
        {
            lock (_variables)
                return Regex.Replace(format, @"\[([^\[\]]+)\]",
                    m => _variables.TryGetValue(m.Groups[1].Value, out var v) ? v : "");
        }

        public string GetVariableString(string name)
        {
            lock (_variables)
            {
                if (!_variables.TryGetValue(name, out var value))
                    throw new KeyNotFoundException("Variable not found: " + name);
                return value;
            }
        }

        public void SetVariableString(string name, string value, bool formatted)
        {
            lock (_variables) _variables[name] = value;
        }

        public void SetVariableNumeric(string name, long value)
        {
            lock (_variables) _variables[name] = value.ToString(CultureInfo.InvariantCulture);
        }
    }
}
