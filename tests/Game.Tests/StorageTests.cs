/*
 * Exercises a slot-limited Storage component and a generic StateMachine. Each storage test builds
 * a fresh Storage with NewStorage and an Item with Ore, setting fields by name through Set. The
 * storage tests check stacking, removal with qualities, and transfer into an Inventory. The last
 * test checks the order and number of state events.
 */
using Core.Infrastructure.Foundation;
using Host;
using UnityEngine;
using Xunit;

namespace Game.Tests
{
    public class StorageTests
    {
        private static Item Ore(int stack) => ScriptableObject.CreateInstance<Item>().Set("title", "Руда").Set("maxStackSize", stack);

        private static Storage NewStorage(int capacity)
        {
            // Reset runs before the component is created, so each storage starts from a reset
            // engine loop rather than one left by an earlier test.
            EngineLoop.Reset();
            return new GameObject("Storage").AddComponent<Storage>().Set("capacity", capacity);
        }

        [Fact]
        public void Stacks_fill_before_new_slots_and_capacity_refuses_the_rest()
        {
            var storage = NewStorage(2);
            var ore = Ore(5);
            Assert.True(storage.TryAdd(ore, 3));
            Assert.True(storage.TryAdd(ore, 4));
            // With two slots of five, the 3 starts slot 0, then the 4 tops slot 0 up to 5 and puts
            // 2 in slot 1.
            Assert.Equal(new[] { 5, 2 }, new[] { storage.Stacks[0].amount, storage.Stacks[1].amount });
            // Only 3 units of room remain, so adding 4 fails as a whole; the later total of 10
            // shows that none of it was kept.
            Assert.False(storage.TryAdd(ore, 4));
            Assert.True(storage.TryAdd(ore, 3));
            Assert.Equal(10, storage.GetAmount(ore));
        }

        [Fact]
        public void Removing_gives_back_the_qualities_and_refuses_more_than_held()
        {
            var storage = NewStorage(5);
            var ore = Ore(10);
            storage.TryAdd(ore, 1, ItemQualityData.FromScore(0.2f));
            storage.TryAdd(ore, 1, ItemQualityData.FromScore(1f));
            Assert.False(storage.TryRemove(ore, 3));
            Assert.True(storage.TryRemove(ore, 2, out var removed));
            // The two removed units carry 0.2 and 1, and their combined score is 0.6.
            Assert.Equal(0.6f, ItemQualityData.Combine(removed).Score, 3);
            // Emptied stacks are dropped rather than left at zero.
            Assert.Empty(storage.Stacks);
        }

        [Fact]
        public void Transfer_moves_what_fits_and_keeps_the_rest()
        {
            var storage = NewStorage(3);
            var target = new GameObject("Inventory").AddComponent<Inventory>();
            var ore = Ore(5);
            storage.TryAdd(ore, 5, ItemQualityData.FromScore(0.5f));
            storage.TransferAllTo(target);
            Assert.Equal(5, target.GetAmount(ore));
            Assert.Equal(0.5f, target.Stacks[0].Quality.Score, 3);
            Assert.Empty(storage.Stacks);
        }

        [Fact]
        public void State_machine_raises_exit_enter_and_change_once_per_new_state()
        {
            var machine = new StateMachine<AreaMode>(AreaMode.Surface);
            var log = "";
            machine.Exited += s => log += "exit " + s + ";";
            machine.Entered += s => log += "enter " + s + ";";
            machine.Changed += (a, b) => log += a + ">" + b + ";";
            machine.Set(AreaMode.Mine);
            // Setting the state it already has raises nothing, so the log holds a single exit,
            // enter and change.
            machine.Set(AreaMode.Mine);
            Assert.Equal("exit Surface;enter Mine;Surface>Mine;", log);
        }
    }
}
