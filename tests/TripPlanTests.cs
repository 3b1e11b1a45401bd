/*
 * Checks that builder stage cards split each stage's delta-v over the trip plan's legs, showing a
 * coloured amount and burn time for each part, for the default trip, a new target and an empty
 * plan.
 */
using System;
using System.Collections.Generic;
using KSP.Game;
using KSP.Sim.DeltaV;
using Xunit;

namespace StageInfoMod.Tests
{
    public class TripPlanTests : HostTests
    {
        public TripPlanTests(HostFixture fixture) : base(fixture) { }

        // Stage 1 and stage 3 with these delta-v, each burning for 100 s on an engine whose Isp is 300 s
        // at any pressure, and an empty stage 2
        private static List<DeltaVStageInfo> Vessel(double first, double third)
        {
            var stages = new List<DeltaVStageInfo>();
            foreach (var deltaV in new[] { first, 0.0, third })
            {
                // The rocket equation gives the end mass from the start mass of 10, so a delta-v
                // of 0 leaves 10 and stage 2 burns nothing.
                var endMass = 10.0 / Math.Exp(deltaV / (300.0 * DeltaVStageInfo.G0));
                // A mass flow of (10 - endMass) / 100 makes the burn last 100 s.
                stages.Add(new DeltaVStageInfo(10.0, endMass, new EngineData((float)((10.0 - endMass) / 100.0), new FloatCurve((0f, 300f)))));
            }
            return stages;
        }

        [Fact]
        public void Cards_colour_completed_partial_failed_and_spare_delta_v()
        {
            // 4,500 m/s for a trip of 3,400 + 860 + 310
            Enter(GameState.VehicleAssemblyBuilder, Vessel(2000.0, 2500.0));
            Assert.Equal("<color=#E0A400>2,000</color> (1m 40s)", host.Builder.DeltaV(1));
            Assert.Equal("", host.Builder.DeltaV(2));
            // Parts are listed last leg first: 1,400 finishes the 3,400 leg, 860 covers the next,
            // and only 240 of 310 remains.
            Assert.Equal("<color=#E04949>240</color> (10s)<br><color=#0DBE2A>860</color> (34s)<br><color=#0DBE2A>1,400</color> (56s)", host.Builder.DeltaV(3));

            Enter(GameState.VehicleAssemblyBuilder, Vessel(2000.0, 3000.0));
            // 3,000 - 1,400 - 860 - 310 leaves 430 beyond the trip.
            Assert.Equal("<color=#49ABE0>430</color> (14s)<br><color=#0DBE2A>310</color> (10s)<br><color=#0DBE2A>860</color> (29s)<br><color=#0DBE2A>1,400</color> (47s)", host.Builder.DeltaV(3));
        }

        [Fact]
        public void A_new_target_splits_the_stages_again()
        {
            Enter(GameState.VehicleAssemblyBuilder, Vessel(2000.0, 3000.0));
            host.Plan("Minmus", ("Kerbin Low Orbit", 3400.0), ("Minmus Low Orbit", 1100.0));
            host.Frames();

            // 3,000 - 1,400 - 1,100 leaves 500.
            Assert.Equal("<color=#49ABE0>500</color> (17s)<br><color=#0DBE2A>1,100</color> (37s)<br><color=#0DBE2A>1,400</color> (47s)", host.Builder.DeltaV(3));
        }

        [Fact]
        public void Without_legs_the_plan_is_the_home_worlds_low_orbit()
        {
            Enter(GameState.VehicleAssemblyBuilder, Vessel(2000.0, 2500.0));
            host.Plan("");
            host.Frames();

            // Only the 3,400 leg remains, so 2,500 - 1,400 leaves 1,100.
            Assert.Equal("<color=#49ABE0>1,100</color> (44s)<br><color=#0DBE2A>1,400</color> (56s)", host.Builder.DeltaV(3));
            Assert.Equal("Kerbin", host.Game.TripPlanner.TargetCelestialBodyName);
        }
    }
}
