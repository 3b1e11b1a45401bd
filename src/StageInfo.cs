/*
 * Adds per-stage delta-v, burn time, situation and thrust-to-weight text to the stock staging
 * stack, both in the vehicle builder and in flight, and rewrites the total delta-v on the launch
 * button. Update retries subscribing until the game's message center exists, then polls on a
 * game-time interval. Game-state messages set the ModState flags. Delta-v calculation messages
 * locate the stock UI objects, build the situation list and, in the builder, rebuild the stage
 * data. UpdateStageInfo wraps each game DeltaVStageInfo in a Stage and gives it a body from the
 * saved defaults; in the builder, UpdateSubstages then splits those stages over the trip planner's
 * legs. UpdateStackUI writes the results into the stage cards, and the nested Stage class reads
 * the static game, modState, situations, intercepts, defaults and threshold fields.
 */
using BepInEx;
using BepInEx.Configuration;
using KSP.Api;
using KSP.Game;
using KSP.Messages;
using KSP.Sim.DeltaV;
using KSP.Sim.impl;
using KSP.UI.Flight;
using SpaceWarp;
using SpaceWarp.API.Assets;
using SpaceWarp.API.Game.Extensions;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace StageInfoMod
{
    [BepInPlugin("StageInfoKSP2", "∆v Stage Info", "0.9")]

    public class StageInfo : BaseUnityPlugin
    {
        /// <summary>
        /// Bit flags combined into the single static modState. Initialized is set once the
        /// subscriptions exist. ValidGameState and InOAB follow each game-state message. UIFound is
        /// set when the stock objects are found. Every state change clears UIFound and
        /// StackExpanded.
        /// </summary>
        [Flags]
        enum ModState
        {
            None = 0,
            Default = 1 << 0,
            Initialized = 1 << 1,
            ValidGameState = 1 << 2,
            InOAB = 1 << 3,
            UIFound = 1 << 4,
            StackExpanded = 1 << 5,
        }

        enum ShowStages
        {
            [Description("None")] None,
            [Description("All")] All,
            [Description("Substages")] Subs,
            [Description("Fueled")] Fueled,
            [Description("First")] First,
        }

        /// <summary>
        /// DeltaVFormatted uses each Description value as a rich-text color for a substage.
        /// FailPlan marks the last non-empty stage falling short, Partial an earlier stage ending
        /// mid-leg, Complete a leg fully covered, and Extra delta-v left after the final leg.
        /// </summary>
        public enum BurnType
        {
            [Description("#E04949")] FailPlan,
            [Description("#E0A400")] Partial,
            [Description("#0DBE2A")] Complete,
            [Description("#49ABE0")] Extra,
        }

        /// <summary>
        /// One stage of the vessel's delta-v data, evaluated at a chosen body and altitude. Num is
        /// the 1-based position in the game's StageInfo list. The same class also serves as one
        /// substage slice of a stage.
        /// </summary>
        public class Stage
        {
            // Standard gravity used for ISP <-> exhaust velocity
            private const double g = 9.80665;

            public int Num { get; private set; }
            public float altitude;
            public CelestialBodyComponent Cel { get; private set; }
            public DeltaVStageInfo Info { get; private set; }
            public string destination;
            /// <summary>
            /// subStageD is the delta-v this slice covers, where 0 means the whole stage. usedD is
            /// the delta-v already burned from the same stage before this slice; it raises the
            /// slice's TWR because the mass has dropped.
            /// </summary>
            private double subStageD;
            private double usedD;
            public BurnType burnType;

            /// <summary>
            /// In the builder, the body comes from the first word of dest. An empty dest with a
            /// trip target uses that target. A dest containing "Intercept" maps a moon to its
            /// parent through intercepts, e.g. "Mun Intercept" gives "Mun" and then "Kerbin".
            /// Anything else falls back to the home world. Outside the builder, Cel stays unset
            /// until SetCelestial is called.
            /// </summary>
            public Stage(int num, DeltaVStageInfo stageInfo, string dest = "Kerbin Low Orbit", double subStageD = 0.0, double usedD = 0.0, BurnType burnType = BurnType.Complete)
            {
                Num = num;
                Info = stageInfo;
                destination = dest;
                this.subStageD = subStageD;
                this.burnType = burnType;
                this.usedD = usedD;

                if (modState.HasFlag(ModState.InOAB))
                {
                    var mainDest = dest.Split(' ')[0];
                    if (dest.Length == 0 && game.TripPlanner.TargetCelestialBodyName.Length > 0)
                    {
                        SetCelestial(game.TripPlanner.TargetCelestialBodyName);
                        return;
                    }

                    SetCelestial(dest.Length > 0 && !dest.Contains("Intercept") ? mainDest : intercepts.ContainsKey(mainDest) ? intercepts[mainDest] : game.UniverseModel.HomeWorld.Name);
                }
            }

            public string GFormatted()
            {
                var g = GetGAlt();
                return g.ToString(g < 0.1 ? (g < 0.001 ? "N5" : (g < 0.01 ? "N4" : "N3")) : "N2");
            }

            public string TWRFormatted(bool final = false)
            {
                // In flight, stage 1 uses the game's live TWR unscaled. Any other stage picks the
                // substage, atmospheric or vacuum TWR and rescales it from home-world gravity to
                // the body's local gravity, e.g. a TWR of 2 with home g 9.8 and local g 4.9
                // becomes 4.
                var stgTWR = (!modState.HasFlag(ModState.InOAB) && Num == 1) ? Info.TWRActual : (usedD > 0.0 ? GetTWRSubStage() : (IsAtmo() ? GetTWRAlt() : Info.TWRVac)) * game.UniverseModel.HomeWorld.gravityASL / GetGAlt();
                // Multiplying by start/end mass gives the TWR at burnout, when the mass is lowest;
                // e.g. 1.5 with 10 t start and 4 t end gives 3.75.
                if (final) stgTWR *= Info.StartMass / Info.EndMass;
                
                // Below 1000 the TWR shows two, one or no decimals; above that it scales to K or
                // M, with a trailing space for some widths. For example, 5.432 gives "5.43", 250
                // gives "250 " and 12345 gives "12K ".
                var val = stgTWR < 1000.0 ? (stgTWR.ToString(stgTWR < 10.0 ? "N2" : (stgTWR < 100.0 ? "N1" : "N0")) + (stgTWR < 100.0 ? "" : " ")) : (stgTWR < 1000000.0 ? ((stgTWR / 1000.0).ToString(stgTWR < 10000.0 ? "N1" : "N0") + "K" + ((stgTWR < 10000.0 || stgTWR > 99999.0) ? "" : " ")) : ((stgTWR / 1000000.0).ToString(stgTWR < 10000000.0 ? "N1" : "N0") + "M" + ((stgTWR < 10000000.0 || stgTWR > 100000000.0) ? "" : " ")));
                // Below the red threshold the TWR takes FailPlan's color, above the green
                // threshold Complete's, and in between Partial's.
                var color = stgTWR < twrThresholdRed.Value ? "#E04949" : (stgTWR > twrThresholdGreen.Value ? "#0DBE2A" : "#E0A400");
                return "<color=" + color + ">" + val + "</color>";
            }

            public string BurnTimeFormatted()
            {
                // A slice's burn time is the stage time scaled by the slice's share of the vacuum
                // delta-v; e.g. 500 of 2000 m/s over a 100 s stage gives 25 s. 125 s prints as "2m
                // 5s".
                var burnTime = (int)Math.Round(subStageD == 0.0 ? Info.StageBurnTime : (subStageD / Info.DeltaVinVac) * Info.StageBurnTime);
                return burnTime < 60 ? string.Format("{0}s", burnTime) : string.Format("{0}m {1}s", burnTime / 60, burnTime % 60);
            }

            public string DeltaVFormatted()
            {
                // In the builder the value is colored by burnType and is the slice amount, or else
                // the atmospheric or vacuum delta-v. In flight it is the game's actual delta-v,
                // uncolored.
                return modState.HasFlag(ModState.InOAB) ?
                    string.Format("<color={0}>{1:N0}</color>",
                    burnType.Description(),
                    subStageD > 0.0 ? subStageD : IsAtmo() ? GetDVAlt() : Info.DeltaVinVac) :
                    string.Format("{0:N0}", Info.DeltaVActual);
            }

            public string SituationFormatted()
            {
                // The label matches the entries in situations, which GetCelIndex depends on.
                // Altitude above 1 counts as Vac, and bodies without atmosphere show only their
                // name.
                return Cel.Name + (Cel.hasAtmosphere ? (altitude > 1f ? " (Vac)" : " (ASL)") : "");
            }

            #region Helpers
            /// <summary>
            /// A stage counts as in atmosphere only below the atmosphere depth. SetAltitude(false)
            /// sets the altitude exactly to that depth, so Vac counts as outside.
            /// </summary>
            public bool IsAtmo() { return Cel.hasAtmosphere && altitude < Cel.atmosphereDepth; }
            /// <summary>
            /// Stages below 0.1 m/s in vacuum are treated as having no delta-v, and cards, totals
            /// and substages skip them.
            /// </summary>
            public bool IsEmpty() { return Info.DeltaVinVac < 0.1; }
            /// <summary>
            /// Finds the label by prefix and returns -1 when it is absent.
            /// </summary>
            private int GetCelIndex() { return situations.FindIndex(s => s.StartsWith(Cel.Name + (Cel.hasAtmosphere ? (altitude > 1f ? " (Vac)" : " (ASL)") : ""))); }

            // Cycle through Celestial list + Update Default list + Position at ASL
            public void NextCel()
            {
                // Steps forward through situations and wraps to 0 at the end. A missing label (-1)
                // also lands on index 0. For example, with ["Kerbin (ASL)", "Kerbin (Vac)",
                // "Mun"], "Kerbin (Vac)" moves to "Mun".
                int situationIndex = GetCelIndex();
                var celToSet = situations[situationIndex + 1 < situations.Count ? situationIndex + 1 : 0];
                SetCelestial(celToSet.Replace(" (ASL)", "").Replace(" (Vac)", ""));
                // SetCelestial always resets to sea level, so the ASL or Vac choice must be
                // applied after it.
                SetAltitude(celToSet.Contains("ASL"));

                // Saves the choice keyed by stage number and current vacuum delta-v, so
                // UpdateStageInfo restores it when the stages are rebuilt.
                var def = defaults.FirstOrDefault(d => d.StageNum == Num);
                if (def != null)
                    def.Update(Info.DeltaVinVac, Cel.Name, altitude);
                else
                    defaults.Add(new Situation(Num, Info.DeltaVinVac, Cel.Name, altitude));
            }

            // Cycle through Celestial list + Update Default list + Position at Vac
            public void PrevCel()
            {
                int situationIndex = GetCelIndex();
                // Steps backward and wraps from index 0 to the last entry. A missing label (-1)
                // gives -2, which also wraps to the last entry.
                var celToSet = situations[situationIndex - 1 > -1 ? situationIndex - 1 : situations.Count - 1];

                SetCelestial(celToSet.Replace(" (ASL)", "").Replace(" (Vac)", ""));
                SetAltitude(celToSet.Contains("ASL"));

                var def = defaults.FirstOrDefault(d => d.StageNum == Num);
                if (def != null)
                    def.Update(Info.DeltaVinVac, Cel.Name, altitude);
                else
                    defaults.Add(new Situation(Num, Info.DeltaVinVac, Cel.Name, altitude));
            }

            // Updates Celestial + Sets Altitude to ASL
            public void SetCelestial(string name)
            {
                // Every caller that wants an altitude other than sea level must set it after this
                // call.
                Cel = game.UniverseModel.FindCelestialBodyByName(name);
                SetAltitude(true);
            }

            // ASL = 0.0, VAC = Cel's Atm Depth
            public void SetAltitude(bool ASL) { altitude = ASL ? 0.0f : (float)Cel.atmosphereDepth; }

            /// <summary>
            /// Inverse-square falloff: g = gASL·(r/(r+h))². For example, at an altitude equal to
            /// the radius, g is a quarter of gASL.
            /// </summary>
            public double GetGAlt() { return (Cel.gravityASL * Math.Pow(Cel.radius / (Cel.radius + altitude), 2)); }
            /// <summary>
            /// Sums each active engine's maximum thrust at the local pressure, converted from kPa
            /// to atmospheres. Aggregate without a seed needs at least one active engine.
            /// </summary>
            public float GetThrustAlt() { return Info.EnginesActiveInStage.Select(e => e.Engine.MaxThrustOutputAtm(false, true, Cel.GetPressure(altitude) / 101.325, 310.0, 1.225f, 0)).Aggregate((a, b) => a + b); }
            public double GetISPAlt()
            {
                // The combined Isp is total thrust divided by the sum of thrust/Isp. For example,
                // 100 kN at 300 s plus 100 kN at 200 s gives 200/(0.333+0.5) = 240 s.
                var totalFlow = 0f;
                foreach (var engine in Info.EnginesActiveInStage)
                    totalFlow += engine.Engine.MaxThrustOutputAtm(false, true, Cel.GetPressure(altitude) / 101.325, 310.0, 1.225f, 0) / engine.Engine.currentEngineModeData.atmosphereCurve.Evaluate((float)Cel.GetPressure(altitude) / 101.325f);
                return GetThrustAlt() / totalFlow;
            }

            /// <summary>
            /// The rocket equation Isp·g0·ln(m0/m1). For example, Isp 300 s with a mass ratio of e
            /// gives about 2942 m/s.
            /// </summary>
            public double GetDVAlt() { return GetISPAlt() * g * Math.Log(Info.StartMass / Info.EndMass); }
            /// <summary>
            /// Scales the vacuum TWR by the ratio of thrust at altitude to thrust in vacuum.
            /// </summary>
            public double GetTWRAlt() { return Info.TWRVac * (GetThrustAlt() / Info.ThrustVac); }
            /// <summary>
            /// e^(usedD/(Isp·g)) is the mass ratio after burning usedD, which raises the TWR by
            /// that factor; e.g. usedD equal to Isp·g multiplies it by about 2.718.
            /// </summary>
            public double GetTWRSubStage() { return (IsAtmo() ? GetTWRAlt() : Info.TWRVac) * Math.Pow(2.71828, usedD / ((IsAtmo() ? GetISPAlt() : Info.IspVac) * g)); }
            #endregion

        }

        // Stores celestial and stage combo for reselecting upon restaging
        public class Situation
        {
            public int StageNum { get; private set; }
            /// <summary>
            /// UpdateStageInfo first matches a stage to an entry by this delta-v, within 0.01 m/s,
            /// so a stage whose number changed keeps its situation.
            /// </summary>
            public double DeltaVel { get; private set; }
            public string CelName { get; private set; }
            public float Altitude { get; private set; }

            public Situation(int stageNum, double deltaVel, string celestialName, float altitude)
            {
                StageNum = stageNum;
                DeltaVel = deltaVel;
                CelName = celestialName;
                Altitude = altitude;
            }

            public void Update(double deltaVel, string celestialName, float altitude)
            {
                DeltaVel = deltaVel;
                CelName = celestialName;
                Altitude = altitude;
            }
        }

        // Used to cache calculations that don't change through entire play session on the same Celestial body
        public class CelestialInfo
        {
            public CelestialBodyComponent CelRef { get; private set; }
            public Texture2D Icon { get; private set; }

            public CelestialInfo(CelestialBodyComponent celRef)
            {
                CelRef = celRef;
                Icon = AssetManager.GetAsset<Texture2D>($"StageInfo/images/{celRef.Name}.png");
            }

            // Check if given altitude is inside the atmosphere
            public bool IsAltAtmo(double altitude) { return CelRef.hasAtmosphere && altitude < CelRef.atmosphereDepth; }

            // Calculate G force at given altitude
            public double GetGAlt(double altitude) { return (CelRef.gravityASL * Math.Pow(CelRef.radius / (CelRef.radius + altitude), 2)); }

            // Calculate pressure in atmospheres at given altitude (outside atmo returns 0.0)
            public double GetAtmAlt(double altitude) { return IsAltAtmo(altitude) ? CelRef.GetPressure(altitude) / 101.325 : 0.0; }
        }

        /// <summary>
        /// Measured in game seconds (UniversalTime), not real time.
        /// </summary>
        private ConfigEntry<double> updateInterval;
        /// <summary>
        /// Static so that Stage.TWRFormatted can read the thresholds.
        /// </summary>
        static private ConfigEntry<float> twrThresholdGreen;
        static private ConfigEntry<float> twrThresholdRed;
        /// <summary>
        /// Reset to 0 on every game-state change, so a revert or load back in time does not stall
        /// updates.
        /// </summary>
        private double lastUpdateUT = 0.0;

         // KSP2's Game Instance
        private static GameInstance game;
        // StageInfo Mod State
        private static ModState modState = ModState.None;
        // Valid Game States to show Stage Info
        GameState[] validGameStates;

        // All Available Orbital Situations
        static private List<string> situations = new List<string>();
        // List targets that use Intercept Sim
        static private Dictionary<string, string> intercepts = new Dictionary<string, string>
        {
            { "Mun", "Kerbin" },
            { "Phobos", "Mars" },
            { "Deimos", "Mars" },
            { "Io", "Jupiter" },
            { "Ganymede", "Jupiter" },
            { "Europa", "Jupiter" },
            { "Callisto", "Jupiter" },
            { "Ariel", "Uranus" },
            { "Umbriel", "Uranus" },
            { "Titania", "Uranus" },
            { "Oberon", "Uranus" },
            { "Miranda", "Uranus" },
            { "Triton", "Neptune" }
        };

        // Current Staging Info
        List<Stage> stages = new List<Stage>();
        // Current Substages
        List<Stage> substages = new List<Stage>();

        // Use defaults if not initialized
        static private List<Situation> defaults = new List<Situation>
        {
            new Situation(1, 3400.0, "Kerbin", 0.0f),
            new Situation(2, 3400.0, "Kerbin", 0.0f),
            new Situation(3, 3400.0, "Kerbin", 0.0f),
            new Situation(4, 3400.0, "Minmus", 0.0f),
            new Situation(5, 3400.0, "Minmus", 0.0f),
            new Situation(6, 3400.0, "Minmus", 0.0f),
            new Situation(7, 3400.0, "Minmus", 0.0f),
            new Situation(8, 3400.0, "Minmus", 0.0f)
        };

        /// <summary>
        /// The trip target the builder data was last built for; Update compares it with the planner
        /// target.
        /// </summary>
        private string currentTripTarget = "";
        /// <summary>
        /// The stock expand toggle, which is also cloned to make the previous and next body
        /// buttons.
        /// </summary>
        private GameObject stockUIToggleBtn;
        private GameObject stockUIStack;
        private GameObject stockUILaunchBtn;
        private ToggleExtended stockUIToggle;

        // Called once by BepInEx when it adds the plug-in
        private void Awake()
        {
            // Binds the entries in the BepInEx config file, with defaults of 0.5 s, 1.2 and 1.0.
            updateInterval = Config.Bind("General", "Update Interval", 0.5, "Seconds of game time between stage info updates");
            twrThresholdGreen = Config.Bind("TWR", "Green Threshold", 1.2f, "A TWR above this shows green");
            twrThresholdRed = Config.Bind("TWR", "Red Threshold", 1.0f, "A TWR below this shows red");

            validGameStates = new[] { GameState.VehicleAssemblyBuilder, GameState.FlightView, GameState.Map3DView };
        }
        
        /// <summary>
        /// Order matters: initialize first, then gate on the game state. In flight, redraw every
        /// frame. Then gate on the interval. In the builder, rebuild only when the trip target
        /// changed, since delta-v messages drive its other rebuilds.
        /// </summary>
        public void Update()
        {
            if (!modState.HasFlag(ModState.Initialized))
            {
                TryInitialize();
                return;
            }
            else if (!modState.HasFlag(ModState.ValidGameState))
            {
                return;
            }

            // In flight the cards are redrawn every frame, before the interval check, so they show
            // the data from the latest rebuild.
            if (!modState.HasFlag(ModState.InOAB) && modState.HasFlag(ModState.UIFound))
            {
                UpdateStackUI();
            }
            // Skip update if interval hasn't been surpassed
            if (game.UniverseModel.UniversalTime < lastUpdateUT + updateInterval.Value)
            {
                return;
            }

            lastUpdateUT = game.UniverseModel.UniversalTime;

            if (modState.HasFlag(ModState.InOAB))
            {
                // A trip target change sends no delta-v message, so it is caught here.
                if (currentTripTarget != game.TripPlanner.TargetCelestialBodyName)
                {
                    UpdateStageInfo();
                }
                UpdateStackUI();
            }
            else
            {
                // In flight, the data is rebuilt each interval and drawn by the per-frame redraw.
                UpdateStageInfo();
            }
        }

        private void TryInitialize()
        {
            // Called each frame until the message center exists. Setting Initialized makes the
            // subscriptions happen only once.
            if (GameManager.Instance?.Game?.Messages == null)
            {
                return;
            }

            game = GameManager.Instance.Game;

            GameManager.Instance.Game.Messages.Subscribe<GameStateChangedMessage>(GameStateChanged);
            GameManager.Instance.Game.Messages.Subscribe<VesselDeltaVCalculationMessage>(VesselStagingChanged);

            modState |= ModState.Initialized;
        }

        private void GameStateChanged(MessageCenterMessage mcm)
        {
            var message = (GameStateChangedMessage)mcm;

            // Only the builder, flight view and map view enable the readouts.
            if (validGameStates.Contains(message.CurrentState))
                modState |= ModState.ValidGameState;
            else
                modState &= ~ModState.ValidGameState;

            // InOAB is set only for the vehicle builder.
            if (message.CurrentState == GameState.VehicleAssemblyBuilder)
                modState |= ModState.InOAB;
            else
                modState &= ~ModState.InOAB;

            // The builder and flight use different stock objects, so the next delta-v message
            // searches again.
            modState &= ~ModState.UIFound; // Find UI again on every game state change
            modState &= ~ModState.StackExpanded;
            // A revert or a load can go back in game time, so the next Update refreshes at once.
            lastUpdateUT = 0;
        }

        /// <summary>
        /// Runs on each delta-v recalculation. In flight, it only finds the UI and fills the
        /// situation list; the builder also rebuilds the stage data.
        /// </summary>
        private void VesselStagingChanged(MessageCenterMessage mcm)
        {
            // UI Components Missing, attempt to grab
            if (!modState.HasFlag(ModState.UIFound))
            {
                // Fixed scene paths to the stock staging content and launch-button text. If any
                // lookup fails, UIFound stays unset and the next message retries.
                var prefix_OAB = "OAB(Clone)/HUDSpawner/HUD/widget_SideBar/stagingStackContainer/StagingUIOABVariant(Clone)/Staging Stack/ScrollRect/Viewport/Content";
                var prefix_Flight = "GameManager/Default Game Instance(Clone)/UI Manager(Clone)/Main Canvas/FlightHudRoot(Clone)/group_flightstaging(Clone)/StagingUI/Staging Stack/ScrollRect/Viewport/Content";

                var launchBtn_OAB = "OAB(Clone)/HUDSpawner/HUD/widget_Top-Bar/GRP-Launch-Buttons/BTN-Launch/GRP-TXT-Launch/GRP-DeltaVTotal/TXT-DeltaV";
                var launchBtn_Flight = "GameManager/Default Game Instance(Clone)/UI Manager(Clone)/Main Canvas/FlightHudRoot(Clone)/group_gobutton(Clone)/Widget_GoButton/GRP-GoButton/GRP-DeltaVTotal/TXT-DeltaV";

                var prefix = modState.HasFlag(ModState.InOAB) ? prefix_OAB : prefix_Flight;
                var launchUI = modState.HasFlag(ModState.InOAB) ? launchBtn_OAB : launchBtn_Flight;
                
                stockUILaunchBtn = GameObject.Find(launchUI);
                stockUIStack = GameObject.Find(prefix + "/Stages");
                stockUIToggleBtn = GameObject.Find(prefix + "/MSK-Expand-Toggle/BTN-Expand-Staging");
                stockUIToggle = stockUIToggleBtn?.GetComponent<ToggleExtended>();

                // Sucessfully grabbed Stock UI, hook into events
                if (stockUILaunchBtn != null && stockUIStack != null && stockUIToggleBtn != null && stockUIToggle != null)
                {
                    // In the builder, expanding or collapsing redraws at once. In flight this is
                    // unneeded, since Update redraws every frame.
                    if (modState.HasFlag(ModState.InOAB)) stockUIToggle.ToggleClicked.AddListener(UpdateStackUI);

                    modState |= ModState.UIFound;
                }
            }

            // Create Orbital Situation List if it wasn't done already
            if (situations.Count == 0)
            {
                // Built once into the static list, in the universe's body order. A body with
                // atmosphere gets an ASL and a Vac entry; any other body gets one entry.
                foreach (var cel in game.UniverseModel.GetAllCelestialBodies())
                {
                    if (cel.hasAtmosphere)
                    {
                        situations.Add($"{cel.Name} (ASL)");
                        situations.Add($"{cel.Name} (Vac)");
                    }
                    else
                    {
                        situations.Add(cel.Name);
                    }
                }
            }

            // Flight data is rebuilt by Update's interval instead.
            if (!modState.HasFlag(ModState.InOAB))
                return;

            // If malformed vessel, skip
            var message = (VesselDeltaVCalculationMessage)mcm;
            // Only a launch assembly in the builder triggers a rebuild.
            if (message.DeltaVComponent.Ship == null || !message.DeltaVComponent.Ship.IsLaunchAssembly())
            {
                return;
            }

            UpdateStageInfo();
        }

        /// <summary>
        /// Rebuilds stages from scratch, numbered 1 upward in StageInfo order. UpdateStackUI maps
        /// these numbers to cards counting from the bottom of the stack.
        /// </summary>
        private void UpdateStageInfo()
        {
            if (!modState.HasFlag(ModState.InOAB))
            {
                var stageInfo = game.ViewController?.GetActiveVehicle(true)?.GetSimVessel(true)?.VesselDeltaV?.StageInfo;
                if (stageInfo == null) return;

                stages.Clear();
                for (int i = 0; i < stageInfo.Count; i++)
                    stages.Add(new Stage(i + 1, stageInfo[i]));
            }
            else
            {
                var stageInfo = game.OAB.Current?.Stats?.MainAssembly?.VesselDeltaV?.StageInfo;
                if (stageInfo == null) return;

                stages.Clear();
                for (int i = 0; i < stageInfo.Count; i++)
                    stages.Add(new Stage(i + 1, stageInfo[i]));

                currentTripTarget = game.TripPlanner.TargetCelestialBodyName;
            }

            // Update all stages, potentially using the default situation
            foreach (var stage in stages)
            {
                // The fallback chain is: a saved vacuum delta-v within 0.01 m/s, then the same
                // stage number, then the first entry. For example, a stage 9 with 1500 m/s and no
                // match uses stage 1's Kerbin entry.
                var def = defaults.FirstOrDefault(d => Math.Abs(d.DeltaVel - stage.Info.DeltaVinVac) < .01) ?? defaults.FirstOrDefault(d => d.StageNum == stage.Num) ?? defaults.First();
                // Update Altitude (Atmo/Vac) and Celestial
                stage.SetCelestial(def.CelName);
                // Set after SetCelestial, which has just reset the altitude to sea level.
                stage.altitude = def.Altitude;
            }

            // The builder splits the stages over the trip planner's legs at their situations
            if (modState.HasFlag(ModState.InOAB))
                UpdateSubstages();
        }

        /// <summary>
        /// Walks the stages from stage 1 upward, adding each stage's delta-v at its altitude
        /// against the cost of each planner leg. Stages that end mid-leg become one entry, and
        /// stages spanning legs are sliced, producing substages.
        /// </summary>
        private void UpdateSubstages()
        {
            substages.Clear();
            var stagesSim = new Dictionary<string, double>();

            // Legs come from the planner only when its target names a known body. ToDictionary
            // needs distinct destination names.
            if (situations.Any(s => s.Contains(game.TripPlanner.TargetCelestialBodyName)))
            {
                stagesSim = game.TripPlanner.TripEdgeData.Data
                .ToDictionary(s => s.Properties["Destination"].GetObject().ToString(), d => (double)d.Properties["Cost"].GetObject());
            }

            // Fallback in case we submit an empty action group
            if (stagesSim.Count == 0)
            {
                // Setting currentTripTarget to the same target keeps Update from rebuilding again
                // on the next interval.
                stagesSim.Add("Kerbin Low Orbit", 3400.0);
                game.TripPlanner.TargetCelestialBodyName = "Kerbin";
                currentTripTarget = "Kerbin";
            }

            var usedDV = 0.0;
            int simI = 0;
            // The highest-numbered stage with delta-v; it is 1 when there is none.
            int lastNonEmptyStage = stages.Where(s => !s.IsEmpty())?.LastOrDefault()?.Num ?? 1;

            foreach (var stage in stages)
            {
                if (stage.IsEmpty())
                    continue;

                // Overflow from main sim
                if (simI >= stagesSim.Count)
                {
                    // Once every leg is covered, whole later stages become Extra at the last leg's
                    // body.
                    stage.burnType = BurnType.Extra;
                    stage.destination = "";
                    stage.SetCelestial(stagesSim.Last().Key.Split(' ')[0]);
                    substages.Add(stage);
                    continue;
                }

                var usedStageDV = stage.GetDVAlt();
                usedDV += usedStageDV;

                // Trace for legs A=1000 and B=2000 with stage 1 at 2500: a slice of 1000 covers A,
                // then a slice of 1500 with usedD 1000 goes to B. Stage 2 at 800 then gives a B
                // slice of 500 and an Extra slice of 300 with usedD 500.
                if (usedDV > stagesSim.ElementAt(simI).Value)
                {
                    // One strategy is to not use the entire stage on this sim, slice it up
                    int subStageNo = 1;
                    while (usedDV > stagesSim.ElementAt(simI).Value)
                    {
                        var overflowDV = usedDV - stagesSim.ElementAt(simI).Value;

                        // Used dV is more than this section, add full section
                        substages.Add(new Stage(stage.Num, stage.Info, stagesSim.ElementAt(simI).Key, Math.Min(stagesSim.ElementAt(simI).Value, usedStageDV - overflowDV), subStageNo > 1 ? (usedStageDV - usedDV) : 0.0, BurnType.Complete));

                        // The leftover carries into the next leg as its running total.
                        usedDV = overflowDV;
                        subStageNo++;

                        // Used up all available sims, this is last section possilbe
                        if (++simI == stagesSim.Count) // Capped, add remaining dV left
                        {
                            // No legs remain, so the leftover becomes an Extra slice at the last
                            // leg's body.
                            var overflowStage = new Stage(stage.Num, stage.Info, "", overflowDV, usedStageDV - overflowDV, BurnType.Extra);
                            overflowStage.SetCelestial(stagesSim.Last().Key.Split(' ')[0]);
                            substages.Add(overflowStage);
                            break;
                        }
                        // Still have more sims left, fill out remaining stage dV
                        else if (overflowDV < stagesSim.ElementAt(simI).Value)
                        {
                            // The leftover fits in the next leg, so the slice ends there. It is
                            // Partial if later stages can continue, or FailPlan on the last stage.
                            substages.Add(new Stage(stage.Num, stage.Info, stagesSim.ElementAt(simI).Key, overflowDV, usedStageDV - overflowDV, stage.Num < lastNonEmptyStage ? BurnType.Partial : BurnType.FailPlan));
                            break;
                        }
                    }
                }
                else
                {
                    // Stage used up entirely on this sim, add entire stage
                    stage.burnType = (stage.Num < lastNonEmptyStage ? BurnType.Partial : BurnType.FailPlan);
                    // The object itself is shared with stages, so its burnType also changes there.
                    substages.Add(stage);
                }
            }

            // Reverse for Ascent Profile display
            substages.Reverse();
        }

        // UI Layout: [Stage Label] [dvinVac]
        //                          [<Altitude> / <Atmo> OR <Situation> (Vac)]
        //                          [TWR <actualTWR> -- TWR_del <twrBurn> ] [SLTWR <seaLevelTWR> -- SLTWR_del <>]
        private void UpdateStackUI()
        {
            // The first two children of Stages are not cards. Card i maps to stage childCount−i,
            // so with 5 children, cards 2, 3 and 4 show stages 3, 2 and 1.
            if (stages.Count == 0 || stockUIStack == null || stockUIStack.transform.childCount < 2)
                return;

            // Iterate all staging steps [LaunchClamp/SRB-Jettison -- Fairing-Jettison -- <etc>] (eg. 4, 3, 2)
            for(int i = 2; i < stockUIStack.transform.childCount; ++i )
            {
                var stage = stages.Find(s => s.Num == stockUIStack.transform.childCount - i);
                var stageCard = stockUIStack.transform.GetChild(i);

                // Stock part info group, holds the situation and TWR text
                var stgInfoKSP = stageCard?.FindChildren("GRP-Part-Info", true)?.First()?.gameObject;

                // Staging Card
                var stageCardDetail  = stageCard?.FindChildRecursive("Stage Delta V Info")?.GetComponent<TextMeshProUGUI>();
                if( stageCardDetail != null )
                {
                    // Forces the stock font size on each redraw.
                    stageCardDetail.fontSize = 16;

                    if (stage == null || stage.IsEmpty())
                    {
                        stageCardDetail.text = "";
                    }
                    else
                    {
                        // In flight, stage 1 shows the game's actual delta-v. Other stages show
                        // the atmospheric delta-v when in atmosphere, otherwise the vacuum value.
                        stageCardDetail.text = string.Format("{0:N0} ({1})", (!modState.HasFlag(ModState.InOAB) && stage.Num == 1) ? stage.Info.DeltaVActual : (stage.IsAtmo() ? stage.GetDVAlt() : stage.Info.DeltaVinVac),
                            stage.BurnTimeFormatted());
                    }
                }

                // Expanded SubStage View
                if (modState.HasFlag(ModState.InOAB) || stage?.Num != 1)
                {
                    // In flight, stage 1's card keeps its stock detail layout.
                    if (stgInfoKSP != null)
                    {
                        // If the grandparent holds only this group, activating it brings back the
                        // stock expand control.
                        if (stgInfoKSP.transform.parent.parent.childCount == 1)
                        {
                            // Unhide KSP's "GRP-Part-Info" so we can see Expand Collapse button by automagically unhiding it!
                            stgInfoKSP.transform.parent.parent.gameObject.SetActive(true);
                        }

                        // The extra lines show only when the stack is expanded and the stage has
                        // delta-v.
                        var showCelTWR = stage != null && !stage.IsEmpty() && stockUIToggle.isOn;
                        // More than two children means the buttons were added on an earlier pass.
                        // The order is previous button, first stock child, next button, second
                        // stock child, and the loop shows or hides all but the last.
                        if (stgInfoKSP.transform.childCount > 2)
                        {
                            stgInfoKSP.GetComponent<TextMeshProUGUI>().text = showCelTWR ? "        <color=#AAB2CC>" + string.Format("{0}<br>        </color>{1} → {2}", stage.SituationFormatted(), stage.TWRFormatted(), stage.TWRFormatted(true)) : "";
                            for (int j = 0; j < stgInfoKSP.transform.childCount - 1; j++)
                                stgInfoKSP.transform.GetChild(j).gameObject.SetActive(showCelTWR);
                        }
                        else if (showCelTWR && stgInfoKSP.transform.childCount == 2)
                        {
                            // Add previous / next celestial buttons around the stock info
                            for (int j = 0; j < 2; j++)
                            {
                                // Clones the stock expand toggle as the previous (j=0) and next
                                // (j=1) body buttons.
                                var celBtn = Instantiate(stockUIToggleBtn, stgInfoKSP.transform);
                                celBtn.transform.SetSiblingIndex(j == 0 ? 0 : 2);
                                celBtn.GetComponent<RectTransform>().sizeDelta = new Vector2(22, 33);
                                celBtn.AddComponent<LayoutElement>().minWidth = 20;

                                var celToggle = celBtn.GetComponent<ToggleExtended>();
                                if (j == 0)
                                {
                                    // The stage is looked up by number at click time, because
                                    // stages is refilled with new objects. Both the on and off
                                    // events step, so each click moves one body.
                                    celToggle.WhenTogglingOn.AddListener(() => stages.Find(s => s.Num == stage.Num).PrevCel());
                                    celToggle.WhenTogglingOff.AddListener(() => stages.Find(s => s.Num == stage.Num).PrevCel());
                                }
                                else
                                {
                                    celToggle.WhenTogglingOn.AddListener(() => stages.Find(s => s.Num == stage.Num).NextCel());
                                    celToggle.WhenTogglingOff.AddListener(() => stages.Find(s => s.Num == stage.Num).NextCel());
                                }

                                // Each clone hides a different child of the copied toggle: index 2
                                // for the previous button and index 3 for the next.
                                celBtn.transform.GetChild(j + 2).gameObject.SetActive(false);
                            }

                            // Later passes take the branch above and update this text through
                            // GetComponent.
                            var celText = stgInfoKSP.AddComponent<TextMeshProUGUI>();
                            celText.fontSize = 13;
                            celText.text = "        <color=#AAB2CC>" + string.Format("{0}<br>        </color>{1} → {2}", stage.SituationFormatted(), stage.TWRFormatted(), stage.TWRFormatted(true));
                        }
                    }

                    // Hide stock resource readouts
                    var resources = stageCard != null ? stageCard.FindChildRecursive("GRP-Part-Resources")?.gameObject : null;
                    // The stock per-part resource rows are hidden on every card except flight
                    // stage 1's.
                    if (resources != null)
                    {
                        for (int j = 0; j < resources.transform.childCount; j++)
                            resources.transform.GetChild(j).gameObject.SetActive(false);
                    }
                }
            }

            // And finally update bottom-right corner total dV
            var deltaVTotal = stockUILaunchBtn.GetComponent<TextMeshProUGUI>();
            // The total uses the same per-stage values as the cards, over stages with delta-v.
            if (deltaVTotal != null && stages.Count > 0)
                deltaVTotal.text = string.Format("{0:N0} m/s", stages.Where(s => !s.IsEmpty()).Select(s => !modState.HasFlag(ModState.InOAB) && s.Num == 1 ? s.Info.DeltaVActual : (s.IsAtmo() ? s.GetDVAlt() : s.Info.DeltaVinVac)).Sum());

            // The builder's cards show the trip plan, also when the expand toggle redraws
            if (modState.HasFlag(ModState.InOAB))
                UpdateUITripPlan();
        }

        // Each builder card lists its stage's substages, one line each, in the order substages holds
        // them. A card whose stage has no substage keeps its text.
        private void UpdateUITripPlan()
        {
            for (int i = 2; i < stockUIStack.transform.childCount; ++i)
            {
                // Because substages was reversed, a stage sliced into A then B lists its B line
                // above its A line.
                var stageSubs = substages.Where(s => s.Num == stockUIStack.transform.childCount - i).ToList();
                var stageCardDetail = stockUIStack.transform.GetChild(i).FindChildRecursive("Stage Delta V Info")?.GetComponent<TextMeshProUGUI>();
                if (stageCardDetail != null && stageSubs.Count > 0)
                    stageCardDetail.text = string.Join("<br>", stageSubs.Select(s => string.Format("{0} ({1})", s.DeltaVFormatted(), s.BurnTimeFormatted())));
            }
        }
    }

    public static class EnumExtensions
    {
        // The member's [Description], or its name when it has none
        public static string Description(this Enum value)
        {
            // DeltaVFormatted relies on this to turn a BurnType into its color string.
            return value.GetType().GetField(value.ToString())?.GetCustomAttribute<DescriptionAttribute>()?.Description ?? value.ToString();
        }
    }
}
