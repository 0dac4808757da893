/*
 * Builds whole venue scenes for the range: each public builder lays down the playable surfaces as
 * a VenueGround returned through its out parameter, dresses the site with visuals through VenueKit
 * under root, and returns a VenueLook of sky, sun, fog and grading settings. Placements are given
 * in the site's own frame through site.At and site.AtLevel, as distance along the tee-to-target
 * line and then across it, so the same code fits any distance and heading. Props are asked of
 * kit.Model first, and where it returns null the private helpers at the bottom build a rough
 * version from boxes, cylinders and balls. Each builder seeds its own System.Random, so a venue
 * repeats exactly for the same site and the same set of loaded models.
 */
using LannoRex.Physics;
using UnityEngine;

namespace LannoRex.Game
{
    /// <summary>Bespoke sets for single venues. The Pier extrudes the fairway
    /// out to sea on pilings; the Pub Garden strings it through her own
    /// grounds.</summary>
    internal static class VenueScenes
    {
        /// <summary>
        /// Serves three roles on the pier: the skee lane starts this far behind the tee, this much
        /// is added past the lane's end when deciding whether a lane fits, and it is also the
        /// lane's half-width.
        /// </summary>
        private const float LaneBehind = 0.6f;
        /// <summary>A pier running out along the fairway's line over open water,
        /// with a round wooden deck at the target, a skee lane down its middle
        /// when there is room for one, and boats and a wreck around it.</summary>
        public static VenueLook Pier(VenueKit kit, Transform root, VenueSite site,
            IGround range, out VenueGround ground)
        {
            // Radius of the round deck at the target: 7 beyond the scoring radius but never under
            // 9, so a radius of 1 gives 9 and a radius of 3 gives 10.
            float target = Mathf.Max(site.Radius + 7f, 9f);
            // The fairway strip runs from 6 behind the tee to 2 past the far rim of the round
            // deck; distance 30 with target 9 gives 41.
            float length = site.Distance + target + 2f;
            // Water, deck and surfaces all sit 1.2 below the field height, and the sea visual
            // below uses the same level.
            float deckHeight = site.FieldHeight - 1.2f;
            // Water is the default surface, with a fairway strip over the pier's length, a fairway
            // disc matching the round deck and a tee disc of radius 2.5; the lane and board are
            // added to this same object afterwards.
            ground = new VenueGround(range, SurfaceType.Water, deckHeight)
                .Strip(site.At(-6f, 0f).x, site.At(-6f, 0f).z,
                       site.At(length, 0f).x, site.At(length, 0f).z, 5d, SurfaceType.Fairway)
                .Disc(site.Target.x, site.Target.z, target, SurfaceType.Fairway)
                .Disc(site.Tee.x, site.Tee.z, 2.5, SurfaceType.Tee);
            // The lane's end point, 0.15 short of the board's near edge: distance 10 and radius 1
            // give 8.85.
            float end = site.Distance - site.Radius - 0.15f;

            // Where a lane can run: out the deck itself, straight over its
            // centre line.
            float laneTee = -LaneBehind;
            float laneEnd = end + LaneBehind;
            float laneHalfWidth = LaneBehind;
            // A lane is built only when end plus 0.6 reaches 4, that is when end is at least 3.4:
            // distance 5 and radius 1 give 3.85 and a lane, while distance 4 gives 2.85 and none.
            bool lane = laneEnd >= 4f;
            // Tests whether a point lies in the box kept clear for the lane, in site-local
            // coordinates: from 1.1 behind the tee to 0.5 past the board's far edge, and across
            // within the larger of the lane half-width and the radius, plus 0.4 (1.4 for radius
            // 1). When there is no lane it is always false, so nothing is culled.
            bool OnLane(Vector3 point)
            {
                Vector2 s = site.Local(point);
                return lane && s.x > -1.1f && s.x < site.Distance + site.Radius + 0.5f
                    && Mathf.Abs(s.y) < Mathf.Max(laneHalfWidth, site.Radius) + 0.4f;
            }
            if (lane)
            {
                // The physics lane starts at laneTee but ends at end, not laneEnd; laneEnd only
                // decides whether the lane exists.
                Vector3 laneFrom = site.At(laneTee, 0f);
                Vector3 laneTo = site.At(end, 0f);
                ground.SkeeLane(laneFrom.x, laneFrom.z, laneTo.x, laneTo.z, laneHalfWidth);
            }
            // The board is added to the ground whether or not a lane fits, aimed along the site's
            // forward direction.
            ground.SkeeBoard(site.Target.x, site.Target.z, site.Forward.x, site.Forward.z, site.Radius);

            kit.Sea(root, site.Tee, deckHeight, new Color(0.12f, 0.24f, 0.42f), new Color(0.95f, 0.55f, 0.4f));

            Material timber = kit.Paint("Pier planks", Timber, 0.18f);
            Material piling = kit.Paint("Pier piling", DarkTimber, 0.18f);
            // The straight deck stops 0.4 past the point where the round end's rim begins, so the
            // two overlap instead of leaving a gap: distance 30 and target 9 give 21.4. The length
            // is clamped to 0 when distance minus target plus 0.4 is negative.
            kit.Deck(root, site, -6f, Mathf.Max(0f, site.Distance - target + 0.4f), 10f, deckHeight, timber, piling);
            // The round end has radius target and is 0.16 thick, set 0.16 below the target point.
            kit.Cylinder(root, "Pier end", site.Target - Vector3.up * 0.16f, target, 0.16f, timber);
            if (lane)
            {
                kit.SkeeLane(root, site, laneTee, end, laneHalfWidth,
                    kit.Wood("Skee lane maple", LaneMaple, 0.35f, true),
                    kit.Paint("Skee lane gutter", new Color(0.3f, 0.17f, 0.09f), 0.4f),
                    kit.Paint("Skee lane side", DarkTimber, 0.3f),
                    new[] { WarmBulb, Party[0], Party[1], Party[2] });
            }

            // Sixteen pilings sit round the rim, 22.5 degrees apart and 0.3 in from the edge, each
            // running from 1.5 below the deck to 0.4 above the target's height. Angles are in
            // world space, so only pilings near the tee side of the line fall in the lane box;
            // with radius 1 and target 9, a piling 22.5 degrees off that line already sits about
            // 3.3 across, outside the 1.4 half-width.
            for (int i = 0; i < 16; i++)
            {
                float angle = i * Mathf.PI * 2f / 16f;
                Vector3 at = site.Target + new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle)) * (target - 0.3f);
                if (!OnLane(at))
                    kit.Cylinder(root, "Piling", new Vector3(at.x, deckHeight - 1.5f, at.z), 0.2f, at.y + 0.4f - (deckHeight - 1.5f), piling);
            }

            Material rail = kit.Paint("Pier rail", new Color(0.92f, 0.9f, 0.84f), 0.18f);
            // Rails, lamps and dock gear stop where the round end begins, at distance minus
            // target.
            float railEnd = site.Distance - target;
            foreach (float side in new[] { -1f, 1f })
                kit.Rail(root, site, -6f, railEnd, side * 4.9f, 1.05f, rail);

            Color[] colours = { WarmBulb, new Color(1f, 0.55f, 0.4f), new Color(1f, 0.9f, 0.6f) };
            // Lamp pairs stand every 14 from 6 while short of railEnd, and a pair is strung to the
            // next pair only when that next pair also exists. With railEnd 40, lamps stand at 6,
            // 20 and 34, and the lights span 6 to 20 and 20 to 34.
            for (float d = 6f; d < railEnd; d += 14f)
            {
                kit.LampPost(root, site.At(d, -4.9f), 3.4f, new Color(0.15f, 0.2f, 0.25f), WarmBulb);
                kit.LampPost(root, site.At(d, 4.9f), 3.4f, new Color(0.15f, 0.2f, 0.25f), WarmBulb);
                if (d + 14f < railEnd)
                {
                    // The two strings cross from side to side, making an X over the deck at a
                    // height of 3.6.
                    kit.StringLights(root, site.At(d, -4.9f, 3.6f), site.At(d + 14f, 4.9f, 3.6f), 0.7f, 12, colours);
                    kit.StringLights(root, site.At(d, 4.9f, 3.6f), site.At(d + 14f, -4.9f, 3.6f), 0.7f, 12, colours);
                }
            }

            // Booths: two wood huts off the end of the deck, one each side, and
            // a pavilion past the end, or a tent where there is no model.
            float railOut = site.Distance + site.Radius;
            // Booth spots lie 3.5 past the board's far edge and the radius plus 4.5 to each side.
            // For radius 1 that is about 6.5 from the target, which is on the round deck of radius
            // 9.
            float deckNear = site.Distance + site.Radius + 3.5f;
            float boothRange = site.Radius + 4.5f;
            // Each booth faces inward across the line and partly back toward the tee.
            kit.Booth(root, site.At(deckNear, -boothRange), Quaternion.LookRotation(site.Right - site.Forward * 0.5f, Vector3.up),
                4f, Party[0], Color.white, Timber);
            kit.Booth(root, site.At(deckNear, boothRange), Quaternion.LookRotation(-site.Right - site.Forward * 0.5f, Vector3.up),
                4f, Party[2], Color.white, Timber);
            // The pavilion stands 6.5 past the board's far edge, facing the tee; a tent goes in
            // its place if kit.Model returns null.
            if (kit.Model(root, "Pavilion", site.At(railOut + 6.5f, 0f), 6f, Yaw(-site.Forward)) == null)
                kit.Tent(root, site.At(railOut + 6.5f, 0f), 3f, 5f, Party[0], Color.white);

            // Boats on the water either side, a shipwreck off the far end, and
            // the gear of a working pier along the deck.
            System.Random rng = new System.Random(7);
            string[] hulls = { "Boat", "Rowboat", "Raft", "Boat" };
            // Eight craft alternate sides, spread evenly along from 10 to 40 past the target and
            // set 18 to 48 across. The hand-built boat draws one more random number for its yaw,
            // so the later draws in this scene, such as crate or barrel and yaws, depend on which
            // models loaded.
            for (int i = 0; i < 8; i++)
            {
                float along = i % 2 == 0 ? -1f : 1f;
                float reach = Mathf.Lerp(10f, site.Distance + 40f, i / 7f);
                Vector3 mooring = site.AtLevel(reach, along * (18f + (float)rng.NextDouble() * 30f), deckHeight);
                if (kit.Model(root, hulls[i % hulls.Length], mooring, 2.4f, (float)rng.NextDouble() * 360f) == null)
                    Boat(kit, root, mooring, (float)rng.NextDouble() * 360f, Party[i % Party.Length]);
            }
            // The wreck model sits 1 lower than the hand-built boat would, 70 past the target and
            // 45 across on the negative side.
            if (kit.Model(root, "Shipwreck", site.AtLevel(site.Distance + 70f, -45f, deckHeight - 1f), 9f, 30f) == null)
                Boat(kit, root, site.AtLevel(site.Distance + 70f, -45f, deckHeight), 30f, new Color(0.4f, 0.3f, 0.25f));
            // Dock gear is placed every 22 along the straight deck: a bollard 3 on, on one side,
            // and a crate or barrel 11 on, on the other. Both random draws come before the lane
            // test, so culling never shifts the sequence. The post at 4.3 across is culled only
            // once the radius exceeds 3.9, and the crate at 4.1 only once it exceeds 3.7.
            for (float along = 0f; along < railEnd; along += 22f)
            {
                Vector3 post = site.At(along + 3f, -4.3f);
                Vector3 crate = site.At(along + 11f, 4.1f);
                bool barrel = rng.NextDouble() < 0.5;
                float yaw = (float)rng.NextDouble() * 360f;
                if (!OnLane(post))
                    kit.Model(root, "Bollard", post, 0.7f, 0f);
                if (!OnLane(crate))
                    kit.Model(root, barrel ? "Barrel" : "Crate", crate, 0.9f, yaw);
            }

            // A low warm sun at pitch 14, with sunset-coloured fog from 160 to 900.
            return new VenueLook
            {
                Horizon = new Color(1f, 0.62f, 0.42f), Zenith = new Color(0.33f, 0.36f, 0.66f),
                Clouds = new Color(1f, 0.78f, 0.7f), Sun = new Color(1f, 0.74f, 0.52f),
                SunIntensity = 1.05f, SunPitch = 14f, SunYaw = 20f,
                Fog = true, FogColor = new Color(0.95f, 0.6f, 0.5f), FogStart = 160f, FogEnd = 900f,
                Saturation = 12f, Contrast = 6f, Temperature = 14f, Bloom = 0.55f,
            };
        }

        /// <summary>
        /// Sets up a dartboard standing on the fairway instead of a green. The ground is fairway
        /// everywhere, with a leaning board at the target and a tee disc; everything else is
        /// scenery along the line, from a pub yard behind the tee to trees past the board.
        /// </summary>
        public static VenueLook PubGarden(VenueKit kit, Transform root, VenueSite site,
            IGround range, out VenueGround ground)
        {
            // The board stands up off the fairway on its own legs: its full face
            // is what there is to hit.
            float target = site.Radius * 1.25f;
            // The board's physics face uses target plus 0.05, where target is 1.25 times the
            // scoring radius, so the whole face catches shots, not only the scoring area.
            ground = new VenueGround(range, SurfaceType.Fairway)
                .LeaningBoard(site.Target.x, site.Target.z, site.Forward.x, site.Forward.z, target + 0.05f)
                .Disc(site.Tee.x, site.Tee.z, 2.5, SurfaceType.Tee);

            // This must run after the ground is built, because the easel samples that ground for
            // the board's height and tilt.
            DartEasel(kit, root, site, ground, target);

            // A yard: lawn all the way across under the carry, with the terrace
            // where the pub sits behind the tee.
            kit.Lawn(root, site, -160f, site.Distance + 220f, 230f, new Color(0.28f, 0.52f, 0.22f));

            // The mown lane runs from the tee to short of the board's backing.
            float laneNear = 4f;
            // The far end of the mown lane stops 1.25 radii short of the target, but is at least
            // 5: distance 20 and radius 2 give 17.5, and distance 4 gives 5.
            float laneFar = Mathf.Max(laneNear + 1f, site.Distance - site.Radius * 1.25f);
            // Shadows are switched off on this patch; the returned object is used only for that.
            kit.GroundPatch(root, "Mown lane", site, laneNear, laneFar, 4f, 2f, 0.01f,
                kit.Paint("Mown lane", new Color(0.34f, 0.6f, 0.26f), 0.05f)).GetComponent<Renderer>().shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            kit.GroundPatch(root, "Terrace", site, -6f, 4f, 7f, 1f, 0.02f,
                kit.Paint("Terrace", new Color(0.72f, 0.62f, 0.5f), 0.18f));
            // The cabin model stands 14 behind the tee and 12 across, facing along the line, with
            // a hand-built house if the call returns null. The wing beside it has no such
            // replacement.
            Vector3 cabinAt = site.At(-14f, -12f);
            if (kit.Model(root, "Cabin", cabinAt, 7f, Yaw(site.Forward)) == null)
                House(kit, root, cabinAt, site.Facing, new Color(0.86f, 0.8f, 0.68f), new Color(0.42f, 0.2f, 0.16f));
            kit.Model(root, "CabinWing", site.At(-14f, -3.5f), 4.5f, Yaw(site.Forward));
            // Without the pile model, three barrel cylinders are set 0.8 apart along the line.
            if (kit.Model(root, "BarrelPile", site.At(-7f, -9f), 1.4f, 20f) == null)
            {
                for (int i = 0; i < 3; i++)
                    kit.Cylinder(root, "Barrel", site.At(-7f + i * 0.8f, -9f), 0.32f, 0.9f,
                        kit.Paint("Barrel", DarkTimber, 0.18f));
            }

            Material tableWood = kit.Paint("Garden table", Timber, 0.18f);
            // Picnic sets along the terrace, and rows either side of the
            // fairway out toward the board.
            foreach (float offset in new[] { -5.5f, 5.5f })
                kit.PicnicTable(root, site.At(-2f, offset), Quaternion.LookRotation(site.Right, Vector3.up), tableWood);
            // Table pairs go every 16 from 14 while more than 4 short of the board's edge, with
            // the far side staggered 8 further. Distance 50 and radius 2 give tables at 14 and 30
            // on one side and at 22 and 38 on the other.
            for (float along = 14f; along < site.Distance - site.Radius - 4f; along += 16f)
            {
                kit.PicnicTable(root, site.At(along, -9f), site.Facing, tableWood);
                kit.PicnicTable(root, site.At(along + 8f, 9f), site.Facing, tableWood);
            }

            // Lamp posts and festoon along the first stretch of the fairway.
            Color[] colours = { WarmBulb, new Color(1f, 0.9f, 0.62f) };
            // Length of the lit walk, which is distance minus board face minus 8, held between 8
            // and 40. Distance 30 and radius 2 give 19.5: lamps at 4 and 16, and side strings only
            // from 4 to 16, since 28 passes 19.5.
            float pubWalk = Mathf.Min(40f, Mathf.Max(8f, site.Distance - target - 8f));
            for (float along = 4f; along <= pubWalk; along += 12f)
            {
                kit.LampPost(root, site.At(along, -5f), 2.6f, new Color(0.12f, 0.12f, 0.12f), WarmBulb);
                kit.LampPost(root, site.At(along, 5f), 2.6f, new Color(0.12f, 0.12f, 0.12f), WarmBulb);
                if (along + 12f <= pubWalk)
                {
                    foreach (float side in new[] { -5f, 5f })
                        kit.StringLights(root, site.At(along, side, 2.9f), site.At(along + 12f, side, 2.9f), 0.5f, 8, colours);
                    // Only the first span, at 4, is under 10, so the crossed strings hang only
                    // over the stretch nearest the pub.
                    if (along < 10f)
                    {
                        kit.StringLights(root, site.At(along, -5f, 2.9f), site.At(along + 12f, 5f, 2.9f), 0.6f, 10, colours);
                        kit.StringLights(root, site.At(along, 5f, 2.9f), site.At(along + 12f, -5f, 2.9f), 0.6f, 10, colours);
                    }
                }
            }

            // A picket fence round the board, open toward the tee, and lamp
            // posts round it outside the open side.
            kit.Fence(root, site.Target, site.Radius * 1.45f + 2f, -site.Forward, 120f,
                kit.Paint("Picket", new Color(0.95f, 0.94f, 0.9f), 0.18f));
            // Eight lamp spots sit at 22.5 degrees plus multiples of 45, 0.6 outside the fence
            // radius of 1.45R+2, and any within 65 degrees of the direction back to the tee is
            // skipped. The angles are world-based, so 2 or 3 are skipped depending on heading:
            // when a spot lines up with the tee direction, it and both neighbours at 45 degrees
            // go; when the tee direction falls midway, the two at 22.5 go and the two at 67.5
            // stay.
            for (int step = 0; step < 8; step++)
            {
                float angle = (step + 0.5f) * Mathf.PI * 2f / 8f;
                Vector3 direction = new Vector3(Mathf.Cos(angle), 0f, Mathf.Sin(angle));
                if (Vector3.Angle(direction, -site.Forward) < 65f)
                    continue;
                kit.LampPost(root, site.Target + direction * (site.Radius * 1.45f + 2.6f), 2.2f,
                    new Color(0.12f, 0.12f, 0.12f), WarmBulb);
            }

            // Trees and bushes down both sides of the yard.
            System.Random rng = new System.Random(11);
            // Trees start at least 22 off the line, and further for big boards: radius 10 gives
            // 28.
            float hedgeFrom = Mathf.Max(22f, site.Radius * 2f + 8f);
            // Every 9 along, one tree or bush goes on each side, jittered up to 4 along and up to
            // 10 further out, with 70% chosen as trees. The loop reaches 40 past the board's far
            // edge.
            for (float along = -18f; along < site.Distance + site.Radius + 40f; along += 9f)
            foreach (float side in new[] { -1f, 1f })
            {
                Vector3 at = site.At(along + (float)rng.NextDouble() * 4f, side * (hedgeFrom + (float)rng.NextDouble() * 10f));
                float height = 5f + (float)rng.NextDouble() * 4f;
                string name = rng.NextDouble() < 0.7 ? "Tree" : "BushRound";
                // The hand-built tree draws from rng for its crown colour, so a missing model
                // shifts the draws, and so the placement, of every later tree.
                if (kit.Model(root, name, at, height, (float)rng.NextDouble() * 360f) == null)
                    Tree(kit, root, at, height, rng);
            }

            // A row of trees past the board.
            for (int i = 0; i < 6; i++)
            {
                // Six trees stand 12 past the fence line, each 3 further out than the last, spread
                // across from -22.5 to 22.5 in steps of 9, with heights 8, 9 and 10 repeating.
                Vector3 at = site.At(site.Distance + site.Radius * 1.45f + 12f + i * 3f, (i - 2.5f) * 9f);
                if (kit.Model(root, "Tree", at, 8f + i % 3, i * 50f) == null)
                    Tree(kit, root, at, 8f + i % 3, rng);
            }

            // A lower, dimmer sun than on the pier, with nearer fog from 90 to 600 and a slight
            // exposure lift.
            return new VenueLook
            {
                Horizon = new Color(0.98f, 0.66f, 0.5f), Zenith = new Color(0.2f, 0.24f, 0.5f),
                Clouds = new Color(0.95f, 0.72f, 0.72f), Sun = new Color(1f, 0.7f, 0.5f),
                SunIntensity = 0.85f, SunPitch = 10f, SunYaw = -60f,
                Fog = true, FogColor = new Color(0.62f, 0.5f, 0.58f), FogStart = 90f, FogEnd = 600f,
                Saturation = 10f, Contrast = 6f, Temperature = 10f, Exposure = 0.05f, Bloom = 0.7f,
            };
        }

        /// <summary>The dartboard at the target, leaned to the ground's normal
        /// there and propped on a pair of legs with a brace between them.</summary>
        private static void DartEasel(VenueKit kit, Transform root, VenueSite site, VenueGround ground, float face)
        {
            // Height and tilt are sampled from the ground built with the leaning board, so the
            // visual board follows that surface.
            LannoRex.Physics.GroundSample normalSample = ground.Sample(site.Target.x, site.Target.z);
            Vector3 leaned = VectorConversions.ToUnity(normalSample.Normal);
            Vector3 centre = new Vector3(site.Target.x, (float)normalSample.Height, site.Target.z);
            // The backing is created at the origin and then moved: its centre goes 0.185 behind
            // the sampled point along the normal, just over half its 0.35 thickness, and its axis
            // is turned from up onto the normal.
            Transform backing = kit.Cylinder(root, "Dartboard backing", Vector3.zero,
                face * 1.02f, 0.35f, kit.Paint("Dartboard backing", new Color(0.09f, 0.085f, 0.08f), 0.25f));
            backing.SetPositionAndRotation(centre - leaned * 0.185f, Quaternion.FromToRotation(Vector3.up, leaned));
            Material timber = kit.Paint("Easel", DarkTimber, 0.3f);
            // A leg each side from the ground behind the board up to it, and a
            // brace across their middles.
            Vector3[] ties = new Vector3[2];
            for (int side = 0; side < 2; side++)
            {
                // Leg base: half the board's face behind the target and 0.45 of the face to either
                // side.
                Vector3 baseAt = site.Target + site.Forward * (face * 0.5f)
                    + site.Right * ((side == 0 ? -1f : 1f) * face * 0.45f);
                // The foot sits at the sampled ground height there and is then pushed 0.35 back
                // against the normal.
                Vector3 foot = new Vector3(baseAt.x, (float)ground.Sample(baseAt.x, baseAt.z).Height, baseAt.z);
                foot -= leaned * 0.35f;
                // The fixing point moves along forward by 0.35 times the gap between the foot's
                // height and the site height at the base. The leg's top is 0.2 below the site
                // height at that point, and each leg's midpoint is kept for the brace.
                Vector3 fixing = baseAt + site.Forward * ((foot.y - site.HeightAt(baseAt.x, baseAt.z)) * 0.35f);
                Vector3 top = new Vector3(fixing.x, site.HeightAt(fixing.x, fixing.z) - 0.2f, fixing.z);
                kit.Rod(root, "Easel leg", foot, top, 0.2f, timber);
                ties[side] = Vector3.Lerp(foot, top, 0.5f);
            }
            kit.Rod(root, "Easel brace", ties[0], ties[1], 0.12f, timber);
        }

        /// <summary>Out to sea: a short wooden dock at the tee, open water
        /// everywhere else, and buoys, boats, rocks and a lighthouse out past
        /// it.</summary>
        public static VenueLook Sea(VenueKit kit, Transform root, VenueSite site,
            IGround range, out VenueGround ground)
        {
            // Dock and water sit 0.7 below the field height. The physics ground is water apart
            // from a fairway strip from 6 behind to 4 ahead of the tee and the tee disc.
            float decked = site.FieldHeight - 0.7f;
            ground = new VenueGround(range, SurfaceType.Water, decked)
                .Strip(site.At(-6f, 0f).x, site.At(-6f, 0f).z,
                       site.At(4f, 0f).x, site.At(4f, 0f).z, 4d, SurfaceType.Fairway)
                .Disc(site.Tee.x, site.Tee.z, 2.5, SurfaceType.Tee);

            // The visible sea sits 0.03 below the dock level.
            kit.Sea(root, site.Tee, decked - 0.03f, new Color(0.05f, 0.3f, 0.5f), new Color(0.3f, 0.75f, 0.8f));

            Material planks = kit.Paint("Dock planks", Timber, 0.18f);
            Material piling = kit.Paint("Dock piling", DarkTimber, 0.18f);
            // The deck matches the strip, running from -6 to 4 along and 8 wide; the rails end at
            // 3.5, half a unit short.
            kit.Deck(root, site, -6f, 4f, 8f, decked, planks, piling);

            foreach (float side in new[] { -1f, 1f })
                kit.Rail(root, site, -6f, 3.5f, side * 3.9f, 1f, kit.Paint("Dock rail", new Color(0.92f, 0.9f, 0.84f), 0.18f));
            // Dock gear goes at fixed spots near the tee, and no hand-built version is made for
            // these if a call returns null.
            kit.Model(root, "Bollard", site.At(3.4f, -3.2f, 0f), 0.7f, 0f);
            kit.Model(root, "Bollard", site.At(3.4f, 3.2f, 0f), 0.7f, 0f);
            kit.Model(root, "Anchor", site.At(-4f, -3.2f, 0f), 1.2f, 90f);
            kit.Model(root, "Net", site.At(-4.5f, 3f, 0f), 0.8f, 0f);
            kit.Model(root, "BarrelPile", site.At(-5f, 2.8f, 0f), 1.2f, 30f);

            // Buoys marking where the channel goes, each side of her line.
            Material redBuoy = kit.Paint("Buoy red", new Color(0.88f, 0.15f, 0.12f), 0.4f);
            Material greenBuoy = kit.Paint("Buoy green", new Color(0.1f, 0.6f, 0.25f), 0.4f);
            // Buoy pairs go every 45 from 40 while short of 60 past the target, 22 to each side:
            // distance 100 gives pairs at 40, 85 and 130.
            for (float along = 40f; along < site.Distance + 60f; along += 45f)
            {
                Buoy(kit, root, site.AtLevel(along, -22f, decked), redBuoy);
                Buoy(kit, root, site.AtLevel(along, 22f, decked), greenBuoy);
            }

            // Boats and wrecks well out to either side of her line.
            System.Random rng = new System.Random(5);
            string[] wrecks = { "Shipwreck", "Boat", "Wreck", "Rowboat" };
            for (int i = 0; i < 7; i++)
            {
                // Seven craft step outward from 0.3 of the distance, each 0.25 of the distance
                // plus 20 further on; distance 100 gives 30, 75 and so on up to 300. Sides
                // alternate at 55 to 115 across, indices 0 and 4 are sized 10 and the rest 3, and
                // the hand-built boat reuses the same yaw without an extra draw.
                float along = site.Distance * 0.3f + i * (site.Distance * 0.25f + 20f);
                float across = (i % 2 == 0 ? -1f : 1f) * (55f + (float)rng.NextDouble() * 60f);
                Vector3 at = site.AtLevel(along, across, decked);
                float yaw = (float)rng.NextDouble() * 360f;
                if (kit.Model(root, wrecks[i % wrecks.Length], at, i % 4 == 0 ? 10f : 3f, yaw) == null)
                    Boat(kit, root, at, yaw, Party[i % Party.Length]);
            }
            // A lighthouse on a base of rock out past the fairway's far end.
            Lighthouse(kit, root, site.AtLevel(site.Distance + 90f, 70f, decked));
            // A few rocks showing above the sea, out past both sides of her line.
            for (int i = 0; i < 5; i++)
            {
                // Five rocks use no randomness: they are 30 apart from half the distance,
                // alternate sides at 110, 117, 124, 131 and 138 across, are sized 4 to 8 and are
                // sunk 0.5.
                float along = site.Distance * 0.5f + i * 30f;
                float across = (i % 2 == 0 ? -1f : 1f) * (110f + i * 7f);
                kit.Model(root, i % 2 == 0 ? "Rock" : "BoulderTall",
                    site.AtLevel(along, across, decked - 0.5f), 4f + i, i * 70f);
            }

            // A high sun at pitch 48, with distant fog from 250 to 1400.
            return new VenueLook
            {
                Horizon = new Color(0.78f, 0.92f, 0.98f), Zenith = new Color(0.18f, 0.5f, 0.9f),
                Clouds = Color.white, Sun = new Color(1f, 0.97f, 0.9f),
                SunIntensity = 1.2f, SunPitch = 48f, SunYaw = -30f,
                Fog = true, FogColor = new Color(0.75f, 0.88f, 0.95f), FogStart = 250f, FogEnd = 1400f,
                Saturation = 10f, Contrast = 5f, Temperature = -4f, Bloom = 0.3f,
            };
        }

        /// <summary>A fair round the range: a stage at the tee, rows of tents
        /// and bunting outside the target greens, booths and balloons by the
        /// tee, a ferris wheel and big tent past the far end, and trees down
        /// both sides.</summary>
        public static VenueLook Fairground(VenueKit kit, Transform root, VenueSite site,
            IGround range, out VenueGround ground)
        {
            // No target surfaces are added here; the layout reads site.Greens only to keep the
            // fair clear of them.
            ground = new VenueGround(range, SurfaceType.Fairway)
                .Disc(site.Tee.x, site.Tee.z, 2.5, SurfaceType.Tee);

            kit.Lawn(root, site, -160f, 520f, 260f, new Color(0.34f, 0.62f, 0.26f));
            // A raised stage at the tee.
            kit.GroundPatch(root, "Tee stage", site, -5f, 3f, 5f, 1f, 0.02f,
                kit.Paint("Stage", new Color(0.8f, 0.25f, 0.25f), 0.18f));

            // Minimum fair length and half-width, grown to the furthest and widest green edges in
            // site-local coordinates; with no greens list the defaults hold. A green at (80, 15)
            // with radius 10 gives a spread of 90 and an aisle of 25, so the booth rows stand 43
            // off the line.
            float spread = 60f;
            float aisle = 20f;
            if (site.Greens != null)
            {
                foreach (DrivingRange.TargetGreen green in site.Greens)
                {
                    Vector2 s = site.Local(green.center);
                    spread = Mathf.Max(spread, s.x + green.radius);
                    aisle = Mathf.Max(aisle, Mathf.Abs(s.y) + green.radius);
                }
            }
            float booths = aisle + 18f;
            System.Random rng = new System.Random(3);

            // Rows of tents down both sides, staggered, the way fairs lay a
            // midway out.
            int row = 0;
            // Tents go every 34 from 25 while short of spread, with the other row 17 further along
            // and two colours on; a spread of 90 gives tents at 25 and 59 on one side.
            for (float along = 25f; along < spread; along += 34f)
            {
                kit.Tent(root, site.At(along, -booths - 6f), 7f, 10f, Party[row % Party.Length], Color.white);
                kit.Tent(root, site.At(along + 17f, booths + 6f), 6f, 9f, Party[(row + 2) % Party.Length], Color.white);
                row++;
            }
            kit.Booth(root, site.At(4f, -11f), Quaternion.LookRotation(site.Right, Vector3.up), 5f, Party[0], Color.white, Timber);
            kit.Booth(root, site.At(4f, 11f), Quaternion.LookRotation(-site.Right, Vector3.up), 5f, Party[2], Color.white, Timber);
            // Both balloon clusters draw from the same rng as the trees below, so changes here
            // move the tree layout.
            kit.Balloons(root, site.At(1f, -8.5f), 7, Party, rng);
            kit.Balloons(root, site.At(1f, 8.5f), 7, Party, rng);

            // Bunting along both sides on poles, a string of lights over the
            // tee, and a ferris wheel out in the back area.
            Material pole = kit.Paint("Bunting pole", new Color(0.95f, 0.95f, 0.95f), 0.18f);
            // A pole pair every 30 from 0 while short of spread, with a 30-long run of bunting
            // from each pole at 5.8 up on 6-tall poles.
            for (float along = 0f; along < spread; along += 30f)
            {
                foreach (float side in new[] { -1f, 1f })
                    kit.Cylinder(root, "Bunting pole", site.At(along, side * booths, 0f), 0.1f, 6f, pole);
                kit.Bunting(root, site.At(along, -booths, 5.8f), site.At(along + 30f, -booths, 5.8f), 1.2f, 14, Party);
                kit.Bunting(root, site.At(along, booths, 5.8f), site.At(along + 30f, booths, 5.8f), 1.2f, 14, Party);
            }
            var lanterns = new[] { WarmBulb, Party[1], Party[4] };
            // A string of lights hangs over the area just behind the tee, between two 4.5-tall
            // poles, at a height of 4.4.
            kit.Cylinder(root, "Light pole", site.At(-4f, -7f), 0.08f, 4.5f, pole);
            kit.Cylinder(root, "Light pole", site.At(-4f, 7f), 0.08f, 4.5f, pole);
            kit.StringLights(root, site.At(-4f, -7f, 4.4f), site.At(-4f, 7f, 4.4f), 0.8f, 14, lanterns);

            // The ferris wheel stands 45 past the fair's far end and 20 to one side, facing the
            // tee; the big tent goes 40 past, on the other side.
            kit.FerrisWheel(root, site.At(spread + 45f, -20f),
                Quaternion.LookRotation(-site.Forward, Vector3.up), 22f,
                new Color(0.92f, 0.92f, 0.95f), Party);
            kit.Tent(root, site.At(spread + 40f, 40f), 12f, 18f, Party[0], Color.white);

            // Trees set in rows both sides, so the distance runs out instead of
            // the yard.
            for (int i = 0; i < 24; i++)
            {
                // 24 trees per side are spread evenly from 20 behind the tee to 80 past the fair,
                // 30 to 50 beyond the booth rows.
                float along = Mathf.Lerp(-20f, spread + 80f, i / 23f);
                foreach (float side in new[] { -1f, 1f })
                {
                    Vector3 at = site.At(along, side * (booths + 30f + (float)rng.NextDouble() * 20f));
                    float height = 7f + (float)rng.NextDouble() * 5f;
                    if (kit.Model(root, "Tree", at, height, (float)rng.NextDouble() * 360f) == null)
                        Tree(kit, root, at, height, rng);
                }
            }

            // Unlike the other venues, this look sets no fog.
            return new VenueLook
            {
                Horizon = new Color(0.82f, 0.92f, 1f), Zenith = new Color(0.3f, 0.58f, 0.95f),
                Clouds = Color.white, Sun = new Color(1f, 0.95f, 0.85f),
                SunIntensity = 1.15f, SunPitch = 40f, SunYaw = -40f,
                Saturation = 16f, Contrast = 6f, Temperature = 4f, Bloom = 0.4f,
            };
        }

        /// <summary>
        /// Turns a facing direction into the yaw in degrees that kit.Model takes, as the y Euler
        /// angle of a look rotation.
        /// </summary>
        private static float Yaw(Vector3 facing)
        {
            return Quaternion.LookRotation(facing, Vector3.up).eulerAngles.y;
        }

        /// <summary>
        /// Three boxes share one yaw: the hull, a thin deck 0.72 up, and a cabin whose offset is
        /// rotated with the boat so it stays 0.8 along the boat's local -z.
        /// </summary>
        private static void Boat(VenueKit kit, Transform root, Vector3 at, float yaw, Color paint)
        {
            Quaternion rot = Quaternion.Euler(0f, yaw, 0f);
            kit.Box(root, "Boat hull", at + Vector3.up * 0.3f, new Vector3(1.8f, 0.8f, 5f), rot, kit.Paint("Hull", paint, 0.18f));
            kit.Box(root, "Boat deck", at + Vector3.up * 0.72f, new Vector3(1.7f, 0.06f, 4.8f), rot, kit.Paint("Boat deck", Timber, 0.18f));
            kit.Box(root, "Boat cabin", at + rot * new Vector3(0f, 1.2f, -0.8f), new Vector3(1.3f, 1f, 1.6f), rot,
                kit.Paint("Cabin", Color.white, 0.18f));
        }

        /// <summary>
        /// The float sits 0.3 below the given water point, with a mast from 0.6 to 1.8 above it and
        /// a glowing light at 1.9.
        /// </summary>
        private static void Buoy(VenueKit kit, Transform root, Vector3 at, Material paint)
        {
            kit.Cylinder(root, "Buoy", at - Vector3.up * 0.3f, 0.45f, 0.9f, paint);
            kit.Rod(root, "Buoy mast", at + Vector3.up * 0.6f, at + Vector3.up * 1.8f, 0.05f, paint);
            kit.Ball(root, "Buoy light", at + Vector3.up * 1.9f, 0.12f, kit.Glow("Buoy light", new Color(1f, 0.9f, 0.5f), 3f));
        }

        /// <summary>
        /// A rock base sits 1 below the point, then six 3-tall bands start 2 up, alternating white
        /// and red and narrowing by 0.18 each, from 2.4 to 1.5. The lamp starts 18 above the tower
        /// base, where the bands end, and the cap sits at 19.6, on top of the 1.6-tall lamp.
        /// </summary>
        private static void Lighthouse(VenueKit kit, Transform root, Vector3 at)
        {
            if (kit.Model(root, "CliffWide", at - Vector3.up * 1f, 6f, 40f) == null)
                kit.Cylinder(root, "Lighthouse rock", at - Vector3.up * 1f, 9f, 3f, kit.Paint("Rock", new Color(0.45f, 0.42f, 0.4f), 0.18f));
            Vector3 tower = at + Vector3.up * 2f;
            for (int i = 0; i < 6; i++)
                kit.Cylinder(root, "Lighthouse band", tower + Vector3.up * i * 3f, 2.4f - i * 0.18f, 3f,
                    kit.Paint(i % 2 == 0 ? "Lighthouse white" : "Lighthouse red", i % 2 == 0 ? Color.white : new Color(0.85f, 0.15f, 0.12f), 0.18f));
            kit.Cylinder(root, "Lighthouse lamp", tower + Vector3.up * 18f, 1.2f, 1.6f, kit.Glow("Lighthouse lamp", new Color(1f, 0.92f, 0.6f), 5f));
            kit.Cylinder(root, "Lighthouse cap", tower + Vector3.up * 19.6f, 1.5f, 0.6f, kit.Paint("Lighthouse red", new Color(0.85f, 0.15f, 0.12f), 0.18f));
        }

        /// <summary>
        /// Walls 9 by 4 by 7 are raised 2, with two roof slabs tilted 28 degrees either way. The
        /// door and two glowing windows sit 3.52 out, just past the walls' 3.5 half-depth.
        /// </summary>
        private static void House(VenueKit kit, Transform root, Vector3 at, Quaternion facing, Color walls, Color roof)
        {
            kit.Box(root, "Pub walls", at + Vector3.up * 2f, new Vector3(9f, 4f, 7f), facing, kit.Paint("Pub walls", walls, 0.18f));
            foreach (float side in new[] { -1f, 1f })
                kit.Box(root, "Pub roof", at + facing * new Vector3(0f, 5.25f, side * 1.9f), new Vector3(9.6f, 0.4f, 5.4f),
                    facing * Quaternion.Euler(side * 28f, 0f, 0f), kit.Paint("Pub roof", roof, 0.18f));
            kit.Box(root, "Pub door", at + facing * new Vector3(0f, 1.1f, 3.52f), new Vector3(1.2f, 2.2f, 0.06f), facing,
                kit.Paint("Pub door", DarkTimber, 0.18f));
            foreach (float side in new[] { -2.8f, 2.8f })
                kit.Box(root, "Pub window", at + facing * new Vector3(side, 2.2f, 3.52f), new Vector3(1.4f, 1.1f, 0.06f), facing,
                    kit.Glow("Pub window", WarmBulb, 2f));
        }

        /// <summary>
        /// The trunk's radius is 0.05 of the height and its length half of it, and two crown balls
        /// sit at 0.65 and 0.82 of the height. For height 8 that gives a 4-long trunk and crowns at
        /// 5.2 and 6.56 up; one random draw picks the green.
        /// </summary>
        private static void Tree(VenueKit kit, Transform root, Vector3 at, float height, System.Random random)
        {
            kit.Cylinder(root, "Tree trunk", at, height * 0.05f, height * 0.5f, kit.Paint("Trunk", new Color(0.4f, 0.27f, 0.16f), 0.18f));
            Color crown = Color.Lerp(new Color(0.2f, 0.45f, 0.2f), new Color(0.32f, 0.55f, 0.24f), (float)random.NextDouble());
            // A paint per green: one shared crown material is named for the first
            // tree's colour, and every tree after sits inside its batch.
            Material paint = kit.Paint("Crown " + Mathf.RoundToInt(crown.g * 20f), crown, 0.18f);
            kit.Ball(root, "Tree crown", at + Vector3.up * height * 0.65f, height * 0.3f, paint);
            kit.Ball(root, "Tree crown", at + Vector3.up * height * 0.82f + Vector3.right * height * 0.08f,
                height * 0.2f, paint);
        }

        /// <summary>
        /// Shared palette used by the builders and their helpers.
        /// </summary>
        private static readonly Color Timber = new Color(0.55f, 0.36f, 0.2f);
        private static readonly Color DarkTimber = new Color(0.36f, 0.23f, 0.13f);
        private static readonly Color WarmBulb = new Color(1f, 0.78f, 0.45f);
        /// <summary>
        /// Five party colours, mostly indexed modulo the length, though some calls pick indices 0
        /// to 4 directly.
        /// </summary>
        private static readonly Color[] Party =
        {
            new Color(0.95f, 0.25f, 0.25f), new Color(1f, 0.8f, 0.2f), new Color(0.25f, 0.6f, 1f),
            new Color(0.35f, 0.85f, 0.4f), new Color(0.95f, 0.45f, 0.8f),
        };
        // The lanes' own maple, lighter than the pier's planks.
        private static readonly Color LaneMaple = new Color(0.9f, 0.68f, 0.42f);
    }
}
