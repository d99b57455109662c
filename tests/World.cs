using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using COTLMultiplayerTarotAddon;
using src.UINavigator;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// Loads the plug-in once, as the example does, with the console captured, and seats players
/// for each test; after a test, its objects leave and every chest window closes.
/// </summary>
public abstract class World : IDisposable
{
    private static readonly StringWriter LogWriter = new StringWriter();
    private readonly List<GameObject> _made = new List<GameObject>();

    static World()
    {
        Console.SetOut(TextWriter.Synchronized(LogWriter));
        new GameObject("BepInEx Manager").AddComponent<TarotAddonPlugin>();
        new GameObject("UI Navigator").AddComponent<UINavigatorNew>();
    }

    protected static string Log
    {
        get { return LogWriter.ToString(); }
    }

    protected static UINavigatorNew Navigator
    {
        get { return MonoSingleton<UINavigatorNew>.Instance; }
    }

    protected List<PlayerFarming> Players { get; } = new List<PlayerFarming>();

    protected PlayerFarming[] Seat(params int[] slots)
    {
        PlayerFarming[] seated = slots.Select(CoopManager.SpawnPlayer).ToArray();
        Players.AddRange(seated);
        _made.AddRange(seated.Select(p => p.gameObject));
        return seated;
    }

    protected T Make<T>() where T : Component
    {
        GameObject go = new GameObject(typeof(T).Name);
        _made.Add(go);
        return go.AddComponent<T>();
    }

    /// <summary>
    /// Starts an event and plays 20 s of frames. Returns the slots in the order their cards came,
    /// each checked to come while input was locked to that player.
    /// </summary>
    protected List<int> PlayTurns(Action start)
    {
        List<int> order = new List<int>();
        Dictionary<PlayerFarming, int> held = Players.ToDictionary(p => p, p => p.HeldCards.Count);
        start();
        for (int frame = 0; frame < 400; frame++)
        {
            Frames.Run(0f);
            foreach (PlayerFarming p in Players)
            {
                for (; held[p] < p.HeldCards.Count; held[p]++)
                {
                    Assert.Same(p, Navigator.AllowInputOnlyFromPlayer);
                    order.Add(p.playerID);
                }
            }
        }
        return order;
    }

    public void Dispose()
    {
        foreach (GameObject go in _made) go.SetActive(false);
        foreach (PlayerFarming p in Players) CoopManager.AllPlayerGameObjects[p.playerID] = null;
        for (int slot = 0; slot < 8; slot++)
        {
            Rewired.Player.ControllerHelper controllers = Unify.Input.RewiredInputManager.GetPlayer(slot).controllers;
            controllers.hasKeyboard = false;
            controllers.Joysticks.Clear();
        }
        Navigator.AllowInputOnlyFromPlayer = null;
        Frames.Run(11f);
    }
}
