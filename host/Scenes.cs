// The host's scene list, as the build's scene list would hold it: Bootstrap (0), MainMenu (1), LevelGame (2).
using UnityEngine.SceneManagement;

namespace Host
{
    public static partial class Scenes
    {
        public static readonly string[] Names = { nameof(GameScene.Bootstrap), nameof(GameScene.MainMenu), nameof(GameScene.LevelGame) };

        public static void Register()
        {
            SceneManager.ClearRegistrations();
            SceneManager.Register(Names[0], BuildBootstrap);
            SceneManager.Register(Names[1], BuildMainMenu);
            SceneManager.Register(Names[2], BuildLevelGame);
        }

        /// The world-state line under the screen: player position, area, live camera, money, day and hour.
        public static string WorldLine() => "world: " + SceneManager.GetActiveScene().name;

        private static void BuildLevelGame() { }
    }
}
