// Plays the host's part for the plug-in: the game with its bodies, a vessel and a trip, the stock
// staging UI at the paths that the plug-in looks up, and BepInEx loading the plug-in. It sends
// what a player's actions make the game send and steps frames.
using System.Collections.Generic;
using System.Linq;
using System.Text;
using KSP.Api;
using KSP.Game;
using KSP.Messages;
using KSP.OAB;
using KSP.Sim.DeltaV;
using KSP.Sim.impl;
using KSP.UI.Flight;
using SpaceWarp.API.Game.Extensions;
using StageInfoMod;
using TMPro;
using UnityEngine;

namespace Example
{
    public class Host
    {
        public readonly GameInstance Game = new GameInstance();
        public readonly ObjectAssembly Assembly = new ObjectAssembly();
        public readonly VesselComponent Vessel = new VesselComponent();
        public readonly Hud Builder = new Hud("OAB(Clone)", "HUDSpawner/HUD/widget_SideBar/stagingStackContainer/StagingUIOABVariant(Clone)/Staging Stack/ScrollRect/Viewport/Content", "HUDSpawner/HUD/widget_Top-Bar/GRP-Launch-Buttons/BTN-Launch/GRP-TXT-Launch/GRP-DeltaVTotal/TXT-DeltaV");
        public readonly Hud Flight = new Hud("GameManager/Default Game Instance(Clone)/UI Manager(Clone)/Main Canvas/FlightHudRoot(Clone)", "group_flightstaging(Clone)/StagingUI/Staging Stack/ScrollRect/Viewport/Content", "group_gobutton(Clone)/Widget_GoButton/GRP-GoButton/GRP-DeltaVTotal/TXT-DeltaV");
        public readonly StageInfo Plugin;

        public Host()
        {
            GameManager.Instance = new GameManager { Game = Game };
            var home = new CelestialBodyComponent { Name = "Kerbin", hasAtmosphere = true, atmosphereDepth = 70000.0, gravityASL = 9.81, radius = 600000.0, pressureASL = 101.325 };
            Game.UniverseModel.Bodies.AddRange(new[]
            {
                home,
                new CelestialBodyComponent { Name = "Mun", gravityASL = 1.63, radius = 200000.0 },
                new CelestialBodyComponent { Name = "Minmus", gravityASL = 0.491, radius = 60000.0 },
            });
            Game.UniverseModel.HomeWorld = home;

            // The builder's launch assembly is the vessel that flies
            Assembly.VesselDeltaV = Vessel.VesselDeltaV = new VesselDeltaVComponent { Ship = Assembly, StageInfo = Stages() };
            Game.OAB.Current = new ObjectAssemblyBuilder();
            Game.OAB.Current.Stats.MainAssembly = Assembly;
            Plan("Mun", Legs);

            Plugin = new GameObject("BepInEx_Manager").AddComponent<StageInfo>();
            Frames();
        }

        // A booster (stage 1, which burns first), an empty decoupler stage and an upper stage
        public static List<DeltaVStageInfo> Stages()
        {
            return new List<DeltaVStageInfo>
            {
                new DeltaVStageInfo(20.0, 10.0, new EngineData(0.1f, new FloatCurve((0f, 310f), (1f, 280f)))),
                new DeltaVStageInfo(4.1, 4.1),
                new DeltaVStageInfo(4.0, 2.0, new EngineData(0.025f, new FloatCurve((0f, 345f), (1f, 85f)))),
            };
        }

        // The trip to the target's low orbit
        public static readonly (string destination, double cost)[] Legs = { ("Kerbin Low Orbit", 3400.0), ("Mun Intercept", 860.0), ("Mun Low Orbit", 310.0) };

        // Sets the trip planner's target and its legs, each a destination and its cost in m/s
        public void Plan(string target, params (string destination, double cost)[] legs)
        {
            Game.TripPlanner.TargetCelestialBodyName = target;
            Game.TripPlanner.TripEdgeData.Data.Clear();
            foreach (var leg in legs)
                Game.TripPlanner.TripEdgeData.Data.Add(new TripEdge { Properties = { ["Destination"] = new DataProperty(leg.destination), ["Cost"] = new DataProperty(leg.cost) } });
        }

        public void Frames(int count = 2)
        {
            for (int i = 0; i < count; i++)
            {
                Game.UniverseModel.UniversalTime += 1.0;
                Plugin.Update();
            }
        }

        // Each view shows its own HUD, and flight has the vessel active
        public void Send(GameState state)
        {
            var flying = state == GameState.FlightView || state == GameState.Map3DView;
            Builder.Root.SetActive(state == GameState.VehicleAssemblyBuilder);
            Flight.Root.SetActive(flying);
            Game.ViewController.ActiveVehicle = flying ? new VesselVehicle { SimVessel = Vessel } : null;
            Game.Messages.Publish(new GameStateChangedMessage { CurrentState = state });
        }

        // A delta-v calculation, by default for the launch assembly
        public void SendDeltaV(VesselDeltaVComponent deltaV = null)
        {
            Game.Messages.Publish(new VesselDeltaVCalculationMessage { DeltaVComponent = deltaV ?? Assembly.VesselDeltaV });
        }

        public static string Print(Hud hud)
        {
            var text = new StringBuilder();
            for (int stage = hud.Stack.transform.childCount - 2; stage > 0; stage--)
                text.AppendLine($"  Stage {stage}: {hud.DeltaV(stage)}   {hud.Situation(stage)}");
            return text.AppendLine("  Total: " + hud.Total.text).ToString();
        }
    }

    // One stock staging UI: the stack of stage cards, the expand toggle and the delta-v total
    public class Hud
    {
        public readonly GameObject Root, Stack;
        public readonly ToggleExtended Toggle;
        public readonly TextMeshProUGUI Total;

        public Hud(string root, string content, string total)
        {
            Root = Make(null, root).gameObject;
            Stack = Make(Root.transform, content + "/Stages").gameObject;
            Make(Stack.transform, "GRP-Stack-Header");
            Make(Stack.transform, "GRP-Stack-Spacer");
            for (int stage = Host.Stages().Count; stage > 0; stage--)
            {
                var card = Make(Stack.transform, "Stage " + stage);
                Make(card, "Stage Delta V Info").gameObject.AddComponent<TextMeshProUGUI>().text = "0";
                var parts = Make(card, "GRP-Parts");
                parts.gameObject.SetActive(false);
                Make(parts, "GRP-Part/GRP-Part-Info/ICO-Part");
                Make(parts, "GRP-Part/GRP-Part-Info/TXT-Part");
                Make(parts, "GRP-Part/GRP-Part-Resources/TXT-Fuel");
                Make(parts, "GRP-Part/GRP-Part-Resources/TXT-Oxidizer");
            }

            var toggle = Make(Root.transform, content + "/MSK-Expand-Toggle/BTN-Expand-Staging");
            Toggle = toggle.gameObject.AddComponent<ToggleExtended>();
            foreach (var graphic in new[] { "IMG-Background", "IMG-Frame", "IMG-Arrow-Left", "IMG-Arrow-Right" })
                Make(toggle, graphic);
            Total = Make(Root.transform, total).gameObject.AddComponent<TextMeshProUGUI>();
        }

        // Finds or adds each object of a '/' path below parent (below the roots when null)
        private static Transform Make(Transform parent, string path)
        {
            foreach (var name in path.Split('/'))
            {
                var found = parent == null ? GameObject.Find(name)?.transform : parent.FindChildren(name, false)?.First();
                if (found == null)
                {
                    found = new GameObject(name).transform;
                    found.SetParent(parent);
                }
                parent = found;
            }
            return parent;
        }

        public GameObject Card(int stage) { return Stack.transform.GetChild(Stack.transform.childCount - stage).gameObject; }

        public string DeltaV(int stage) { return Card(stage).transform.FindChildRecursive("Stage Delta V Info").GetComponent<TextMeshProUGUI>().text; }

        // The situation and TWR text that the plug-in adds, or null
        public string Situation(int stage) { return Card(stage).transform.FindChildRecursive("GRP-Part-Info").GetComponent<TextMeshProUGUI>()?.text; }

        // Button 0 is the previous body's, 1 the next body's
        public void Click(int stage, int button) { Card(stage).transform.FindChildren("BTN-Expand-Staging(Clone)", true)?.ElementAt(button).GetComponent<ToggleExtended>().Click(); }
    }
}
