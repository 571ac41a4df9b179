/*
 * Each physics step sets this enemy's horizontal velocity from the player obtained through
 * Singleton<CharacterMain>.I, chasing within detectionRange and stopping to hit the player's
 * Health once within attackRange. Only the X velocity is ever written, so vertical motion stays
 * with the Rigidbody2D's own physics. The enemy stands still while its own Health is dead, or when
 * the player is absent, not alive, or has no Health. Hits are rate-limited by a timestamp that
 * TryAttack advances.
 */
using Core.Infrastructure.Foundation;
using UnityEngine;

namespace GamePlay
{
    [RequireComponent(typeof(Rigidbody2D))]
    [RequireComponent(typeof(Health))]
    public sealed class SlimeEnemy : MonoBehaviour
    {
        [Header("Movement")]
        [SerializeField]
        [Min(0f)]
        private float moveSpeed = 1.5f;
        [SerializeField]
        [Min(0f)]
        private float detectionRange = 5f;

        [Header("Attack")]
        [SerializeField]
        [Min(0f)]
        private float attackRange = 0.8f;
        [SerializeField]
        [Min(1)]
        private int damage = 1;
        [SerializeField]
        [Min(0.05f)]
        private float attackCooldown = 1f;

        private Rigidbody2D body;
        private Health health;
        private float nextAttackTime;

        private void Awake()
        {
            body = GetComponent<Rigidbody2D>();
            health = GetComponent<Health>();
        }

        private void FixedUpdate()
        {
            if (health.IsDead)
            {
                body.linearVelocityX = 0f;
                return;
            }

            CharacterMain player = Singleton<CharacterMain>.I;
            if (player == null || !player.IsAlive || player.Health == null)
            {
                body.linearVelocityX = 0f;
                return;
            }

            Vector3 toPlayer = player.transform.position - transform.position;
            float distance = toPlayer.magnitude;
            // Distance is measured along every axis, so a player directly above or below can still
            // be out of range.
            if (distance > detectionRange)
            {
                body.linearVelocityX = 0f;
                return;
            }

            if (distance <= attackRange)
            {
                body.linearVelocityX = 0f;
                TryAttack(player.Health);
                return;
            }

            // Mathf.Sign returns 1 for zero, so a player straight above but outside attackRange
            // makes the slime move right; with toPlayer.x = -2 and moveSpeed 1.5 the velocity is
            // -1.5.
            body.linearVelocityX = Mathf.Sign(toPlayer.x) * moveSpeed;
        }

        private void TryAttack(Health playerHealth)
        {
            // nextAttackTime starts at 0, so the first hit in range lands at once.
            if (Time.time < nextAttackTime)
            {
                return;
            }

            // With attackCooldown 1, a hit at Time.time 10 blocks further hits until 11.
            nextAttackTime = Time.time + attackCooldown;
            playerHealth.TakeDamage(damage);
        }
    }
}
