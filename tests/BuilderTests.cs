/*
 * Drives the shared host through the builder and map views and checks the text on the stage cards.
 * Enter restores the Mun trip and the three stages before each calculation, so the expected
 * figures follow from the stub engines' curves at Kerbin's 1 atm.
 */
using System.Linq;
using Example;
using KSP.Game;
using KSP.Sim.DeltaV;
using Xunit;

namespace StageInfoMod.Tests
{
    public class BuilderTests : HostTests
    {
        public BuilderTests(HostFixture fixture) : base(fixture) { }

        [Fact]
        public void Builder_cards_show_each_stage_at_its_situation_for_the_launch_assembly_only()
        {
            // Stage 1 at sea level has an Isp of 280 s: 280 × 9.80665 × ln(20/10) ≈ 1,903 m/s,
            // burning for (20 − 10) / 0.1 = 100 s.
            Enter(GameState.VehicleAssemblyBuilder);

            // Both fuelled stages at the home world's sea level, short of the trip
            Assert.Equal("<color=#E0A400>1,903</color> (1m 40s)", host.Builder.DeltaV(1));
            Assert.Equal("", host.Builder.DeltaV(2));
            // Stage 3 gives 85 × 9.80665 × ln(4/2) ≈ 578 m/s over 2 / 0.025 = 80 s, and the total
            // of 2,481 is 1,903 + 578.
            Assert.Equal("<color=#E04949>578</color> (1m 20s)", host.Builder.DeltaV(3));
            Assert.Equal("2,481 m/s", host.Builder.Total.text);

            // The launch assembly is rebuilt upside down, then another assembly is calculated
            host.Assembly.VesselDeltaV.StageInfo = Host.Stages().AsEnumerable().Reverse().ToList();
            // An assembly other than the builder's main one leaves the cards as they were.
            host.SendDeltaV(new VesselDeltaVComponent { Ship = new KSP.OAB.ObjectAssembly() });
            host.Frames();
            Assert.Equal("<color=#E0A400>1,903</color> (1m 40s)", host.Builder.DeltaV(1));

            host.SendDeltaV();
            host.Frames();
            Assert.Equal("<color=#E0A400>578</color> (1m 20s)", host.Builder.DeltaV(1));

            // A calculation before the builder's HUD is there, then one after it
            host.Send(GameState.VehicleAssemblyBuilder);
            host.Builder.Root.SetActive(false);
            host.SendDeltaV();
            host.Frames();
            host.Builder.Root.SetActive(true);
            Enter(GameState.VehicleAssemblyBuilder);
            Assert.Equal("<color=#E0A400>1,903</color> (1m 40s)", host.Builder.DeltaV(1));
        }

        [Fact]
        public void Expand_toggle_redraws_at_once_and_body_buttons_cycle_every_situation()
        {
            Enter(GameState.VehicleAssemblyBuilder);
            // The host is shared across tests, so the toggle is first forced off and the click
            // below turns it on.
            if (host.Builder.Toggle.isOn) host.Builder.Toggle.Click();
            host.Frames();
            host.Builder.Toggle.Click();

            // A thrust of 0.1 × 280 × 9.80665 ≈ 274.6 kN over 20 t and then 10 t gives a TWR of
            // 1.40 → 2.80, both above the fixture's 1.0 green threshold.
            Assert.Equal("        <color=#AAB2CC>Kerbin (ASL)<br>        </color><color=#0DBE2A>1.40</color> → <color=#0DBE2A>2.80</color>", host.Builder.Situation(1));
            Assert.Null(host.Builder.Situation(2));
            Assert.Equal("<color=#E0A400>1,903</color> (1m 40s)", host.Builder.DeltaV(1));

            // Stage 3's next button, then its previous button, wrapping at both ends
            foreach (var (button, situation) in new[] { (1, "Kerbin (Vac)"), (1, "Mun"), (1, "Minmus"), (1, "Kerbin (ASL)"), (0, "Minmus"), (0, "Mun"), (0, "Kerbin (Vac)") })
            {
                host.Builder.Click(3, button);
                host.Frames();
                Assert.Contains(">" + situation + "<br>", host.Builder.Situation(3));
            }
            // Stage 3 in vacuum, 345 × 9.80665 × ln 2 ≈ 2,345, plus stage 1's 1,903 at sea level
            // gives 4,248.
            Assert.Equal("4,248 m/s", host.Builder.Total.text);

            // A new calculation rebuilds the stages and keeps the choice
            Enter(GameState.VehicleAssemblyBuilder);
            Assert.Contains(">Kerbin (Vac)<br>", host.Builder.Situation(3));
            host.Builder.Click(3, 0);
            host.Frames();
            Assert.Contains(">Kerbin (ASL)<br>", host.Builder.Situation(3));
        }

        [Fact]
        public void Map_view_draws_as_flight_does()
        {
            Enter(GameState.Map3DView);
            host.Vessel.VesselDeltaV.StageInfo[0].DeltaVActual = 1200.0;
            host.Frames();

            // Flight shows the live DeltaVActual without colour tags, and the burn time is still
            // stage 1's 100 s.
            Assert.Equal("1,200 (1m 40s)", host.Flight.DeltaV(1));
        }
    }
}
