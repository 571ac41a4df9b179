/*
 * Marks a spawned regular customer and exposes its character, falling back to a GetComponent
 * lookup on the same object that is cached on first access.
 */
using UnityEngine;

[DisallowMultipleComponent]
public sealed class RegularOrderCustomer : MonoBehaviour
{
    [SerializeField] private AbstractCharacter character;

    public AbstractCharacter Character
    {
        get
        {
            if (character == null)
            {
                character = GetComponent<AbstractCharacter>();
            }

            return character;
        }
    }
}
