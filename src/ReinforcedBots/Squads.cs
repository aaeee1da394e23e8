/*
 * Groups AtlasBot robots into squads of up to four by nearness and sends each squad toward a
 * gunshot it hears. Joining marks a bot Commanded and holds it where it stands. A shot in hearing
 * of any member gives that squad an objective. From then on, each Update call rewrites every
 * member's target and speed until all standing members arrive or time runs out, and then all are
 * held again. Squads and plan lines are static state shared by every caller until Clear.
 */
using System.Collections.Generic;
using UnityEngine;

namespace ReinforcedBots
{
    // Smart Advanced Atlases in small squads: they stand where they are until a shot is
    // heard, then each walks to a place of its own around it.
    public static class Squads
    {
        /// <summary>
        /// A bot joins only a squad that has fewer than MostMembers and some member strictly closer
        /// than this. Otherwise it starts a new squad of its own.
        /// </summary>
        private const float JoinWithin = 15f;
        private const int MostMembers = 4;
        private const float Hearing = 50f;
        /// <summary>
        /// Ring is larger than ArriveWithin, so a member standing on the objective itself is still
        /// 2.5 m from its place and has not arrived.
        /// </summary>
        private const float Ring = 2.5f;
        private const float WalkSpeed = 1.5f;
        private const float ArriveWithin = 1.5f;
        private const float GiveUpAfter = 30f;

        /// <summary>draw each member's planned route as a line</summary>
        public static bool ShowPlans;

        private class Squad
        {
            public readonly List<AtlasBot> members = new List<AtlasBot>();
            public Vector3? objective;
            public float sentFor;
        }

        private static readonly List<Squad> _squads = new List<Squad>();
        private static readonly Dictionary<AtlasBot, LineRenderer> _plans = new Dictionary<AtlasBot, LineRenderer>();

        public static void Add(AtlasBot bot)
        {
            Squad nearest = null;
            float best = JoinWithin;
            foreach (var s in _squads)
            {
                // This check comes before the full-squad skip, so a bot already in any squad, even
                // a full one, is left as it is and not held again.
                if (s.members.Contains(bot)) return;
                if (s.members.Count >= MostMembers) continue;
                foreach (var m in s.members)
                {
                    float d = Vector3.Distance(m.Position, bot.Position);
                    if (d < best) { best = d; nearest = s; }
                }
            }
            if (nearest == null) { nearest = new Squad(); _squads.Add(nearest); }
            nearest.members.Add(bot);
            bot.Commanded = true;
            Hold(bot);
        }

        public static void Remove(IBot bot)
        {
            var atlas = bot as AtlasBot;
            if (atlas == null) return;
            foreach (var s in _squads) s.members.Remove(atlas);
            _squads.RemoveAll(s => s.members.Count == 0);
            DropPlan(atlas);
        }

        // every squad that hears it goes to the newest shot
        public static void Gunshot(Vector3 at)
        {
            foreach (var s in _squads)
                foreach (var m in s.members)
                    if (Vector3.Distance(m.Position, at) <= Hearing) { s.objective = at; s.sentFor = 0f; break; }
        }

        public static void Update(float dt)
        {
            foreach (var s in _squads)
            {
                if (s.objective == null) continue;
                s.sentFor += dt;
                bool arrived = true;
                for (int i = 0; i < s.members.Count; i++)
                {
                    var m = s.members[i];
                    // spread around the objective so they don't crowd one point
                    m.CommandTarget = s.objective.Value + Quaternion.Euler(0f, 360f * i / s.members.Count, 0f) * Vector3.forward * Ring;
                    m.Speed = WalkSpeed;
                    var left = m.CommandTarget - m.Position;
                    left.y = 0f;
                    // Height is ignored here, and a member that is Down never holds the squad
                    // back.
                    if (!m.Down && left.magnitude > ArriveWithin) arrived = false;
                    if (ShowPlans) Plan(m);
                }
                // The squad stops once every standing member is within ArriveWithin or 30 s have
                // passed. Then the objective clears and everyone holds where they are.
                if (!arrived && s.sentFor < GiveUpAfter) continue;
                s.objective = null;
                foreach (var m in s.members) Hold(m);
            }
        }

        public static void Clear()
        {
            foreach (var line in _plans.Values) if (line != null) Object.Destroy(line.gameObject);
            _plans.Clear();
            _squads.Clear();
        }

        private static void Hold(AtlasBot bot)
        {
            bot.CommandTarget = bot.Position;
            bot.Speed = 0f;
            DropPlan(bot);
        }

        private static void Plan(AtlasBot bot)
        {
            if (!_plans.TryGetValue(bot, out var line) || line == null)
            {
                line = new GameObject("ReinforcedBots plan").AddComponent<LineRenderer>();
                line.widthMultiplier = 0.05f;
                line.positionCount = 2;
                _plans[bot] = line;
            }
            line.SetPosition(0, bot.Position);
            line.SetPosition(1, bot.CommandTarget);
        }

        private static void DropPlan(AtlasBot bot)
        {
            if (_plans.TryGetValue(bot, out var line) && line != null) Object.Destroy(line.gameObject);
            _plans.Remove(bot);
        }
    }
}
