using System.Collections.Generic;
using Example;
using KSP.Game;
using KSP.Sim.DeltaV;
using Xunit;

namespace StageInfoMod.Tests
{
    public class StartTests : HostTests
    {
        public StartTests(HostFixture fixture) : base(fixture) { }

        [Fact]
        public void Flight_cards_show_live_first_stage_and_later_stages_at_their_situation()
        {
            Enter(GameState.FlightView);
            // The game's live value for the burning stage
            host.Vessel.VesselDeltaV.StageInfo[0].DeltaVActual = 1500.0;
            host.Frames();

            Assert.Equal("1,500 (1m 40s)", host.Flight.DeltaV(1));
            Assert.Equal("", host.Flight.DeltaV(2));
            // Stage 3 at the home world's sea level
            Assert.Equal("578 (1m 20s)", host.Flight.DeltaV(3));
            Assert.Equal("2,078 m/s", host.Flight.Total.text);

            host.Send(GameState.MainMenu);
            host.Vessel.VesselDeltaV.StageInfo[0].DeltaVActual = 900.0;
            host.Frames();
            Assert.Equal("1,500 (1m 40s)", host.Flight.DeltaV(1));

            // A revert goes back in game time, to a fresh vessel
            host.Game.UniverseModel.UniversalTime = 1.0;
            Enter(GameState.FlightView);
            Assert.Equal("2,107 (1m 40s)", host.Flight.DeltaV(1));
        }

        [Fact]
        public void Cards_without_a_stage_or_fuel_stay_blank()
        {
            // The stack has a card more than the vessel has stages
            Enter(GameState.FlightView, Host.Stages().GetRange(0, 2));
            Assert.Equal("", host.Flight.DeltaV(3));

            // Every stage has burnt its fuel
            Enter(GameState.FlightView, new List<DeltaVStageInfo> { new DeltaVStageInfo(4.1, 4.1) });
            Assert.Equal("0 m/s", host.Flight.Total.text);
        }

        [Fact]
        public void Twr_colours_follow_the_thresholds_in_the_config_file()
        {
            Enter(GameState.FlightView);
            if (!host.Flight.Toggle.isOn) host.Flight.Toggle.Click();
            host.Frames();

            // Stage 3 at sea level: 0.53 at the start of its burn and 1.06 at the end, red and amber
            // with the plug-in's own thresholds
            Assert.EndsWith("<color=#E0A400>0.53</color> → <color=#0DBE2A>1.06</color>", host.Flight.Situation(3));
        }
    }
}
