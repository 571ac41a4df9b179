using GamePlay;
using Host;
using UnityEngine;
using UnityEngine.Tilemaps;
using Xunit;

namespace Game.Tests
{
    /// Faults found by playing the story through from the main menu.
    public class PlaythroughTests
    {
        [Fact]
        public void The_player_walks_away_from_a_wall_he_was_pushed_against()
        {
            Play.Debug();
            Play.Run("wait 2");
            GameModeController.I.SetArea(AreaMode.Mine);
            var ground = GameObject.Find("Ground").GetComponent<Tilemap>();
            for (int x = 9; x <= 11; x++) ground.SetTile(new Vector3Int(x, -12, 0), null);
            // Where the secret room's left wall left him, a hair inside it after the physics' rounding.
            CharacterMain.I.transform.position = new Vector3(9.2999935f, -11.6f, 0f);
            Play.Run("hold d\nwait 30\nrelease d");
            Assert.True(CharacterMain.I.transform.position.x > 10f);
        }
    }
}
