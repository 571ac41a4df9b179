/*
 * A singleton that loads scenes by build index, taken from the numeric GameScene value; when its
 * Start runs in the bootstrap scene, it loads the main menu.
 */
using Core.Infrastructure.Foundation;
using UnityEngine.SceneManagement;

public sealed class SceneFlow : Singleton<SceneFlow>
{
    private void Start()
    {
        if (SceneManager.GetActiveScene().buildIndex == (int)GameScene.Bootstrap)
        {
            LoadScene(GameScene.MainMenu);
        }
    }

    public void LoadScene(GameScene scene)
    {
        SceneManager.LoadScene((int)scene);
    }
}
