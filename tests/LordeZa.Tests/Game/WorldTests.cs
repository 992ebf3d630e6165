using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace LordeZa.Tests.Game
{
    public class WorldTests : GameTest
    {
        public WorldTests(GameServerFixture server) : base(server) { }

        [Fact]
        public void Explore()
        {
            LogIn();
            Frames(60);
            var names = UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.parent == null).Select(t => t.name + (t.gameObject.activeInHierarchy ? "" : "(off)") + "@" + t.position);
            System.IO.File.WriteAllText("/tmp/j8a/names.txt", string.Join("\n", names) + "\n----\n" + string.Join("\n", Log));
        }
    }
}
