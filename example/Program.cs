// The host's part, played in the stand-in world: loads the plug-in as BepInEx would, seats the
// players, and plays each game event once, running frames until it settles.
using System;
using System.Linq;
using COTLMultiplayerTarotAddon;
using MMBiomeGeneration;
using src.UINavigator;
using UnityEngine;

/// <summary>
/// Checks the command line, then builds the scene in a set order: the plug-in and UI navigator
/// objects, the seated players and the biome. It then plays four events through Play, each with a
/// fixed choice of player, and at the end prints how many tarot cards the chest dropped.
/// </summary>
internal static class Program
{
    private static int Main(string[] args)
    {
        int players = 0;
        int starter = 0;
        // Valid forms are one count from 1 to 8 and an optional starting slot below it; for
        // example "3 1" seats slots 0 to 2 and lets P2 start. "3 3" is rejected, and any failure
        // exits with code 2.
        if (args.Length < 1 || args.Length > 2 || !int.TryParse(args[0], out players) || players < 1 || players > 8 ||
            (args.Length == 2 && (!int.TryParse(args[1], out starter) || starter < 0 || starter >= players)))
        {
            Console.Error.WriteLine("usage: dotnet run --project example -- <players 1-8> [<starting slot 0 to players-1>]");
            return 2;
        }

        // AddComponent sends Awake at once, so the plug-in's Awake runs before any player is
        // seated.
        new GameObject("BepInEx Manager").AddComponent<TarotAddonPlugin>();
        new GameObject("UI Navigator").AddComponent<UINavigatorNew>();
        // Each index in seated equals that player's slot and playerID, so seated[starter] is the
        // player in the starting slot.
        PlayerFarming[] seated = Enumerable.Range(0, players).Select(CoopManager.SpawnPlayer).ToArray();

        Console.WriteLine("== Biome generated");
        new GameObject("Biome").AddComponent<BiomeGenerator>().Generate();

        Play("Tarot room taken by P" + (starter + 1), new GameObject("Tarot Room").AddComponent<Interaction_Tarot>(), seated[starter]);

        Shrines shrine = new GameObject("Tarot Shrine").AddComponent<Shrines>();
        shrine.TypeOfShrine = Shrines.ShrineType.TAROT;
        Play("Tarot shrine used by P" + (starter + 1), shrine, seated[starter]);

        // The last seated player buys the card; with one player that is the starter too.
        Play("Tarot card bought by P" + players, new GameObject("Tarot Card").AddComponent<Interaction_TarotCard>(), seated[players - 1]);

        Interaction_Chest chest = new GameObject("Chest").AddComponent<Interaction_Chest>();
        chest.Contents = InventoryItem.ITEM_TYPE.TRINKET_CARD;
        Play("Chest holding a tarot card opened by P" + (starter + 1), chest, seated[starter]);
        Console.WriteLine("Tarot cards dropped: " + chest.Drops.Count(d => d.type == InventoryItem.ITEM_TYPE.TRINKET_CARD));
        return 0;
    }

    /// <summary>
    /// Plays one event, runs frames until it settles, leaves it and prints what each player holds.
    /// </summary>
    private static void Play(string title, Interaction interaction, PlayerFarming player)
    {
        Console.WriteLine("== " + title);
        interaction.OnInteract(player.state);
        // Ten seconds is 200 frames of Frames.Step, well past the 0.5 s delay before cards are
        // given.
        Frames.Run(10f);
        // Deactivating sends OnDisable and stops any coroutines still owned by the object.
        interaction.gameObject.SetActive(false);
        // Sorting by playerID keeps the printout in slot order, whatever order players joined the
        // list.
        foreach (PlayerFarming p in PlayerFarming.players.OrderBy(p => p.playerID))
        {
            Console.WriteLine("P" + (p.playerID + 1) + " holds: " + string.Join(", ", p.HeldCards));
        }
    }
}
