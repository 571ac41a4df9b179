/*
 * Identifies scenes by number, with None at -1 below the scenes 0 to 2.
 */
using Core.Infrastructure.Foundation;
using UnityEngine.SceneManagement;

public enum GameScene
{
    None = -1,
    Bootstrap = 0,
    MainMenu = 1,
    LevelGame = 2,
}
