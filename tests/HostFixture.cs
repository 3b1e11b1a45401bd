using System;
using System.Collections.Generic;
using System.IO;
using Example;
using KSP.Game;
using KSP.Sim.DeltaV;
using Xunit;

namespace StageInfoMod.Tests
{
    // One host and one plug-in for every test, as the plug-in keeps its state in static fields.
    // A player's settings file sets the TWR colours: red below 0.5, green above 1.0.
    public class HostFixture
    {
        public readonly Host Host;

        public HostFixture()
        {
            var config = Path.Combine(AppContext.BaseDirectory, "BepInEx", "config");
            Directory.CreateDirectory(config);
            File.WriteAllText(Path.Combine(config, "StageInfoKSP2.cfg"), "[TWR]\nGreen Threshold = 1.0\nRed Threshold = 0.5\n");
            Host = new Host();
        }
    }

    [CollectionDefinition("Host")]
    public class HostCollection : ICollectionFixture<HostFixture> { }

    [Collection("Host")]
    public abstract class HostTests
    {
        protected readonly Host host;

        protected HostTests(HostFixture fixture) { host = fixture.Host; }

        // Enters a view with the example's trip, a fresh copy of its vessel (or these stages) and a
        // delta-v calculation for it
        protected void Enter(GameState state, List<DeltaVStageInfo> stages = null)
        {
            host.Plan("Mun", Host.Legs);
            host.Assembly.VesselDeltaV.StageInfo = stages ?? Host.Stages();
            host.Send(state);
            host.SendDeltaV();
            host.Frames();
        }
    }
}
