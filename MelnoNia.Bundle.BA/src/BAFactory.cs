using WixToolset.Mba.Core;

[assembly: BootstrapperApplicationFactory(typeof(MelnoNia.Bundle.BA.BAFactory))]

namespace MelnoNia.Bundle.BA
{
    /// <summary>
    /// Factory used by the Burn engine to create the EVBENOR Forge bootstrapper application.
    /// </summary>
    public sealed class BAFactory : BaseBootstrapperApplicationFactory
    {
        /// <summary>
        /// Burn calls this override to get the bootstrapper application; the same engine and
        /// command objects are handed on unchanged to the wizard.
        /// </summary>
        protected override IBootstrapperApplication Create(IEngine engine, IBootstrapperCommand bootstrapperCommand)
        {
            return new MelnoNiaBA(engine, bootstrapperCommand);
        }
    }
}
