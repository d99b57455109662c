/*
 * Opens chests with chosen contents for various sets of seated players. It asserts how many tarot
 * pickups the chest drops, and how many pickups a separate tarot spawn hands to its callback. That
 * callback count is also checked again after frames have run.
 */
using System.Linq;
using Unify.Input;
using UnityEngine;
using Xunit;

public sealed class ChestTests : World
{
    private const InventoryItem.ITEM_TYPE Tarot = InventoryItem.ITEM_TYPE.TRINKET_CARD;

    private Interaction_Chest OpenChest(InventoryItem.ITEM_TYPE contents)
    {
        Interaction_Chest chest = Make<Interaction_Chest>();
        chest.Contents = contents;
        chest.OnInteract(Players[0].state);
        return chest;
    }

    private static int TarotDrops(Interaction_Chest chest)
    {
        return chest.Drops.Count(d => d.type == Tarot);
    }

    private static int SpawnTarotAt(float x)
    {
        int spawned = 0;
        InventoryItem.Spawn(Tarot, 1, new Vector3(x, 0f, 0f), 0f, _ => spawned++);
        return spawned;
    }

    [Fact]
    public void OneExtraTarotCardPerPlayerBeyondTwoAtMostTwo()
    {
        // The expected tarot drops go 1, 2 and 3 as Seat adds slots 0 and 1, then 2, then 3 and 4.
        Seat(0, 1);
        Assert.Equal(1, TarotDrops(OpenChest(Tarot)));
        Seat(2);
        Assert.Equal(2, TarotDrops(OpenChest(Tarot)));
        Seat(3, 4);
        Assert.Equal(3, TarotDrops(OpenChest(Tarot)));
    }

    [Fact]
    public void InputSlotsWithADeviceRaiseThePlayerCount()
    {
        Seat(0, 1);
        RewiredInputManager.GetPlayer(0).controllers.hasKeyboard = true;
        RewiredInputManager.GetPlayer(4).controllers.hasKeyboard = true;
        RewiredInputManager.GetPlayer(6).controllers.Joysticks.Add(new Rewired.Joystick());
        // Only two players are seated, yet slots 0, 4 and 6 have a device, and the chest must drop
        // two tarot cards, as with three players above.
        Assert.Equal(2, TarotDrops(OpenChest(Tarot)));
    }

    [Fact]
    public void ATarotCardSpawnedNearAChestThatRolledAnotherRewardGetsTheExtras()
    {
        Seat(0, 1, 2);
        Interaction_Chest chest = OpenChest(InventoryItem.ITEM_TYPE.GOLD);
        Assert.Single(chest.Drops);
        // The chest stays at the origin, so a spawn 7 units away must give one pickup and one 5
        // units away must give two.
        Assert.Equal(1, SpawnTarotAt(7f));
        Assert.Equal(2, SpawnTarotAt(5f));
    }

    [Fact]
    public void TheFallbackOutlivesTheChestInstanceForSixSecondsThenTheWindowsClose()
    {
        Seat(0, 1, 2);
        OpenChest(InventoryItem.ITEM_TYPE.GOLD);
        // With Instance cleared, the chest can no longer be reached through that static field.
        Interaction_Chest.Instance = null;
        Frames.Run(5f);
        Assert.Equal(2, SpawnTarotAt(0f));
        OpenChest(InventoryItem.ITEM_TYPE.GOLD);
        // Nine more seconds follow the second chest, after which a spawn at the origin must give a
        // single pickup.
        Frames.Run(9f);
        Assert.Equal(1, SpawnTarotAt(0f));
    }
}
