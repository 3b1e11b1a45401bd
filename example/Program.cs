// Plays the host: loads the plug-in, then sends what a player's actions make the game send and
// prints the stage cards after each step.
using System;
using Example;
using KSP.Game;

var host = new Host();
Step("Vehicle builder", host.Builder, () => { host.Send(GameState.VehicleAssemblyBuilder); host.SendDeltaV(); host.Frames(); });
Step("Expand toggle clicked", host.Builder, () => host.Builder.Toggle.Click());
Step("Stage 3's next-body button clicked", host.Builder, () => { host.Builder.Click(3, 1); host.Frames(); });
Step("Flight", host.Flight, () => { host.Send(GameState.FlightView); host.SendDeltaV(); host.Frames(); });
Step("Map view", host.Flight, () => { host.Send(GameState.Map3DView); host.SendDeltaV(); host.Frames(); });

void Step(string name, Hud hud, Action action)
{
    action();
    Console.WriteLine(name);
    Console.Write(Host.Print(hud));
}
