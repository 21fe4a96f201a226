using System;
using System.Linq;
using Rhino.Commands;
using Rhino.PlugIns;
using Xunit;

namespace Welrolor.Tests.Plugin
{
    /// <summary>The plug-in loads through OnLoad and registers every command.</summary>
    [Collection(PluginHost.Collection)]
    public class LoadTests
    {
        [Fact]
        public void LoadsAndRegistersEveryCommand() => PluginHost.Job(() =>
        {
            Assert.Equal(LoadReturnCode.Success, PluginHost.LoadCode);
            Assert.True(ShapePlugin.LicenseCheck);
            Assert.DoesNotContain("[Welrolor OnLoad]", PluginHost.LoadOutput);

            // Names read without running a constructor: a command's constructor makes itself the
            // plug-in's current Instance, which must stay the one the host registered.
            var commands = typeof(ShapePlugin).Assembly.GetTypes()
                .Where(t => !t.IsAbstract && typeof(Command).IsAssignableFrom(t))
                .Select(t => ((Command)System.Runtime.Serialization.FormatterServices.GetUninitializedObject(t)).EnglishName)
                .ToList();
            Assert.Equal(30, commands.Count);
            Assert.Contains("Welrolor_OpenWelrolorPanel", commands);
            foreach (var name in commands)
                Assert.True(Command.LookupCommandId(name, true) != Guid.Empty, name + " is not registered");
            Assert.NotNull(Rhino.PlugIns.PlugIn.Find(typeof(ShapePlugin).Assembly));
        });
    }
}
