using UnityEngine;

/// <summary>
/// Main behaviour of a horseman colonist
/// </summary>
public class CharacterHorse : AbstractCharacter
{
}
