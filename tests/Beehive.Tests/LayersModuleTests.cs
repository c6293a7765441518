/*
 * Checks that LayersModule.Current is the very instance FrameworkApplication creates from
 * Config.daml's Beehive_Module declaration.
 */
using ArcGIS.Desktop.Framework;
using Xunit;

namespace Beehive.Tests
{
    public class LayersModuleTests
    {
        [Fact]
        public void Current_IsTheModuleConfigDamlDeclares()
        {
            Assert.IsType<LayersModule>(LayersModule.Current);
            Assert.Same(FrameworkApplication.FindModule("Beehive_Module"), LayersModule.Current);
        }
    }
}
