/*
 * Scripted player actions for cutscenes and rewards, carried out through the character, miner and
 * lantern components on the same object, which are fetched in Awake. The async moves feed input to
 * the character every frame until it is close enough, then zero that input; the other actions hand
 * off directly to a component or to the inventory.
 */
using Core.Infrastructure.Foundation;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace GamePlay
{
    /// <summary>
    ///     Сценарные действия игрока: катсцены и награды ведут персонажа через его же компоненты.
    /// </summary>
    public class CharacterActions : Singleton<CharacterActions>
    {
        /// <summary>
        /// Arrival tolerance in world units, measured on a single axis.
        /// </summary>
        private const float ArriveDistance = 0.05f;

        private CharacterMain character;
        private PlayerMiner miner;
        private PlayerLantern lantern;

        protected override void Awake()
        {
            base.Awake();
            character = GetComponent<CharacterMain>();
            miner = GetComponent<PlayerMiner>();
            lantern = GetComponent<PlayerLantern>();
        }

        public async UniTask MoveTo(Transform point)
        {
            // Only the x distance counts, so a target above or below still counts as reached once
            // its x matches within 0.05.
            while (Mathf.Abs(point.position.x - transform.position.x) > ArriveDistance)
            {
                character.SetMove(Mathf.Sign(point.position.x - transform.position.x));
                await UniTask.Yield();
            }

            character.SetMove(0f);
        }

        // Лезет по лестнице, пока не поднимется (спустится) до точки или пока лестница не кончится.
        public async UniTask ClimbTo(Transform point)
        {
            // The direction is fixed at the start, from the sign of the height difference to the
            // point.
            float direction = Mathf.Sign(point.position.y - transform.position.y);
            character.SetClimb(direction);
            character.TryStartClimbing();
            // The product stays positive while the point is still ahead; the loop also ends as
            // soon as the character is no longer climbing, e.g. at the end of the ladder or if
            // climbing never started.
            while (character.IsClimbing && (point.position.y - transform.position.y) * direction > ArriveDistance)
            {
                await UniTask.Yield();
            }

            character.SetClimb(0f);
        }

        public async UniTask Jump(float direction, float seconds)
        {
            // Horizontal input is held for the whole wait, so the jump carries the character
            // sideways until the time is up.
            character.SetMove(direction);
            character.Jump();
            await Cutscene.Wait(seconds);
            character.SetMove(0f);
        }

        public void Stop() => character.Stop();

        public void TurnRight() => character.SetFacing(1f);

        public void GiveLantern() => lantern.GiveLantern();

        public void UpgradePickaxe() => miner.UpgradePickaxe();

        public void UpgradeLantern() => lantern.UpgradeLantern();

        /// <summary>
        /// The inventory upgrade goes through the Inventory singleton, not a component on this
        /// object.
        /// </summary>
        public void UpgradeInventory() => Inventory.I.UpgradeInventory();
    }
}
