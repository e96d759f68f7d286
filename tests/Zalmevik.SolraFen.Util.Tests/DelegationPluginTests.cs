using System.Collections.Generic;
using System.Linq;
using Xunit;
using Zalmevik.SolraFen.Interface;
using Zalmevik.SolraFen.Util.AD.Delegation;

namespace Zalmevik.SolraFen.Util.Tests
{
    /// <summary>
    /// A delegation plugin as an extension assembly holds it; the loader finds it by IPlugin.
    /// </summary>
    public class SampleDelegationPlugin : DelegationPlugin
    {
        public override string Name { get { return "Sample"; } }
        /// <summary>
        /// An empty task list is enough for the loader to take the class as a plugin.
        /// </summary>
        public override ICollection<ITaskUI> GetDelegationTaskUIList() { return new List<ITaskUI>(); }
    }

    /// <summary>
    /// Tests in one xUnit collection run one after another; SettingsTests and WizardTests share
    /// this one.
    /// </summary>
    [Collection("Registry")]
    public class DelegationPluginTests
    {
        [Fact]
        public void LoaderCreatesAndInitializesEachPluginOnce()
        {
            DelegationTasksLoader loader = new DelegationTasksLoader();
            loader.LoadFromAssembly(typeof(SampleDelegationPlugin).Assembly);
            // Loading the same assembly a second time must not add a second plugin.
            loader.LoadFromAssembly(typeof(SampleDelegationPlugin).Assembly);

            IDelegationPlugin plugin = Assert.Single(loader.Plugins);
            Assert.IsType<SampleDelegationPlugin>(plugin);
            // A plugin loaded without a context gets the shared EMPTY context.
            Assert.Same(DelegationPluginContext.EMPTY, plugin.Context);
            Assert.Equal("nismap", loader.PluginDirectory);
        }
    }
}
