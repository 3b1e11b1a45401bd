// Stand-in for the game's own API (the KSP.* namespaces): the game instance and its message centre,
// the universe's bodies, the trip planner, the active vessel and the builder's launch assembly with
// their per-stage delta-v, and the staging stack's expand toggle. Only what the plug-in and the
// example host call.
using System;
using System.Collections.Generic;
using System.Linq;
using KSP.Api;
using KSP.Game;
using KSP.OAB;
using KSP.Sim.DeltaV;
using KSP.Sim.impl;
using KSP.Messages;
using UnityEngine;
using UnityEngine.Events;

namespace KSP.Api
{
    /// <summary>A property of a trip leg, holding its boxed value.</summary>
    public class DataProperty
    {
        private readonly object value;

        public DataProperty(object value) { this.value = value; }

        public object GetObject() { return value; }
    }
}

namespace KSP.Messages
{
    public class MessageCenterMessage { }

    public class GameStateChangedMessage : MessageCenterMessage
    {
        public GameState CurrentState;
    }

    public class VesselDeltaVCalculationMessage : MessageCenterMessage
    {
        public VesselDeltaVComponent DeltaVComponent;
    }

    public class MessageCenter
    {
        private readonly Dictionary<Type, List<Action<MessageCenterMessage>>> subscribers = new Dictionary<Type, List<Action<MessageCenterMessage>>>();

        public void Subscribe<T>(Action<MessageCenterMessage> callback) where T : MessageCenterMessage
        {
            if (!subscribers.ContainsKey(typeof(T))) subscribers[typeof(T)] = new List<Action<MessageCenterMessage>>();
            subscribers[typeof(T)].Add(callback);
        }

        /// <summary>Delivers the message to the subscribers of its type.</summary>
        public void Publish(MessageCenterMessage message)
        {
            if (subscribers.TryGetValue(message.GetType(), out var callbacks))
                foreach (var callback in callbacks.ToList())
                    callback(message);
        }
    }
}

namespace KSP.Game
{
    public enum GameState
    {
        MainMenu,
        KerbalSpaceCenter,
        VehicleAssemblyBuilder,
        FlightView,
        Map3DView,
    }

    public class GameManager
    {
        public static GameManager Instance { get; set; }
        public GameInstance Game { get; set; }
    }

    public class GameInstance
    {
        public MessageCenter Messages { get; } = new MessageCenter();
        public UniverseModel UniverseModel { get; } = new UniverseModel();
        public TripPlanner TripPlanner { get; } = new TripPlanner();
        public ViewController ViewController { get; } = new ViewController();
        public OABManager OAB { get; } = new OABManager();
    }

    public class TripPlanner
    {
        public string TargetCelestialBodyName { get; set; } = "";
        public TripEdgeData TripEdgeData { get; } = new TripEdgeData();
    }

    /// <summary>The trip's legs, each with its "Destination" and its "Cost" in m/s.</summary>
    public class TripEdgeData
    {
        public List<TripEdge> Data = new List<TripEdge>();
    }

    public class TripEdge
    {
        public Dictionary<string, DataProperty> Properties = new Dictionary<string, DataProperty>();
    }

    public class ViewController
    {
        public VesselVehicle ActiveVehicle;

        public VesselVehicle GetActiveVehicle(bool checkValid) { return ActiveVehicle; }
    }
}

namespace KSP.OAB
{
    public class OABManager
    {
        public ObjectAssemblyBuilder Current;
    }

    public class ObjectAssemblyBuilder
    {
        public AssemblyStats Stats = new AssemblyStats();
    }

    public class AssemblyStats
    {
        public ObjectAssembly MainAssembly;
    }

    public class ObjectAssembly
    {
        public VesselDeltaVComponent VesselDeltaV;

        /// <summary>True for the builder's main assembly, the one that launches.</summary>
        public bool IsLaunchAssembly() { return GameManager.Instance.Game.OAB.Current?.Stats.MainAssembly == this; }
    }
}

namespace KSP.Sim.impl
{
    public class UniverseModel
    {
        public double UniversalTime;
        public CelestialBodyComponent HomeWorld;
        public List<CelestialBodyComponent> Bodies = new List<CelestialBodyComponent>();

        public CelestialBodyComponent FindCelestialBodyByName(string name) { return Bodies.FirstOrDefault(b => b.Name == name); }
        public List<CelestialBodyComponent> GetAllCelestialBodies() { return Bodies; }
    }

    public class CelestialBodyComponent
    {
        public string Name;
        public bool hasAtmosphere;
        // Metres, m/s², metres and kPa
        public double atmosphereDepth, gravityASL, radius, pressureASL;

        /// <summary>kPa, falling from sea level to 0 at the top of the atmosphere.</summary>
        public double GetPressure(double altitude) { return hasAtmosphere && altitude < atmosphereDepth ? pressureASL * (1.0 - altitude / atmosphereDepth) : 0.0; }
    }

    public class VesselVehicle
    {
        public VesselComponent SimVessel;

        public VesselComponent GetSimVessel(bool checkValid) { return SimVessel; }
    }

    public class VesselComponent
    {
        public VesselDeltaVComponent VesselDeltaV;
    }
}

namespace KSP.Sim.DeltaV
{
    public class VesselDeltaVComponent
    {
        public List<DeltaVStageInfo> StageInfo = new List<DeltaVStageInfo>();
        public ObjectAssembly Ship;
    }

    public class DeltaVStageInfo
    {
        public const double G0 = 9.80665;

        public double DeltaVinVac, DeltaVActual, TWRVac, TWRActual, ThrustVac, IspVac, StartMass, EndMass, StageBurnTime;
        public List<DeltaVEngineInfo> EnginesActiveInStage;

        /// <summary>
        /// The game's vacuum figures for a stage burning from startMass to endMass (t) with these
        /// engines. The live figures (Actual) start equal to them.
        /// </summary>
        public DeltaVStageInfo(double startMass, double endMass, params EngineData[] engines)
        {
            StartMass = startMass;
            EndMass = endMass;
            EnginesActiveInStage = engines.Select(e => new DeltaVEngineInfo { Engine = e }).ToList();
            var flow = engines.Sum(e => e.maxFuelFlow);
            ThrustVac = engines.Sum(e => e.MaxThrustOutputAtm(false, true, 0.0, 0.0, 0.0, 0));
            IspVac = flow > 0f ? ThrustVac / (flow * G0) : 0.0;
            DeltaVinVac = DeltaVActual = IspVac * G0 * Math.Log(startMass / endMass);
            TWRVac = TWRActual = ThrustVac / (startMass * G0);
            StageBurnTime = flow > 0f ? (startMass - endMass) / flow : 0.0;
        }
    }

    public class DeltaVEngineInfo
    {
        public EngineData Engine;
    }

    public class EngineData
    {
        // Tonnes per second
        public float maxFuelFlow;
        public EngineModeData currentEngineModeData;

        public EngineData(float maxFuelFlow, FloatCurve atmosphereCurve)
        {
            this.maxFuelFlow = maxFuelFlow;
            currentEngineModeData = new EngineModeData { atmosphereCurve = atmosphereCurve };
        }

        /// <summary>Thrust in kN: fuel flow times the Isp at this pressure (atm) times g0.</summary>
        public float MaxThrustOutputAtm(bool runningActive, bool useThrustLimiter, double atmPressure, double atmTemp, double atmDensity, int engineModeIndex)
        {
            return maxFuelFlow * currentEngineModeData.atmosphereCurve.Evaluate((float)atmPressure) * (float)DeltaVStageInfo.G0;
        }
    }

    public class EngineModeData
    {
        // Isp in seconds by pressure in atm
        public FloatCurve atmosphereCurve;
    }

    public class FloatCurve
    {
        private readonly (float time, float value)[] keys;

        public FloatCurve(params (float time, float value)[] keys) { this.keys = keys.OrderBy(k => k.time).ToArray(); }

        /// <summary>Interpolates between the keys, holding the end values outside them.</summary>
        public float Evaluate(float time)
        {
            for (int i = 0; i < keys.Length; i++)
                if (time <= keys[i].time)
                    return i == 0 ? keys[0].value : keys[i - 1].value + (keys[i].value - keys[i - 1].value) * (time - keys[i - 1].time) / (keys[i].time - keys[i - 1].time);
            return keys[keys.Length - 1].value;
        }
    }
}

namespace KSP.UI.Flight
{
    public class ToggleExtended : Behaviour
    {
        public bool isOn;
        public UnityEvent ToggleClicked = new UnityEvent();
        public UnityEvent WhenTogglingOn = new UnityEvent();
        public UnityEvent WhenTogglingOff = new UnityEvent();

        /// <summary>A player's click: flips isOn, fires WhenTogglingOn or WhenTogglingOff, then ToggleClicked.</summary>
        public void Click()
        {
            isOn = !isOn;
            (isOn ? WhenTogglingOn : WhenTogglingOff).Invoke();
            ToggleClicked.Invoke();
        }

        // Listeners added at run time are not copied
        internal override Component CopyTo(GameObject owner)
        {
            var copy = (ToggleExtended)base.CopyTo(owner);
            copy.ToggleClicked = new UnityEvent();
            copy.WhenTogglingOn = new UnityEvent();
            copy.WhenTogglingOff = new UnityEvent();
            return copy;
        }
    }
}
