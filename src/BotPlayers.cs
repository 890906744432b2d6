/*
 * Adds host-only fake players. Lobby hotkeys queue spawn requests, and Tick works through them one
 * at a time with SpawnOne, which creates a dummy player, gives it a persona and records a Brain
 * for it. During a live round, Tick rebuilds the shared Alive and Bodies lists ten times a second
 * and calls Think for each living bot. Think picks, by priority, between reporting a body,
 * noticing one, hunting as an impostor, following a buddy or walking to a task or room. OnMurder
 * and RegisterAccusation build up suspicion for each bot, which the meeting code turns into chat
 * and votes. Bots stay still until OnRoundStart has set LiveRound and GoAt has passed, and
 * ResetForLobby queues lost personas to come back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using InnerNet;

namespace FriendsChaos
{
    // Fake players for private lobbies. They move, do tasks, report bodies, talk in meetings
    // and vote, and impostor bots hunt the crew. Bots lost between rounds are respawned in the
    // lobby so it fills back up to your chosen player count.
    public static class BotPlayers
    {
        /// <summary>
        /// One Brain per spawned bot; lookups and every AI loop go through this list, and only
        /// RemoveAll empties it, while ResetForLobby drops entries whose player object is gone.
        /// </summary>
        public static readonly List<Brain> Brains = new List<Brain>();
        static readonly System.Random Rng = new System.Random();

        /// <summary>
        /// Fixed character personas, used only when Plugin.CharacterBots is on; a Color of 1000 or
        /// more is an offset into the added colors that ResolveColor maps, while smaller values
        /// index the stock palette directly.
        /// </summary>
        public static readonly Persona[] Characters = new[]
        {
            new Persona { Name = "Purple Egg", Color = 1000, Style = "insists everyone is an egg, dramatic, egg puns, rival of Green Farted" },
            new Persona { Name = "Green Farted", Color = 2, Style = "blames every problem on gas, proud of it, rival of Purple Egg" },
            new Persona { Name = "Sir Sus", Color = 0, Style = "accuses everyone with absurd evidence, speaks like a medieval knight" },
            new Persona { Name = "Crab Lord", Color = 4, Style = "thinks he is royalty, refers to himself as we" },
            new Persona { Name = "Banana", Color = 14, Style = "super cheerful and clueless, easily scared" },
            new Persona { Name = "Vent Enjoyer", Color = 6, Style = "mysterious, way too interested in vents, denies everything" },
            new Persona { Name = "Gold Digger", Color = 1006, Style = "rich, vain, wants everything to be about money" },
            new Persona { Name = "Toxic Waste", Color = 1001, Style = "chaotic goblin energy, sometimes types in ALL CAPS" },
            new Persona { Name = "Bubblegum", Color = 1005, Style = "sweet and sassy, calls everyone bestie" },
        };

        /// <summary>
        /// Every persona spawned since the last RemoveAll, matched by Name; ResetForLobby compares
        /// it against the surviving bots to decide who to bring back.
        /// </summary>
        public static readonly List<Persona> Desired = new List<Persona>();
        /// <summary>
        /// Spawns Tick still has to perform, one per 0.15 seconds; a refused or failed spawn sets
        /// it to zero, so the queue is dropped rather than retried.
        /// </summary>
        public static int PendingSpawns;
        static float nextSpawn;
        /// <summary>
        /// Personas waiting to return; SpawnOne takes from here before drawing a new one, so a
        /// returning bot keeps its name, color and style.
        /// </summary>
        static readonly Queue<Persona> Respawn = new Queue<Persona>();
        /// <summary>
        /// Set once the configured AutoBots count has been added to the queue; ResetForLobby clears
        /// it only when there are no bots and none pending, so the automatic fill runs again after
        /// a full clear.
        /// </summary>
        static bool autoDone;
        /// <summary>
        /// Limits the public-server notice to once per lobby visit; ResetForLobby clears it.
        /// </summary>
        static bool warnedPublic;
        /// <summary>
        /// Throttles the in-round AI to one pass every 0.1 seconds.
        /// </summary>
        static float nextThink;

        /// <summary>
        /// Codes of 1000 and above count on past the vanilla colors, so 1005 becomes
        /// NewColors.VanillaCount + 5; the result is clamped into the palette, so an offset past
        /// the end lands on the last color.
        /// </summary>
        static int ResolveColor(int c) { if (c >= 1000) c = NewColors.VanillaCount + (c - 1000); return Mathf.Clamp(c, 0, Palette.PlayerColors.Length - 1); }
        public static bool IsBot(PlayerControl p) => p != null && Brains.Any(b => b.P == p);
        /// <summary>
        /// Returns null when no bot has that player id.
        /// </summary>
        public static Brain Of(byte id) => Brains.FirstOrDefault(b => b.P != null && b.P.PlayerId == id);
        /// <summary>
        /// Living bots only; a bot whose player object or data is gone is left out.
        /// </summary>
        public static List<Brain> AliveBrains() => Brains.Where(b => b.P != null && b.P.Data != null && !b.P.Data.IsDead).ToList();

        /// <summary>
        /// Picks a persona whose name no current bot already uses.
        /// </summary>
        static Persona NextPersona()
        {
            var used = Brains.Select(b => b.Name).ToHashSet();
            // Character bots: Purple Egg comes first, then Green Farted.
            if (Plugin.CharacterBots.Value)
            {
                // With character bots on, the two rival personas are always taken first while they
                // are free; after that, each new bot has a 35 in 100 chance of becoming another
                // free character, and otherwise gets a stock persona.
                var freeChars = Characters.Where(c => !used.Contains(c.Name)).ToList();
                var purple = freeChars.FirstOrDefault(c => c.Name == "Purple Egg") ?? freeChars.FirstOrDefault(c => c.Name == "Green Farted");
                if (purple != null) return purple;
                if (freeChars.Count > 0 && Rng.Next(100) < 35)        // some fun character bots too
                    return freeChars[Rng.Next(freeChars.Count)];
            }
            var freeNames = Human.Names.Where(n => !used.Contains(n)).ToList();     // NEVER reuse a name
            // When every stock name is taken, the name is Player plus one more than the bot count,
            // so the 13th bot becomes Player13.
            string name = freeNames.Count > 0 ? freeNames[Rng.Next(freeNames.Count)] : "Player" + (Brains.Count + 1);
            // Stock personas get a random index into the full palette, which ResolveColor leaves
            // unchanged, plus a random style.
            return new Persona
            {
                Name = name,
                Color = Rng.Next(Palette.PlayerColors.Length),
                Style = Human.Styles[Rng.Next(Human.Styles.Length)]
            };
        }

        // Bots must ONLY exist on your private server. If this runs on a public lobby, bots get
        // spawned into everyone's game and you get banned for running hacks in a public lobby.
        public static bool OnPrivateServer()
        {
            // The config override skips the address check entirely.
            if (Plugin.AllowAnyServer.Value) return true;
            try
            {
                // A host name instead of a literal IP fails to parse, leaves ip null and ends in
                // false; any exception during the check also ends in false.
                var ip = System.Net.IPAddress.TryParse(AmongUsClient.Instance.networkAddress, out var a) ? a : null;
                if (ip != null)
                {
                    var b = ip.GetAddressBytes();
                    // Loopback covers both IPv4 and IPv6, but the range checks below apply only to
                    // 4-byte addresses, so any other IPv6 address is refused.
                    if (System.Net.IPAddress.IsLoopback(ip)) return true;
                    if (b.Length == 4)
                    {
                        if (b[0] == 10) return true;
                        if (b[0] == 192 && b[1] == 168) return true;
                        if (b[0] == 172 && b[1] >= 16 && b[1] <= 31) return true;
                        if (b[0] == 100 && b[1] >= 64 && b[1] <= 127) return true;   // carrier-grade NAT range
                    }
                }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Creates one bot. It returns false without changing anything when this client is not the
        /// host, the lobby is gone, MaxBots is reached or the server is not private, and that makes
        /// Tick cancel the rest of the queue.
        /// </summary>
        public static bool SpawnOne()
        {
            if (!AmongUsClient.Instance.AmHost || LobbyBehaviour.Instance == null) return false;
            if (Brains.Count >= Plugin.MaxBots.Value) return false;
            if (!OnPrivateServer())
            {
                if (!warnedPublic) { warnedPublic = true; Bot.Notice("Bots blocked: you're on a public server. Use your private server (see INSTALL.txt)."); Plugin.Logger.LogWarning("Refusing to spawn bots: not a private server address."); }
                return false;
            }

            // Queued respawns come before any new persona is drawn; Desired gains a persona only
            // the first time its name is seen, so respawns never duplicate it.
            Persona persona = Respawn.Count > 0 ? Respawn.Dequeue() : NextPersona();
            if (!Desired.Any(d => d.Name == persona.Name)) Desired.Add(persona);

            // The player is built from the client's prefab, given a free id and registered in game
            // data as a dummy before it is spawned on the network; name, color and cosmetics then
            // go out through the Rpc setters.
            var pc = UnityEngine.Object.Instantiate(AmongUsClient.Instance.PlayerPrefab);
            byte id = (byte)GameData.Instance.GetAvailableId();
            pc.PlayerId = id;
            GameData.Instance.AddDummy(pc);
            AmongUsClient.Instance.Spawn(pc, -2, 0);
            pc.isDummy = true;

            var host = PlayerControl.LocalPlayer.transform.position;
            // Placed within 3 units left or right and 2 units up or down of the host, so it
            // appears beside them.
            pc.transform.position = new Vector3(host.x + UnityEngine.Random.Range(-3f, 3f), host.y + UnityEngine.Random.Range(-2f, 2f), host.z);
            pc.NetTransform.enabled = true;
            pc.RpcSetName(persona.Name);
            pc.RpcSetColor((byte)ResolveColor(persona.Color));
            // 60 in 100 bots get a random unlocked hat; an empty hat list or an exception leaves
            // the bot with no hat.
            try
            {
                var hats = DestroyableSingleton<HatManager>.Instance.GetUnlockedHats();
                if (hats != null && hats.Length > 0 && Rng.Next(100) < 60) pc.RpcSetHat(hats[Rng.Next(hats.Length)].ProdId);
                else pc.RpcSetHat("hat_NoHat");
            }
            catch { pc.RpcSetHat("hat_NoHat"); }
            pc.RpcSetSkin("skin_None"); pc.RpcSetPet("pet_EmptyPet");
            // An empty task list is sent, so the bot starts with no tasks of its own from this
            // call.
            pc.Data.RpcSetTasks(new Il2CppInterop.Runtime.InteropTypes.Arrays.Il2CppStructArray<byte>(0));

            // Speed ranges from 88 to 108 percent of base, Chatty scales how likely the bot is to
            // talk in meetings, and Casual is set for 65 in 100 non-character bots only.
            var brain = new Brain
            {
                P = pc, Persona = persona,
                SpeedMul = UnityEngine.Random.Range(0.88f, 1.08f),
                Chatty = UnityEngine.Random.Range(0.25f, 1f),
                Casual = persona.Name.Length > 0 && Rng.Next(100) < 65 && !Characters.Any(c => c.Name == persona.Name),  // casual texting-style
                WobbleAt = 0f
            };
            Brains.Add(brain);
            Plugin.Logger.LogInfo($"Spawned bot {persona.Name} (id {id}) [{Brains.Count}/{Plugin.MaxBots.Value}]");
            // 55 in 100 new bots greet the lobby 1.5 to 9 seconds later.
            if (Rng.Next(100) < 55)
                Bot.Later(id, Human.Pick(Human.Greeting), UnityEngine.Random.Range(1.5f, 9f), true);
            return true;
        }

        /// <summary>
        /// Removes each bot from game data and from the network, each step guarded so one failure
        /// doesn't stop the rest. It then forgets the wanted personas and pending spawns, so
        /// nothing comes back.
        /// </summary>
        public static void RemoveAll()
        {
            foreach (var b in Brains.ToList())
            {
                try { GameData.Instance.RemovePlayer(b.P.PlayerId); } catch { }
                try { AmongUsClient.Instance.Despawn(b.P); } catch { }
            }
            Brains.Clear();
            Desired.Clear(); Respawn.Clear(); PendingSpawns = 0;
        }

        public static float GoAt;      // bots must NOT do anything before this -> no pre-start murders

        // Back in the lobby: queue every wanted bot that is gone for respawning.
        public static void ResetForLobby()
        {
            LiveRound = false;
            // Entries whose player object is gone are dropped first, so every Desired persona
            // without a surviving bot of that name gets queued, and PendingSpawns is replaced by
            // exactly that count.
            Brains.RemoveAll(b => b.P == null);
            var alive = Brains.Select(b => b.Name).ToHashSet();
            Respawn.Clear();
            foreach (var d in Desired) if (!alive.Contains(d.Name)) Respawn.Enqueue(d);
            PendingSpawns = Respawn.Count;
            warnedPublic = false;
            if (Brains.Count + PendingSpawns == 0) autoDone = false;
        }

        public static bool LiveRound;

        /// <summary>
        /// Clears each bot's per-round memory and staggers the start: each bot waits 0.5 to 3
        /// seconds, and its first kill comes 5 to 15 seconds after the configured cooldown.
        /// </summary>
        public static void OnRoundStart()
        {
            LiveRound = true;
            GoAt = Time.time + 1.5f;
            foreach (var b in Brains)
            {
                b.HasTarget = false; b.FollowId = 255;
                b.BodyId = 255; b.SawBodyRoom = null; b.WitnessedKiller = b.WitnessedVictim = 255;
                b.Sus.Clear();
                b.WaitUntil = Time.time + UnityEngine.Random.Range(0.5f, 3f);
                b.NextKill = Time.time + Plugin.BotKillCooldown.Value + UnityEngine.Random.Range(5f, 15f);
            }
        }

        // Round over: stop every bot where it stands.
        public static void OnRoundEnd()
        {
            LiveRound = false;
            // Each stop is guarded, so one broken bot doesn't end the loop.
            foreach (var b in Brains) if (b.P != null) { try { Stop(b); } catch { } }
        }

        /// <summary>
        /// Called every frame, but acts only on the host. In the lobby it reads hotkeys, performs
        /// at most one spawn per 0.15 seconds and returns; outside the lobby it runs the bot AI.
        /// </summary>
        public static void Tick()
        {
            if (!AmongUsClient.Instance.AmHost) return;
            if (LobbyBehaviour.Instance != null && PlayerControl.LocalPlayer != null)
            {
                // F6 adds one spawn and F8 adds five, F9 sets the queue to fill exactly up to
                // MaxBots, and F7 removes every bot.
                if (Input.GetKeyDown(KeyCode.F6)) PendingSpawns += 1;
                if (Input.GetKeyDown(KeyCode.F8)) PendingSpawns += 5;
                if (Input.GetKeyDown(KeyCode.F9)) PendingSpawns = Plugin.MaxBots.Value - Brains.Count;
                if (Input.GetKeyDown(KeyCode.F7)) RemoveAll();
                if (!autoDone) { autoDone = true; PendingSpawns += Plugin.AutoBots.Value; }

                if (PendingSpawns > 0 && Time.time >= nextSpawn)
                {
                    nextSpawn = Time.time + 0.15f;
                    bool ok = false;
                    try { ok = SpawnOne(); }
                    catch (Exception e) { Plugin.Logger.LogError("Bot spawn failed: " + e); }
                    // Any refusal drops the whole queue: pressing F8 with 3 free slots spawns 3
                    // bots, the fourth attempt hits MaxBots, and the remaining requests are
                    // cancelled.
                    if (!ok) { PendingSpawns = 0; return; }
                    PendingSpawns--;
                }
                return;
            }

            if (Brains.Count == 0) return;
            if (Time.time < nextThink) return;
            nextThink = Time.time + 0.1f;

            // Meetings take over from the movement AI; outside a live round, before GoAt, or
            // during exile and intro screens, living bots are held still.
            if (MeetingHud.Instance != null) { MeetingTick(); return; }
            if (ShipStatus.Instance == null || !ShipStatus.Instance.enabled) return;

            // ONLY act while an actual round is live.
            if (!LiveRound || Time.time < GoAt || ExileController.Instance != null || IntroCutscene.Instance != null)
            {
                foreach (var b in Brains)
                    if (b.P != null && b.P.Data != null && !b.P.Data.IsDead)
                        Stop(b);
                return;
            }

            // Alive and Bodies are rebuilt once per pass and shared by every Think call in that
            // pass.
            Alive.Clear();
            foreach (var p in PlayerControl.AllPlayerControls)
                if (p != null && p.Data != null && !p.Data.IsDead && !p.Data.Disconnected) Alive.Add(p);

            Bodies.Clear();
            foreach (var db in UnityEngine.Object.FindObjectsOfType<DeadBody>()) Bodies.Add(db);

            // Iterates over a copy of Brains; dead bots get zero velocity and no AI, and an
            // exception in one bot's Think is logged without stopping the others.
            foreach (var b in Brains.ToList())
            {
                if (b.P == null || b.P.Data == null) continue;
                if (b.P.Data.IsDead)
                {
                    // They must not walk around as ghosts or keep running game AI.
                    b.P.MyPhysics.SetNormalizedVelocity(Vector2.zero);
                    continue;
                }
                try { Think(b); } catch (Exception e) { Plugin.Logger.LogWarning("bot think: " + e.Message); }
            }
        }

        /// <summary>
        /// Returns the room whose position is closest to pos, ignoring hallway, none and outside
        /// ids, and passes its name through Human.Room; with no ship or room list it returns
        /// Hallway unconverted.
        /// </summary>
        public static string RoomAt(Vector2 pos)
        {
            string best = "Hallway"; float bd = 9999;
            var rooms = ShipStatus.Instance != null ? ShipStatus.Instance.AllRooms : null;
            if (rooms == null) return best;
            foreach (var r in rooms)
            {
                if (r == null) continue;
                string n = r.RoomId.ToString();
                if (n == "Hallway" || n == "None" || n == "Outside") continue;
                float d = Vector2.Distance(pos, r.transform.position);
                if (d < bd) { bd = d; best = n; }
            }
            return Human.Room(best);
        }

        /// <summary>
        /// Adds a random offset of up to 0.22, re-rolled every 0.4 to 1.1 seconds, to the
        /// normalized direction so paths look less straight; distance to the target doesn't affect
        /// speed.
        /// </summary>
        static void Move(Brain b, Vector2 to)
        {
            if (Time.time >= b.WobbleAt)
            {
                b.WobbleAt = Time.time + UnityEngine.Random.Range(0.4f, 1.1f);
                b.Wobble = UnityEngine.Random.insideUnitCircle * 0.22f;
            }
            Vector2 dir = (to.normalized + b.Wobble).normalized;
            b.P.MyPhysics.SetNormalizedVelocity(dir);
        }
        static void Stop(Brain b) => b.P.MyPhysics.SetNormalizedVelocity(Vector2.zero);

        /// <summary>
        /// One decision pass in which the first branch that applies returns, so the order sets
        /// priority: waiting, walking to a body, noticing a body, hunting, following, then walking
        /// to a target.
        /// </summary>
        static void Think(Brain b)
        {
            var p = b.P;
            Vector2 pos = p.transform.position;
            // Base speed is 2.5 times the bot's multiplier, so a bot at 1.0 moves at 5 while
            // Roles.ZoomUntil is in the future.
            p.MyPhysics.Speed = 2.5f * b.SpeedMul *                       // zoomies run at 2x - honestly just funny
                (Time.time < Roles.ZoomUntil ? 2f : 1f);
            // Refreshed on every pass, even while waiting, so meeting lines use the bot's latest
            // room.
            b.LastRoom = RoomAt(pos);

            if (Time.time < b.WaitUntil) { Stop(b); return; }

            // ----- Walk to the body we want to report, then report it -----
            if (b.BodyId != 255 && !b.IsImp)
            {
                // If the body no longer exists, the report is abandoned.
                var db = Bodies.FirstOrDefault(x => x.ParentId == b.BodyId);
                if (db == null) b.BodyId = 255;
                else
                {
                    Vector2 dp = db.transform.position;
                    // Within 1.8 units the bot stands still until ReportAfter and then reports;
                    // BodyId is cleared before the call, so it reports only once.
                    if (Vector2.Distance(pos, dp) < 1.8f)
                    {
                        // AU minimum: you cannot report immediately after seeing the murder
                        if (Time.time >= b.ReportAfter)
                        {
                            var info = GameData.Instance.GetPlayerById(b.BodyId);
                            b.BodyId = 255;
                            if (info != null) { p.CmdReportDeadBody(info); return; }
                        }
                        Stop(b); return;
                    }
                    Move(b, dp - pos); return;
                }
            }

            // notice a fresh body - but an impostor NEVER reports. EVER.
            if (b.BodyId == 255)
            {
                // Only the first body within 5.5 units is handled per pass, and every other living
                // player within 6 units of it gains 0.55 suspicion on that pass. A crew bot then
                // heads off to report, while an impostor bot goes on with the rest of the pass.
                foreach (var db in Bodies)
                {
                    if (Vector2.Distance(pos, db.transform.position) > 5.5f) continue;
                    b.SawBodyRoom = RoomAt(db.transform.position);
                    foreach (var other in Alive)
                        if (other != p && Vector2.Distance(other.transform.position, db.transform.position) < 6f)
                            b.AddSus(other.PlayerId, 0.55f);

                    if (!b.IsImp)                 // innocents DO want to report
                    {
                        b.BodyId = db.ParentId;
                        b.ReportAfter = Time.time + UnityEngine.Random.Range(0.5f, 2.2f);
                        b.WaitUntil = Time.time + UnityEngine.Random.Range(0.3f, 0.9f);   // alibi fast, walk soon
                        return;
                    }
                    // an impostor walks on, never reporting
                    break;
                }
            }

            // ----- Impostor: hunt the nearest crewmate within 8 units, but only when no other
            // crewmate is close enough to see it. -----
            if (b.IsImp && Time.time >= b.NextKill)
            {
                // Chooses the nearest non-impostor within 8 units, and moves in only if no other
                // living non-impostor is within 7 units of that victim; a victim 3 units away with
                // a crewmate 5 units from it is left alone.
                PlayerControl victim = null; float d = 8f;
                foreach (var other in Alive)
                {
                    if (other == p || other.Data.Role.IsImpostor) continue;
                    float dd = Vector2.Distance(pos, other.transform.position);
                    if (dd < d) { d = dd; victim = other; }
                }
                bool witnesses = victim != null && Alive.Any(a => a != p && a != victim && !a.Data.Role.IsImpostor
                                            && Vector2.Distance(a.transform.position, victim.transform.position) < 7f);
                if (victim != null && !witnesses)
                {
                    // Kill range is 1.1 units; after a kill, the next one waits the cooldown plus
                    // up to 8 seconds, and the bot heads for a room at least 12 units away.
                    if (d < 1.1f)
                    {
                        // In range: kill right away.
                        p.RpcMurderPlayer(victim, true);
                        b.NextKill = Time.time + Plugin.BotKillCooldown.Value + UnityEngine.Random.Range(0f, 8f);
                        b.HasTarget = false;
                        b.WaitUntil = Time.time + 0.7f;                 // step away after
                        // and KEEP MOVING - standing on the body is the clue everyone follows
                        b.Target = PickDestination(p, true); b.HasTarget = true;
                        b.RepickAt = Time.time + 20f;
                        return;
                    }
                    Move(b, (Vector2)victim.transform.position - pos);
                    return;
                }
            }

            // follow a buddy?
            if (b.FollowId != 255)
            {
                // A buddy is followed, keeping within 2.3 units, until it dies, disconnects or
                // FollowUntil passes.
                var f = Alive.FirstOrDefault(x => x.PlayerId == b.FollowId);
                if (f == null || Time.time > b.FollowUntil) b.FollowId = 255;
                else
                {
                    Vector2 d = (Vector2)f.transform.position - pos;
                    if (d.magnitude > 2.3f) Move(b, d); else Stop(b);
                    return;
                }
            }

            if (!b.HasTarget || Time.time > b.RepickAt)
            {
                // When choosing a new target there is a 10 in 100 chance to follow a random other
                // living player for 6 to 16 seconds instead; this needs at least three alive,
                // counting the bot itself.
                if (Alive.Count > 2 && Rng.Next(100) < 10)             // small buddy risk - kept low on purpose
                {
                    var f = Alive.Where(x => x != p).OrderBy(_ => Rng.Next()).First();
                    b.FollowId = f.PlayerId; b.FollowUntil = Time.time + UnityEngine.Random.Range(6f, 16f);
                    return;
                }
                else
                {
                    // Targets are re-chosen after 25 seconds even if they were never reached.
                    b.Target = PickDestination(p, false);
                    b.HasTarget = true; b.RepickAt = Time.time + 25f;
                }
            }

            Vector2 delta = b.Target - pos;
            // Arrival is within 0.7 units: 12 in 100 bots idle for 3 to 8 seconds, the rest wait
            // 2.2 to 5.5 seconds, and crew bots also try to finish the nearest task.
            if (delta.magnitude < 0.7f)
            {
                b.HasTarget = false;
                // Sometimes just idle a while instead of doing a task.
                if (Rng.Next(100) < 12)
                { b.WaitUntil = Time.time + UnityEngine.Random.Range(3f, 8f); return; }

                b.WaitUntil = Time.time + UnityEngine.Random.Range(2.2f, 5.5f);
                if (!b.IsImp) TryCompleteTask(p, pos);
                return;
            }

            // unstick: if we aren't making progress, drop this target and pick another
            if (Vector2.Distance(pos, b.LastPos) < 0.02f) b.StuckTimer += 0.1f; else b.StuckTimer = 0f;
            b.LastPos = pos;
            if (b.StuckTimer > 1.4f) { b.HasTarget = false; b.StuckTimer = 0; }
            Move(b, delta);
        }

        /// <summary>
        /// Crew bots not moving away head to a random unfinished task's first location 88 in 100
        /// times. Otherwise up to six random rooms are tried for one more than 3 units away, or 12
        /// when moving away. If none qualifies, the bot's own position is returned, which the
        /// arrival check treats as reached.
        /// </summary>
        static Vector2 PickDestination(PlayerControl p, bool awayFromHere)
        {
            if (!awayFromHere)
            {
                var tasks = p.myTasks.ToArray().Where(t => t != null && !t.IsComplete && t.HasLocation).ToList();
                // Impostors never head for tasks; they wander between rooms.
                if (tasks.Count > 0 && !p.Data.Role.IsImpostor && Rng.Next(100) < 88)
                {
                    var t = tasks[Rng.Next(tasks.Count)];
                    if (t.Locations != null && t.Locations.Count > 0) return t.Locations[0];
                }
            }
            var rooms = ShipStatus.Instance.AllRooms;
            if (rooms != null && rooms.Count > 0)
            {
                for (int i = 0; i < 6; i++)
                {
                    var r = rooms[Rng.Next(rooms.Count)];
                    if (r != null && Vector2.Distance(r.transform.position, p.transform.position) > (awayFromHere ? 12f : 3f))
                        return r.transform.position;
                }
            }
            return p.transform.position;
        }

        static void TryCompleteTask(PlayerControl p, Vector2 pos)
        {
            // Completes the nearest unfinished task, but only when within 2.5 units of its first
            // location; a bot that stopped on its task target is within 0.7 units, so it
            // qualifies.
            var t = p.myTasks.ToArray()
                .Where(x => x != null && !x.IsComplete && x.HasLocation && x.Locations != null && x.Locations.Count > 0)
                .OrderBy(x => Vector2.Distance(pos, x.Locations[0])).FirstOrDefault();
            // Only complete the nearest task when standing within reach of it.
            if (t != null && Vector2.Distance(pos, t.Locations[0]) < 2.5f)
            {
                p.RpcCompleteTask(t.Id);
            }
        }

        /// <summary>
        /// Host-side hook for every kill. Each living bot within 6.5 units of the killer, other
        /// than the killer and victim, adds 2.2 suspicion to the killer; crew bots also remember
        /// the pair and report after 0.4 to 1.4 seconds.
        /// </summary>
        public static void OnMurder(PlayerControl killer, PlayerControl victim)
        {
            if (!AmongUsClient.Instance.AmHost || killer == null || victim == null) return;
            string room = RoomAt(victim.transform.position);
            foreach (var b in Brains)
            {
                if (b.P == null || b.P.Data.IsDead || b.P == killer || b.P == victim) continue;
                if (Vector2.Distance(b.P.transform.position, killer.transform.position) > 6.5f) continue;
                b.AddSus(killer.PlayerId, 2.2f);
                b.SawBodyRoom = room;
                if (!b.IsImp)                                  // innocents may report THIS
                {
                    b.WitnessedKiller = killer.PlayerId;
                    b.WitnessedVictim = victim.PlayerId;
                    b.BodyId = victim.PlayerId;
                    b.ReportAfter = Time.time + UnityEngine.Random.Range(0.4f, 1.4f);
                }
                // impostors do NOT report - ever.
            }
        }

        // crew text containing an accusable person's name shifts others' suspicion slightly
        public static void RegisterAccusation(string lower)
        {
            // The text must already be lowercase for these matches. Each living player whose
            // lowercased name of two or more letters appears in it gains 0.45 suspicion with every
            // other bot, so 'red is sus' raises a player named Red; impostor bots ignore
            // accusations against impostors.
            if (!new[] { "sus", "vote", "imp", "killed", "vent", "liar", "did it", "kill" }.Any(w => lower.Contains(w))) return;
            foreach (var p in PlayerControl.AllPlayerControls)
            {
                if (p == null || p.Data == null || p.Data.IsDead) continue;
                string nm = p.Data.PlayerName.ToLowerInvariant();
                if (nm.Length < 2 || !lower.Contains(nm)) continue;
                foreach (var b in Brains)
                {
                    if (b.P == p) continue;
                    // impostors don't get convinced their accomplice is sus by crew chatter
                    if (b.IsImp && p.Data.Role.IsImpostor) continue;
                    b.AddSus(p.PlayerId, 0.45f);
                }
            }
        }

        public static void OnMeetingStart()
        {
            if (!AmongUsClient.Instance.AmHost) return;
            // A VoteAt of -1 tells MeetingTick that no vote time has been chosen yet.
            foreach (var b in Brains) { b.VoteAt = -1f; b.SpokeAtMeeting = 0f; }

            // About half of the living bots (at most 7) get a turn to talk, spread out over
            // the meeting so the chat doesn't get flooded.
            var alive = AliveBrains();
            // Half the living bots, rounded up and limited to 1 through 7, may talk: 5 living bots
            // give 3 talkers.
            int talkers = Mathf.Clamp(Mathf.CeilToInt(alive.Count * 0.5f), 1, 7);
            float clear = 2.5f;
            foreach (var b in alive.OrderBy(_ => Rng.Next()).Take(talkers))
            {
                // A talker speaks only if a roll is at most 0.35 + 0.65 × Chatty, so Chatty 1
                // always speaks and 0.25 speaks about half the time. Its opening line comes 2.5 to
                // 11.5 seconds in; with chance 0.35 × Chatty, a skip or an accusation follows 16.5
                // to 26.5 seconds in.
                if (UnityEngine.Random.value > 0.35f + b.Chatty * 0.65f) continue;
                string line = OpeningLine(b);
                if (line != null) Bot.Later(b.P.PlayerId, line, clear + UnityEngine.Random.Range(0f, 9f), true);
                if (UnityEngine.Random.value < 0.35f * b.Chatty)
                    Bot.Later(b.P.PlayerId, Rng.Next(100) < 50 ? Human.Pick(Human.Skip) : AccuseLine(b), clear + 14f + UnityEngine.Random.Range(0f, 10f), true);
            }
        }

        static string OpeningLine(Brain b)
        {
            // Priority: a witnessed kill, then an impostor's deflection naming a random innocent
            // and room, then a body sighting with the top suspect, then an alibi.
            string room = b.SawBodyRoom ?? b.LastRoom;
            if (b.WitnessedKiller != 255)
            {
                string k = Name(b.WitnessedKiller), v = Name(b.WitnessedVictim);
                return Human.Pick(Human.Witness).Replace("{x}", k).Replace("{y}", v).Replace("{room}", room);
            }
            if (b.IsImp)
            {
                string near = RandomOther(b, true);
                return Human.Pick(Human.ImpDeflect).Replace("{x}", near ?? "someone").Replace("{room}", Human.Room(RandomRoomName()));
            }
            if (b.SawBodyRoom != null)
            {
                var s = TopSus(b);
                string line = Human.Pick(Human.BodyFound).Replace("{room}", b.SawBodyRoom);
                if (s != null) line += ", " + Name(s.Value) + " was around there";
                return line;
            }
            return Human.Pick(Human.Alibi).Replace("{room}", room).Replace("{x}", RandomOther(b, false) ?? "someone");
        }

        public static string AccuseLine(Brain b)
        {
            // Accuses the top suspect, otherwise a random other player (innocents only for
            // impostor bots), and falls back to a skip line when nobody qualifies.
            var s = TopSus(b);
            string tgt = s != null ? Name(s.Value) : RandomOther(b, b.IsImp);
            return tgt != null ? Human.Pick(Human.Accuse).Replace("{x}", tgt) : Human.Pick(Human.Skip);
        }

        static string RandomRoomName()
        {
            // Returns a raw room id name, which callers pass through Human.Room; Cafeteria is the
            // fallback when there is no ship, no rooms or a null entry.
            var rooms = ShipStatus.Instance != null ? ShipStatus.Instance.AllRooms : null;
            if (rooms != null && rooms.Count > 0)
            {
                var r = rooms[Rng.Next(rooms.Count)];
                if (r != null) return r.RoomId.ToString();
            }
            return "Cafeteria";
        }

        public static byte? TopSus(Brain b)
        {
            // Only suspicion strictly above 0.35 counts: one 0.55 sighting qualifies, but after
            // AfterMeeting reduces it to 0.33 it no longer does. Dead players, and teammates of
            // impostor bots, are skipped.
            byte? best = null; float bv = 0.35f;
            foreach (var kv in b.Sus)
            {
                var p = PlayerControl.AllPlayerControls.ToArray().FirstOrDefault(x => x.PlayerId == kv.Key);
                if (p == null || p.Data.IsDead) continue;
                if (b.IsImp && p.Data.Role.IsImpostor) continue;
                if (kv.Value > bv) { bv = kv.Value; best = kv.Key; }
            }
            return best;
        }

        public static string Name(byte id)
        {
            var n = GameData.Instance.GetPlayerById(id);
            // Unknown ids become someone, so chat templates always get a name.
            return n != null ? n.PlayerName : "someone";
        }

        public static string RandomOther(Brain b, bool innocentOnly, string except = null)
        {
            var pool = PlayerControl.AllPlayerControls.ToArray()
                .Where(p => p != null && p != b.P && !p.Data.IsDead && (!innocentOnly || !p.Data.Role.IsImpostor)
                    && p.Data.PlayerName != except).ToList();
            // Returns null when nobody qualifies, and callers then substitute someone or a skip
            // line.
            return pool.Count > 0 ? pool[Rng.Next(pool.Count)].Data.PlayerName : null;
        }

        static void MeetingTick()
        {
            var m = MeetingHud.Instance;
            // Waits out the opening animation, then each living bot votes once, at a random 2 to
            // 16 seconds after its first check.
            if (m.state == MeetingHud.MeetingStates.Animating) return;

            foreach (var b in Brains)
            {
                if (b.P.Data.IsDead) continue;
                if (b.VoteAt < 0) b.VoteAt = Time.time + UnityEngine.Random.Range(2f, 16f);
                if (Time.time < b.VoteAt) continue;
                // float.MaxValue is never reached, so this bot won't vote again in this meeting.
                b.VoteAt = float.MaxValue;          // vote exactly once

                var pool = PlayerControl.AllPlayerControls.ToArray()
                    .Where(x => x != null && x != b.P && !x.Data.IsDead && (!b.IsImp || !x.Data.Role.IsImpostor)).ToList();

                // With a suspect, 88 in 100 votes go to it; otherwise 35 in 100 go to a random
                // eligible player and the rest skip.
                byte t = 253;                                       // 253 = skip
                if (pool.Count > 0)
                {
                    var s = TopSus(b);
                    if (s != null && Rng.Next(100) < 88) t = s.Value;
                    else if (Rng.Next(100) < 35) t = pool[Rng.Next(pool.Count)].PlayerId;
                }
                m.CmdCastVote(b.P.PlayerId, t);
            }
        }

        /// <summary>
        /// Clears body, witness and movement memory for the next stretch of play. Suspicion is kept
        /// but multiplied by 0.6, so 2.2 from a witnessed kill falls to 1.32 and then to 0.79.
        /// </summary>
        public static void AfterMeeting()
        {
            foreach (var b in Brains)
            {
                b.SawBodyRoom = null; b.BodyId = 255; b.WitnessedKiller = 255; b.WitnessedVictim = 255;
                b.HasTarget = false; b.FollowId = 255;
                foreach (var k in b.Sus.Keys.ToList()) b.Sus[k] *= 0.6f;   // heat fades between meetings
            }
        }

        /// <summary>
        /// Scratch lists rebuilt at the start of every in-round AI pass.
        /// </summary>
        static readonly List<PlayerControl> Alive = new List<PlayerControl>();
        static readonly List<DeadBody> Bodies = new List<DeadBody>();
    }
}
