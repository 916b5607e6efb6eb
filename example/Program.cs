// The host's part, and no more: BepInEx loads the plug-in, then the game spawns one clown valuable, presses its
// nose PRESSES times one game second apart, lets its countdown run out, and quits.
// dotnet run --project example -- PRESSES [VIEWID] [single|host|client]
using System;
using System.Linq;
using System.Reflection;
using BepInEx;
using Photon.Pun;
using UnityEngine;

namespace WelreRo.Example
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            int presses = int.Parse(args[0]);
            int viewId = args.Length > 1 ? int.Parse(args[1]) : 1;
            string mode = args.Length > 2 ? args[2] : "single";
            SemiFunc.multiplayer = mode != "single";
            SemiFunc.masterClient = mode == "host";

            // BepInEx: the [BepInPlugin] class of the plug-in's assembly, added to a new GameObject.
            Type pluginType = Assembly.Load("PressYourLuckCrown").GetTypes().First(type => type.GetCustomAttribute<BepInPlugin>() != null);
            GameObject manager = new GameObject("BepInEx_Manager");
            manager.AddComponent(pluginType);

            // The game: its enemy director and one clown valuable.
            new GameObject("EnemyDirector").AddComponent<EnemyDirector>();
            GameObject clown = new GameObject("Valuable Clown");
            ClownTrap clownTrap = clown.AddComponent<ClownTrap>();
            ValuableObject valuableObject = clown.AddComponent<ValuableObject>();
            clown.AddComponent<PhotonView>().ViewID = viewId;
            PhysGrabObject physGrabObject = clown.AddComponent<PhysGrabObject>();
            PhysGrabObjectImpactDetector detector = clown.AddComponent<PhysGrabObjectImpactDetector>();
            clown.AddComponent<ParticleScriptExplosion>();

            MonoBehaviour.PassTime(1f);
            Console.WriteLine("Spawned: $" + valuableObject.dollarValueCurrent);

            // A dead clown is gone from the game: no more presses.
            for (int press = 1; press <= presses && !physGrabObject.dead; press++)
            {
                clownTrap.TrapActivate();
                Console.WriteLine("Press " + press + ": $" + valuableObject.dollarValueCurrent +
                    " (durability " + detector.durability + ", fragility " + detector.fragility + ")");
                MonoBehaviour.PassTime(1f);
            }

            while (clownTrap.trapActive)
            {
                MonoBehaviour.PassTime(1f);
            }

            // The explosion goes off in the frame after the countdown's end.
            MonoBehaviour.PassTime(1f);
            UnityEngine.Object.Destroy(manager);
        }
    }
}
