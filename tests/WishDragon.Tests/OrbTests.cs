/*
 * Checks how star orbs are placed each level, how the altar is positioned against the truck walls,
 * how carried orbs are inserted, and how orb materials are drawn and tinted. Orb ownership lives
 * in State.OrbMask, where bit n-1 stands for orb n. Level setup only hides orbs whose bit is
 * clear, and insertion at the altar sets the bit and destroys the orb. Materials are generated
 * once in Plugin.OrbMaterials and later follow colour and glow settings without being rebuilt.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace WishDragon.Tests
{
    public class OrbTests
    {
        [Fact]
        public void EachLevelHidesMissingOrbsOutsideTheTruck()
        {
            Session.Fresh(level: false);
            Plugin.MinOrbs.Value = 2;
            Plugin.MaxOrbs.Value = 3;
            // Bits 0 and 2 set mean orbs 1 and 3 are already held, so only the other five may be
            // hidden.
            State.SetOrbMask(0b0000101);
            // A granted-wish state, which loading a level must reset to 0.
            State.SetDragonState(102);
            var log = Session.Run("level");

            var orbs = Session.Orbs();
            Assert.InRange(orbs.Length, 2, 3);
            Assert.Equal(orbs.Length, orbs.Select(o => o.number).Distinct().Count());
            Assert.DoesNotContain(orbs, o => o.number == 1 || o.number == 3);
            // Orbs must land beyond z = 3, which this level's truck does not reach.
            Assert.All(orbs, o => Assert.True(o.transform.position.z > 3f, "hidden inside the truck"));
            Assert.Contains($"{orbs.Length} star orb(s) hidden in this level.", log);
            // A granted wish is over with the level.
            Assert.Equal(0, State.DragonState);

            // The maximum wins over the minimum.
            Plugin.MinOrbs.Value = 3;
            // With a maximum below the minimum the maximum applies, so zero orbs are hidden.
            Plugin.MaxOrbs.Value = 0;
            Assert.Contains("0 star orb(s) hidden", Session.Run("level"));
            Assert.Empty(Session.Orbs());
        }

        [Fact]
        public void AltarHangsOnTheChosenWallOrFloatsOrIsSkipped()
        {
            Session.Fresh(level: false);
            // Without a configured wall the first of the detected walls is used.
            Assert.Contains("Altar: 6 wall(s) found, using wall 0", Session.Run("level"));
            var first = Session.Altar().transform;
            Assert.Equal(1.4f, first.position.y, 2);
            Assert.Equal(1.98f, Mathf.Abs(first.position.x), 2);

            Plugin.AltarHeight.Value = 2f;
            Plugin.AltarSideOffset.Value = 1f;
            Session.Run("level");
            var moved = Session.Altar().transform.position;
            Assert.Equal(2f, moved.y, 2);
            Assert.Equal(first.position.x, moved.x, 2);
            // The side offset slides the altar along the wall (here the z axis) without moving it
            // off the wall in x.
            Assert.Equal(1f, Mathf.Abs(moved.z - first.position.z), 2);

            Plugin.AltarWall.Value = 1;
            Assert.Contains("using wall 1", Session.Run("level"));
            Assert.NotEqual(moved, Session.Altar().transform.position);

            // In a level with no flat wall the altar is still placed, just not hung on a wall.
            Assert.Contains("no flat wall found", Session.Run("level open"));
            Assert.NotNull(Session.Altar());

            Assert.Contains("No truck in this level, altar skipped.", Session.Run("shop"));
            Assert.Null(Session.Altar());
        }

        [Fact]
        public void OrbsCarriedToTheAltarGoIn()
        {
            Session.Fresh(level: false);
            Plugin.MinOrbs.Value = Plugin.MaxOrbs.Value = 7;
            Session.Run("level");
            var altar = Session.Altar().transform;
            var orbs = Session.Orbs();

            // Placed 0.2 beyond InsertDistance along the forward axis, the orb is just out of
            // reach and must stay uninserted.
            orbs[0].transform.position = altar.position + altar.forward * (Plugin.InsertDistance.Value + 0.2f);
            Session.Wait(0.5f);
            // Unity's overloaded == reports a destroyed object as null, which Assert.NotNull would
            // not see, so comparisons are used for orbs here.
            Assert.True(orbs[0] != null);
            Assert.Equal(0, State.OrbMask);

            foreach (var orb in orbs.Take(6)) orb.transform.position = Session.AtAltar;
            var log = Session.Wait(0.5f);
            Assert.Contains("Star orb 1 inserted (", log);
            Assert.Contains("Star Orb inserted (6/7)", log);
            Assert.Equal(0b0111111, State.OrbMask);
            Assert.True(orbs[0] == null);
            // Each held orb lights its own numbered child on the altar; orb 7 is not yet in, so
            // its child stays hidden.
            Assert.True(altar.Find("Orb 6").gameObject.activeSelf);
            Assert.False(altar.Find("Orb 7").gameObject.activeSelf);

            orbs[6].transform.position = Session.AtAltar;
            Assert.Contains("All seven are in the altar! Type \"wake up chubuk\" in chat", Session.Wait(0.5f));

            // The next level's altar shows them all, without announcing them again.
            Assert.DoesNotContain("inserted", Session.Run("level"));
            // Loading a level rebuilds the altar from the mask, so all seven children show again.
            Assert.All(Enumerable.Range(1, 7), n => Assert.True(Session.Altar().transform.Find($"Orb {n}").gameObject.activeSelf));
        }

        [Fact]
        public void EachOrbShowsItsNumberOfStarsAndTakesNewColours()
        {
            Session.Fresh(level: false);
            for (int n = 1; n <= 7; n++)
            {
                // Orb n's emission mask holds n stars twice, so orb 3 must show 6 separate shapes.
                var glow = (Texture2D)Plugin.OrbMaterials[n - 1].GetTexture("_EmissionTexture");
                // Once on the front and once on the back.
                Assert.Equal(2 * n, Blobs(glow));
            }

            var material = Plugin.OrbMaterials[0];
            var painted = (Texture2D)material.GetTexture("_BaseTexture");
            // Orb 1's single star sits in the middle of its front, a quarter of the way round.
            Assert.Equal(Plugin.StarColor.Value, painted.GetPixel(painted.width / 4, painted.height / 2));
            Assert.Equal(Plugin.OrbColor.Value, painted.GetPixel(0, 0));

            Plugin.StarColor.Value = new Color(1f, 0f, 0f);
            Assert.Equal(new Color(1f, 0f, 0f) * Plugin.StarGlow.Value, material.GetColor("_EmissionColor"));
            Plugin.StarGlow.Value = 2f;
            // Multiplying a Color by a float scales alpha too, so red (1,0,0,1) times glow 2 gives
            // (2,0,0,2).
            Assert.Equal(new Color(2f, 0f, 0f, 2f), material.GetColor("_EmissionColor"));
        }

        // Separate white shapes in a mask; a star's tips may touch their neighbours by a corner only.
        private static int Blobs(Texture2D mask)
        {
            // Pixels are marked seen when first reached, so each white pixel starts or joins
            // exactly one shape.
            var seen = new HashSet<(int, int)>();
            int count = 0;
            for (int y = 0; y < mask.height; y++)
                for (int x = 0; x < mask.width; x++)
                {
                    // Red at 0.5 or more counts as white; dark or already visited pixels are
                    // skipped.
                    if (mask.GetPixel(x, y).r < 0.5f || !seen.Add((x, y))) continue;
                    count++;
                    var todo = new Stack<(int x, int y)>();
                    todo.Push((x, y));
                    while (todo.Count > 0)
                    {
                        var (px, py) = todo.Pop();
                        // All eight neighbours are tried, so shapes touching only at a diagonal
                        // are counted as one.
                        for (int nx = px - 1; nx <= px + 1; nx++)
                            for (int ny = py - 1; ny <= py + 1; ny++)
                                if (nx >= 0 && ny >= 0 && nx < mask.width && ny < mask.height && mask.GetPixel(nx, ny).r >= 0.5f && seen.Add((nx, ny)))
                                    todo.Push((nx, ny));
                    }
                }
            return count;
        }
    }
}
