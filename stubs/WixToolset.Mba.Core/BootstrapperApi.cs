// Stand-in for the WiX v4 managed bootstrapper API (package WixToolset.Mba.Core, not served on
// NuGet). Holds only the types, members, events and enum values that MelnoNia.Bundle.BA uses,
// plus the internal hooks through which StandInEngine drives the BA. Not the real library.
using System;

namespace WixToolset.Mba.Core
{
    /// <summary>Action the bundle is asked to perform.</summary>
    public enum LaunchAction { Install, Uninstall, Repair }

    /// <summary>How much UI the bundle may show.</summary>
    public enum Display { Unknown, None, Passive, Embedded, Full }

    /// <summary>State of a package found by detection.</summary>
    public enum PackageState { Absent, Present }

    /// <summary>How a bundle found on the machine relates to this one.</summary>
    public enum RelationType { None, Upgrade }

    /// <summary>The BA's answer to an engine callback.</summary>
    public enum Result { None, Abort }

    /// <summary>Names the factory that the engine creates to load the BA from its assembly.</summary>
    [AttributeUsage(AttributeTargets.Assembly)]
    public sealed class BootstrapperApplicationFactoryAttribute : Attribute
    {
        public BootstrapperApplicationFactoryAttribute(Type bootstrapperApplicationFactoryType)
        {
            BootstrapperApplicationFactoryType = bootstrapperApplicationFactoryType;
        }

        public Type BootstrapperApplicationFactoryType { get; }
    }

    /// <summary>Engine services the BA calls.</summary>
    public interface IEngine
    {
        void Detect(IntPtr hwndParent);
        void Plan(LaunchAction action);
        void Apply(IntPtr hwndParent);
        void Quit(int exitCode);
        string FormatString(string format);
        /// <summary>Throws when the variable does not exist.</summary>
        string GetVariableString(string name);
        void SetVariableString(string name, string value, bool formatted);
        void SetVariableNumeric(string name, long value);
    }

    /// <summary>The command line the bundle was started with.</summary>
    public interface IBootstrapperCommand
    {
        LaunchAction Action { get; }
        Display Display { get; }
    }

    /// <summary>A bootstrapper application as the engine sees it.</summary>
    public interface IBootstrapperApplication
    {
    }

    /// <summary>Creates the BA; the engine finds the derived type through the assembly attribute.</summary>
    public abstract class BaseBootstrapperApplicationFactory
    {
        protected abstract IBootstrapperApplication Create(IEngine engine, IBootstrapperCommand bootstrapperCommand);

        internal IBootstrapperApplication CreateInternal(IEngine engine, IBootstrapperCommand command) => Create(engine, command);
    }

    /// <summary>Base of a managed BA: the engine calls Run once and raises the events below.</summary>
    public abstract class BootstrapperApplication : IBootstrapperApplication
    {
        protected BootstrapperApplication(IEngine engine)
        {
        }

        public event EventHandler<DetectRelatedBundleEventArgs> DetectRelatedBundle;
        public event EventHandler<DetectPackageCompleteEventArgs> DetectPackageComplete;
        public event EventHandler<DetectCompleteEventArgs> DetectComplete;
        public event EventHandler<PlanCompleteEventArgs> PlanComplete;
        public event EventHandler<ApplyBeginEventArgs> ApplyBegin;
        public event EventHandler<CacheAcquireProgressEventArgs> CacheAcquireProgress;
        public event EventHandler<ExecuteProgressEventArgs> ExecuteProgress;
        public event EventHandler<ErrorEventArgs> Error;
        public event EventHandler<ApplyCompleteEventArgs> ApplyComplete;

        protected abstract void Run();

        internal void RunInternal() => Run();

        internal void Raise(EventArgs e)
        {
            switch (e)
            {
                case DetectRelatedBundleEventArgs a: DetectRelatedBundle?.Invoke(this, a); break;
                case DetectPackageCompleteEventArgs a: DetectPackageComplete?.Invoke(this, a); break;
                case DetectCompleteEventArgs a: DetectComplete?.Invoke(this, a); break;
                case PlanCompleteEventArgs a: PlanComplete?.Invoke(this, a); break;
                case ApplyBeginEventArgs a: ApplyBegin?.Invoke(this, a); break;
                case CacheAcquireProgressEventArgs a: CacheAcquireProgress?.Invoke(this, a); break;
                case ExecuteProgressEventArgs a: ExecuteProgress?.Invoke(this, a); break;
                case ApplyCompleteEventArgs a: ApplyComplete?.Invoke(this, a); break;
            }
        }
    }

    public sealed class DetectRelatedBundleEventArgs : EventArgs
    {
        internal DetectRelatedBundleEventArgs(RelationType relationType, string version)
        {
            RelationType = relationType;
            Version = version;
        }

        public RelationType RelationType { get; }
        public string Version { get; }
    }

    public sealed class DetectPackageCompleteEventArgs : EventArgs
    {
        internal DetectPackageCompleteEventArgs(string packageId, PackageState state)
        {
            PackageId = packageId;
            State = state;
        }

        public string PackageId { get; }
        public PackageState State { get; }
    }

    public sealed class DetectCompleteEventArgs : EventArgs
    {
        internal DetectCompleteEventArgs() { }
    }

    public sealed class PlanCompleteEventArgs : EventArgs
    {
        internal PlanCompleteEventArgs(int status) { Status = status; }

        /// <summary>HRESULT; negative means failure.</summary>
        public int Status { get; }
    }

    public sealed class ApplyBeginEventArgs : EventArgs
    {
        internal ApplyBeginEventArgs() { }
    }

    public sealed class CacheAcquireProgressEventArgs : EventArgs
    {
        internal CacheAcquireProgressEventArgs(int overallPercentage) { OverallPercentage = overallPercentage; }

        public int OverallPercentage { get; }
    }

    public sealed class ExecuteProgressEventArgs : EventArgs
    {
        internal ExecuteProgressEventArgs(int overallPercentage) { OverallPercentage = overallPercentage; }

        public int OverallPercentage { get; }
    }

    /// <summary>Raised for a failed package; StandInEngine installs nothing and never raises it.</summary>
    public sealed class ErrorEventArgs : EventArgs
    {
        public int ErrorCode { get; }
        public string ErrorMessage { get; }
        /// <summary>Set by the BA; Abort stops the operation.</summary>
        public Result Result { get; set; }
    }

    public sealed class ApplyCompleteEventArgs : EventArgs
    {
        internal ApplyCompleteEventArgs(int status) { Status = status; }

        /// <summary>HRESULT; negative means failure.</summary>
        public int Status { get; }
    }
}
