/*
 * Lets the player hit enemies. A direction is turned into a small circle placed at the miner's
 * reach from the attack origin. The enemy-layer collider found there is resolved to a living
 * Health, which then takes damage equal to the pickaxe power. HasTarget and TryHit both go through
 * FindTarget, so a probe and a real hit use the same geometry.
 */
using UnityEngine;

namespace GamePlay
{
    public sealed class PlayerCombat : MonoBehaviour
    {
        [SerializeField]
        [Min(0.05f)]
        private float attackRadius = 0.35f;
        [SerializeField]
        private PlayerMiner playerMiner;
        [SerializeField]
        private Transform attackOrigin;
        [SerializeField]
        private LayerMask enemyMask;

        /// <summary>
        /// With no PlayerMiner found, damage falls back to 1, so combat still works without the
        /// mining component.
        /// </summary>
        public int Damage => playerMiner != null ? playerMiner.PickaxePower : 1;

        private void Awake()
        {
            if (playerMiner == null)
            {
                playerMiner = GetComponent<PlayerMiner>();
            }
        }

        public bool HasTarget(Vector2 direction)
        {
            return FindTarget(direction) != null;
        }

        public bool TryHit(Vector2 direction)
        {
            Health target = FindTarget(direction);
            if (target == null)
            {
                return false;
            }

            // The result is whatever TakeDamage reports, so a hit that the Health rejects also
            // counts as a miss.
            return target.TakeDamage(Damage);
        }

        private Health FindTarget(Vector2 direction)
        {
            // A zero direction can't be normalised and has no facing, so no target is reported.
            if (direction.sqrMagnitude <= Mathf.Epsilon)
            {
                return null;
            }

            direction.Normalize();
            Vector2 origin = attackOrigin != null ? (Vector2)attackOrigin.position : (Vector2)transform.position;
            // Reach is shared with mining. For example, origin (0,0), direction (0,2) and
            // MiningDistance 1 give a circle centred at (0,1) with radius 0.35.
            float distance = playerMiner != null ? playerMiner.MiningDistance : 1f;
            Vector2 center = origin + direction * distance;
            // OverlapCircle returns a single collider, so when several enemies overlap the circle
            // only that one is considered.
            Collider2D collider = Physics2D.OverlapCircle(center, attackRadius, enemyMask);
            if (collider == null)
            {
                return null;
            }

            // Searching parents lets a child hitbox collider resolve to the Health on its root. A
            // dead Health is treated as no target, so TryHit returns false instead of hitting a
            // corpse.
            Health health = collider.GetComponentInParent<Health>();
            return health != null && !health.IsDead ? health : null;
        }
    }
}
