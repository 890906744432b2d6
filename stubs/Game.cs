/*
 * The game stand-in's flow, which the program's commands and the tests call: it opens the lobby
 * with the local player as host, runs frames (time advances, players move by their velocity, the
 * HUD, meeting, exile and intro update), starts a round on a ship of rooms at fixed places, lets the
 * local player chat, kill, report and vote, ends the round back into the lobby, and prints what
 * happens. No win rules, no walls, no rendering, no network.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Game
{
    static readonly System.Random Rng = new System.Random();

    /// <summary>
    /// Every line printed, in order; lines may come from other threads.
    /// </summary>
    public static readonly List<string> Output = new List<string>();

    // The ship: the cafeteria first, where the round starts. One task spot in each room.
    static readonly (SystemTypes Room, Vector2 At)[] Map =
    {
        (SystemTypes.Cafeteria, new Vector2(0, 2)), (SystemTypes.Weapons, new Vector2(9, 3)),
        (SystemTypes.LifeSupp, new Vector2(6, -3)), (SystemTypes.Nav, new Vector2(16, -4)),
        (SystemTypes.Shields, new Vector2(9, -11)), (SystemTypes.Comms, new Vector2(3, -13)),
        (SystemTypes.Storage, new Vector2(-1, -9)), (SystemTypes.Admin, new Vector2(4, -7)),
        (SystemTypes.Electrical, new Vector2(-8, -9)), (SystemTypes.LowerEngine, new Vector2(-16, -10)),
        (SystemTypes.Security, new Vector2(-13, -4)), (SystemTypes.Reactor, new Vector2(-19, -4)),
        (SystemTypes.UpperEngine, new Vector2(-16, 1)), (SystemTypes.MedBay, new Vector2(-8, -2)),
    };
    public static readonly (SystemTypes Room, Vector2 Spot)[] Tasks = Map.Select(r => (r.Room, r.At + new Vector2(1.2f, 0.8f))).ToArray();

    public static void Print(string line)
    {
        lock (Output) Output.Add(line);
        Console.WriteLine(line);
    }

    public static string RoomOf(Vector2 pos) =>
        ShipStatus.Instance == null ? "Lobby" : Map.OrderBy(r => Vector2.Distance(r.At, pos)).First().Room.ToString();

    static PlayerControl Find(string name) => PlayerControl.AllPlayerControls.FirstOrDefault(p =>
        string.Equals(p.Data.PlayerName, name.Trim(), StringComparison.OrdinalIgnoreCase));

    // The client, the HUD and the local player, as host of a new lobby.
    public static void OpenLobby()
    {
        AmongUsClient.Instance = new AmongUsClient();
        GameData.Instance = new GameData();
        HudManager.Instance = new HudManager();
        HatManager.Instance = new HatManager();
        var me = new PlayerControl();
        GameData.Instance.AddDummy(me);
        me.RpcSetName("Host");
        AmongUsClient.Instance.Spawn(me);
        PlayerControl.LocalPlayer = me;
        EnterLobby();
    }

    static void EnterLobby()
    {
        LobbyBehaviour.Instance = new LobbyBehaviour();
        LobbyBehaviour.Instance.Start();
    }

    public static void Frame()
    {
        Time.time += Time.deltaTime;
        foreach (var p in PlayerControl.AllPlayerControls)
            p.transform.position += (Vector3)(p.MyPhysics.Velocity * (p.MyPhysics.Speed * Time.deltaTime));
        HudManager.Instance.Update();
        Input.Down.Clear();
        MeetingHud.Instance?.Update();
        ExileController.Instance?.Update();
        IntroCutscene.Instance?.Update();
    }

    // Game time runs five times faster than real time, so that a reply from another thread still
    // lands within seconds of it.
    public static void Wait(float seconds)
    {
        for (float end = Time.time + seconds; Time.time < end; )
        {
            Frame();
            Thread.Sleep(10);
        }
    }

    // The key is down for the next frame.
    public static void Key(KeyCode key)
    {
        Input.Down.Add(key);
        Frame();
    }

    public static void Say(string text) => PlayerControl.LocalPlayer.RpcSendChat(text);

    public static void Server(string address) => AmongUsClient.Instance.networkAddress = address;

    // Roles (impostors among the bots), four tasks each, everyone around the cafeteria table.
    public static void StartRound(int impostors)
    {
        if (LobbyBehaviour.Instance == null) { Print("[game] a round is on already"); return; }
        Object.Destroy(LobbyBehaviour.Instance);
        LobbyBehaviour.Instance = null;
        var ship = new ShipStatus();
        foreach (var (room, at) in Map)
        {
            var r = new PlainShipRoom { RoomId = room };
            r.transform.position = at;
            ship.AllRooms.Add(r);
        }
        ShipStatus.Instance = ship;

        var players = PlayerControl.AllPlayerControls;
        var imps = players.Where(p => p.isDummy).OrderBy(_ => Rng.Next()).Take(impostors).ToList();
        for (int i = 0; i < players.Count; i++)
        {
            var p = players[i];
            p.Data.Role = new RoleBehaviour { IsImpostor = imps.Contains(p) };
            p.Data.RpcSetTasks(new Il2CppStructArray<byte>(Enumerable.Range(0, Tasks.Length)
                .OrderBy(_ => Rng.Next()).Take(4).Select(t => (byte)t).ToArray()));
            float a = i * 6.2832f / players.Count;
            p.transform.position = Map[0].At + new Vector2((float)Math.Cos(a), (float)Math.Sin(a)) * 1.6f;
        }
        IntroCutscene.Instance = new IntroCutscene();
        ship.Start();
    }

    public static void Kill(string name)
    {
        var target = Find(name);
        if (ShipStatus.Instance == null || target == null || target == PlayerControl.LocalPlayer || target.Data.IsDead)
        {
            Print($"[game] can't kill {name}");
            return;
        }
        PlayerControl.LocalPlayer.RpcMurderPlayer(target, true);
    }

    // The nearest body, or an emergency meeting when there is none.
    public static void Report()
    {
        var me = PlayerControl.LocalPlayer;
        var body = Object.FindObjectsOfType<DeadBody>()
            .OrderBy(b => Vector2.Distance(b.transform.position, me.transform.position)).FirstOrDefault();
        me.CmdReportDeadBody(body == null ? null : GameData.Instance.GetPlayerById(body.ParentId));
    }

    public static void Vote(string name)
    {
        var target = name.Trim() == "skip" ? 253 : Find(name)?.PlayerId;
        if (MeetingHud.Instance == null || target == null) { Print("[game] no such vote now"); return; }
        MeetingHud.Instance.CmdCastVote(PlayerControl.LocalPlayer.PlayerId, (byte)target);
    }

    // The round ends: the bots' player objects are gone, as dummies are after a game.
    public static void End()
    {
        if (ShipStatus.Instance == null) { Print("[game] no round to end"); return; }
        AmongUsClient.Instance.OnGameEnd();
        MeetingHud.Instance = null;
        ExileController.Instance = null;
        IntroCutscene.Instance = null;
        foreach (var body in Object.FindObjectsOfType<DeadBody>()) Object.Destroy(body);
        foreach (var room in ShipStatus.Instance.AllRooms) Object.Destroy(room);
        Object.Destroy(ShipStatus.Instance);
        ShipStatus.Instance = null;
        foreach (var p in PlayerControl.AllPlayerControls.Where(p => p.isDummy).ToList())
        {
            GameData.Instance.RemovePlayer(p.PlayerId);
            AmongUsClient.Instance.Despawn(p);
        }
        var me = PlayerControl.LocalPlayer;
        me.Data.IsDead = false;
        me.Data.Role = null;
        me.myTasks.Clear();
        EnterLobby();
    }

    public static void Status()
    {
        foreach (var p in PlayerControl.AllPlayerControls)
        {
            var d = p.Data;
            string role = d.Role == null ? "-" : d.Role.IsImpostor ? "impostor" : "crew";
            Print($"[status] {d.PlayerName}: color {d.ColorId}, {role}, {(d.IsDead ? "dead" : "alive")}, "
                + $"{RoomOf(p.transform.position)}, tasks {p.myTasks.Count(t => t.IsComplete)}/{p.myTasks.Count}");
        }
    }
}
