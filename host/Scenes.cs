// The host's scene list, as the build's scene list would hold it: Bootstrap (0), MainMenu (1), LevelGame (2).
using System.Globalization;
using GamePlay;
using Unity.Cinemachine;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Host
{
    public static partial class Scenes
    {
        /// <summary>
        /// Register reads this array by index, so reordering it would pair the names with the wrong
        /// builders.
        /// </summary>
        public static readonly string[] Names = { nameof(GameScene.Bootstrap), nameof(GameScene.MainMenu), nameof(GameScene.LevelGame) };

        public static void Register()
        {
            // Clearing comes first so that only the three builders registered below are in place
            // after the call.
            SceneManager.ClearRegistrations();
            SceneManager.Register(Names[0], BuildBootstrap);
            SceneManager.Register(Names[1], BuildMainMenu);
            SceneManager.Register(Names[2], BuildLevelGame);
        }

        /// The world-state line under the screen: player position, area, live camera, money, day and hour.
        public static string WorldLine()
        {
            // Each later part is appended only when its object exists, so the line also works in
            // scenes without gameplay objects, where it can be just "world: MainMenu".
            var line = "world: " + SceneManager.GetActiveScene().name;
            if (CharacterMain.I != null)
            {
                var p = CharacterMain.I.transform.position;
                // The invariant culture with one decimal gives the same text in any locale, e.g.
                // position (3.14, -2) prints " player (3.1, -2.0)".
                line += string.Format(CultureInfo.InvariantCulture, " player ({0:0.0}, {1:0.0})", p.x, p.y);
            }
            if (GameModeController.I != null) line += " area " + GameModeController.I.Area.State;
            if (CinemachineCamera.Live != null) line += " camera " + CinemachineCamera.Live.name;
            if (ForgeManager.I != null) line += " money " + ForgeManager.I.Money;
            if (OrderCounter.I != null) line += " counter " + (OrderCounter.I.IsOpen ? "open" : "closed");
            var order = OrderSystem.I != null ? OrderSystem.I.CurrentOrder : null;
            // Shown only while an order is running, as title and progress out of amount, e.g. "
            // order Sword 2/5".
            if (order != null) line += $" order {order.Order.Title} {order.Progress}/{order.Order.Amount}";
            // The search is unsorted, so the order of customers in the line is not fixed; a
            // customer is listed only while its first child is active.
            foreach (var customer in Object.FindObjectsByType<CustomerMover>(FindObjectsSortMode.None))
            {
                var t = customer.transform;
                if (t.childCount > 0 && t.GetChild(0).gameObject.activeSelf) line += string.Format(CultureInfo.InvariantCulture, " {0} ({1:0.0})", t.name, t.position.x);
            }
            // The clock is found by a scene search on each call rather than through a singleton.
            var clock = Object.FindFirstObjectByType<DayNightController>();
            if (clock != null) line += string.Format(CultureInfo.InvariantCulture, " day {0} hour {1:0.0}", clock.CurrentDay, clock.Hour);
            return line;
        }

        /// <summary>
        /// The level scene is built from the mine part first, then the forge part.
        /// </summary>
        private static void BuildLevelGame()
        {
            BuildLevelMine();
            BuildLevelForge();
        }
    }
}
