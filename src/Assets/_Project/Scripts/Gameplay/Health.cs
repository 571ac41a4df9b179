/*
 * Keeps an integer health between zero and a serialized maximum, starting full, and reports every
 * change as Changed(current, max) and reaching zero as Died.
 */
using System;
using UnityEngine;

namespace GamePlay
{
    /// <summary>
    /// Универсальный компонент здоровья и урона.
    /// Подходит для игрока, врагов, боссов и разрушаемых объектов.
    /// </summary>
    public sealed class Health : MonoBehaviour
    {
        [SerializeField] [Min(1)] private int maxHealth = 5;
        [SerializeField] private bool destroyOnDeath;

        public int Current { get; private set; }
        public int Max => maxHealth;
        public bool IsDead => Current <= 0;

        public event Action<int, int> Changed;
        public event Action Died;

        private void Awake()
        {
            // Until Awake runs, Current is 0, so IsDead reads true.
            Current = maxHealth;
        }

        public bool TakeDamage(int damage)
        {
            // A dead object ignores damage, so Died fires once unless RestoreFull revives it.
            if (damage <= 0 || IsDead)
                return false;

            // Example: 3 health taking 10 damage leaves 0, not -7.
            Current = Mathf.Max(0, Current - damage);
            Changed?.Invoke(Current, maxHealth);

            if (Current <= 0)
            {
                Died?.Invoke();

                if (destroyOnDeath)
                    Destroy(gameObject);
            }

            return true;
        }

        public bool Heal(int amount)
        {
            if (amount <= 0 || IsDead || Current >= maxHealth)
                return false;

            // Example: 4 of 5 healed by 3 becomes 5.
            Current = Mathf.Min(maxHealth, Current + amount);
            Changed?.Invoke(Current, maxHealth);
            return true;
        }

        public void RestoreFull()
        {
            // Revives a dead object and raises Changed even when health was already full.
            Current = maxHealth;
            Changed?.Invoke(Current, maxHealth);
        }
    }
}
