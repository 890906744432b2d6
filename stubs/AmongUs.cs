/*
 * Stand-in for the game's own classes that the mod calls: players and their data, tasks, the
 * client, the ship and its rooms, bodies, meetings, exile, the intro, the lobby, the HUD with its
 * chat and notices, hats and the color palette. Each does the plain part of what the game does,
 * with no rendering or network; the methods that the mod patches are never inlined, so that the
 * patch is what runs. Game (Game.cs) drives them frame by frame.
 */
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Hazel;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using InnerNet;
using UnityEngine;

public enum SystemTypes : byte
{
    Hallway, Storage, Cafeteria, Reactor, UpperEngine, Nav, Admin, Electrical, LifeSupp, Shields,
    MedBay, Security, Weapons, LowerEngine, Comms, Outside
}

public enum MurderResultFlags { Succeeded = 1 }

public class RoleBehaviour
{
    public bool IsImpostor;
}

public class PlayerTask
{
    public uint Id;
    public SystemTypes StartAt;
    public bool IsComplete;
    public bool HasLocation => Locations.Count > 0;
    public List<Vector2> Locations = new List<Vector2>();
}

public class NetworkedPlayerInfo
{
    public byte PlayerId;
    public string PlayerName = "";
    public byte ColorId;
    public string HatId = "", SkinId = "", PetId = "";
    public bool IsDead, Disconnected;
    public RoleBehaviour Role;
    public PlayerControl Object;

    // Each task type is a spot on the ship (Game.Tasks).
    public void RpcSetTasks(Il2CppStructArray<byte> taskTypeIds)
    {
        Object.myTasks = Enumerable.Range(0, taskTypeIds.Length).Select(i => new PlayerTask
        {
            Id = (uint)i, StartAt = Game.Tasks[taskTypeIds[i]].Room,
            Locations = { Game.Tasks[taskTypeIds[i]].Spot }
        }).ToList();
    }
}

public class PlayerPhysics
{
    public float Speed = 2.5f;
    public Vector2 Velocity;

    public void SetNormalizedVelocity(Vector2 direction) => Velocity = direction.normalized;
}

public class CustomNetworkTransform : MonoBehaviour { }

public class PlayerControl : InnerNetObject
{
    public static PlayerControl LocalPlayer;
    public static List<PlayerControl> AllPlayerControls = new List<PlayerControl>();

    public byte PlayerId;
    public bool isDummy;
    public NetworkedPlayerInfo Data;
    public PlayerPhysics MyPhysics = new PlayerPhysics();
    public CustomNetworkTransform NetTransform = new CustomNetworkTransform();
    public List<PlayerTask> myTasks = new List<PlayerTask>();

    /// <summary>
    /// These Rpc methods only change the local data (the color and hat ones also print), whereas in
    /// the game each one also sends the change to the other clients.
    /// </summary>
    public void RpcSetName(string name) => Data.PlayerName = name;
    public void RpcSetColor(byte bodyColor) { Data.ColorId = bodyColor; Game.Print($"[player] {Data.PlayerName} has color {bodyColor}"); }
    public void RpcSetHat(string hatId) { Data.HatId = hatId; Game.Print($"[player] {Data.PlayerName} wears {hatId}"); }
    public void RpcSetSkin(string skinId) => Data.SkinId = skinId;
    public void RpcSetPet(string petId) => Data.PetId = petId;

    public void RpcCompleteTask(uint idx)
    {
        var task = myTasks.First(t => t.Id == idx);
        task.IsComplete = true;
        Game.Print($"[task] {Data.PlayerName} completed a task in {task.StartAt} ({myTasks.Count(t => t.IsComplete)}/{myTasks.Count})");
    }

    public void RpcSendChat(string chatText) => DestroyableSingleton<HudManager>.Instance.Chat.AddChat(this, chatText);

    public void RpcMurderPlayer(PlayerControl target, bool didSucceed)
    {
        if (didSucceed) MurderPlayer(target, MurderResultFlags.Succeeded);
    }

    // The victim dies where it stands and leaves its body there.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void MurderPlayer(PlayerControl target, MurderResultFlags resultFlags)
    {
        target.Data.IsDead = true;
        target.MyPhysics.Velocity = Vector2.zero;
        new DeadBody { ParentId = target.PlayerId }.transform.position = target.transform.position;
        Game.Print($"[kill] {Data.PlayerName} killed {target.Data.PlayerName} in {Game.RoomOf(target.transform.position)}");
    }

    // A report of a body, or an emergency meeting when target is null.
    public void CmdReportDeadBody(NetworkedPlayerInfo target)
    {
        if (ShipStatus.Instance == null || MeetingHud.Instance != null || Data.IsDead) return;
        Game.Print(target == null ? $"[meeting] {Data.PlayerName} called a meeting" : $"[report] {Data.PlayerName} reported the body of {target.PlayerName}");
        foreach (var body in Object.FindObjectsOfType<DeadBody>()) Object.Destroy(body);
        foreach (var p in AllPlayerControls) p.MyPhysics.Velocity = Vector2.zero;
        MeetingHud.Instance = new MeetingHud();
        MeetingHud.Instance.Start();
    }

    // The game's own handling of a call; here it only says which.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleRpc(byte callId, MessageReader reader) => Game.Print($"[net] PlayerControl handled rpc {callId}");
}

public class GameData : MonoBehaviour
{
    public static GameData Instance;
    public readonly List<NetworkedPlayerInfo> AllPlayers = new List<NetworkedPlayerInfo>();

    public int GetAvailableId()
    {
        int id = 0;
        while (AllPlayers.Any(p => p.PlayerId == id)) id++;
        return id;
    }

    public NetworkedPlayerInfo GetPlayerById(byte id) => AllPlayers.FirstOrDefault(p => p.PlayerId == id);

    public void AddDummy(PlayerControl pc)
    {
        pc.Data = new NetworkedPlayerInfo { PlayerId = pc.PlayerId, Object = pc };
        AllPlayers.Add(pc.Data);
    }

    public void RemovePlayer(byte playerId) => AllPlayers.RemoveAll(p => p.PlayerId == playerId);
}

public class AmongUsClient : InnerNetClient
{
    public static AmongUsClient Instance;
    public PlayerControl PlayerPrefab = new PlayerControl();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnGameEnd() => Game.Print("[game] the round is over");
}

public class PlainShipRoom : MonoBehaviour
{
    public SystemTypes RoomId;
}

public class ShipStatus : MonoBehaviour
{
    public static ShipStatus Instance;
    public List<PlainShipRoom> AllRooms = new List<PlainShipRoom>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => Game.Print("[game] the round starts");
}

public class DeadBody : MonoBehaviour
{
    public byte ParentId;
}

public class MeetingHud : MonoBehaviour
{
    public static MeetingHud Instance;
    public enum MeetingStates { Animating, NotVoted, Results }
    public MeetingStates state;
    /// <summary>
    /// Fixed at 60 seconds here, whereas the game takes the voting time from the lobby's options.
    /// </summary>
    const float VotingTime = 60f;
    readonly Dictionary<byte, byte> votes = new Dictionary<byte, byte>();
    float until;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { state = MeetingStates.Animating; until = Time.time + 4f; }

    // 253 is a skip. Each living player votes once, while voting is open.
    public void CmdCastVote(byte srcPlayerId, byte suspectPlayerId)
    {
        var voter = GameData.Instance.GetPlayerById(srcPlayerId);
        if (state != MeetingStates.NotVoted || voter == null || voter.IsDead || votes.ContainsKey(srcPlayerId)) return;
        votes[srcPlayerId] = suspectPlayerId;
        Game.Print($"[vote] {voter.PlayerName} voted {(suspectPlayerId == 253 ? "skip" : GameData.Instance.GetPlayerById(suspectPlayerId)?.PlayerName)}");
    }

    public void Update()
    {
        if (state == MeetingStates.Animating && Time.time >= until)
        {
            state = MeetingStates.NotVoted; until = Time.time + VotingTime;
            Game.Print("[meeting] voting is open");
        }
        else if (state == MeetingStates.NotVoted
            && (Time.time >= until || GameData.Instance.AllPlayers.All(p => p.IsDead || votes.ContainsKey(p.PlayerId))))
        {
            // The most votes eject; a tie, or skip on top, ejects no one.
            state = MeetingStates.Results;
            var tally = votes.Values.GroupBy(v => v).OrderByDescending(g => g.Count()).ToList();
            NetworkedPlayerInfo exiled = null;
            if (tally.Count > 0 && tally[0].Key != 253 && (tally.Count == 1 || tally[1].Count() < tally[0].Count()))
                exiled = GameData.Instance.GetPlayerById(tally[0].Key);
            Instance = null; Destroy(this);
            ExileController.Instance = new ExileController();
            ExileController.Instance.Begin(exiled);
        }
    }
}

public class ExileController : MonoBehaviour
{
    public static ExileController Instance;
    float until;

    public void Begin(NetworkedPlayerInfo exiled)
    {
        if (exiled != null) exiled.IsDead = true;
        Game.Print(exiled != null ? $"[exile] {exiled.PlayerName} was ejected" : "[exile] No one was ejected");
        until = Time.time + 3f;
    }

    public void Update() { if (Time.time >= until) WrapUp(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void WrapUp() { Instance = null; Destroy(this); }
}

public class IntroCutscene : MonoBehaviour
{
    public static IntroCutscene Instance;
    readonly float until = Time.time + 3f;

    public void Update() { if (Time.time >= until) { Instance = null; Destroy(this); } }
}

public class LobbyBehaviour : MonoBehaviour
{
    public static LobbyBehaviour Instance;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() => Game.Print("[game] lobby open");
}

public class DestroyableSingleton<T> : MonoBehaviour where T : DestroyableSingleton<T>
{
    public static T Instance;
}

public class NotificationPopper
{
    public void AddDisconnectMessage(string item) => Game.Print("[notice] " + item);
}

public class ChatController
{
    /// <summary>
    /// censor is ignored in this stub, whereas the game filters the text when it is true.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddChat(PlayerControl sourcePlayer, string chatText, bool censor = true)
        => Game.Print($"[chat] {sourcePlayer.Data.PlayerName}: {chatText}");
}

public class HudManager : DestroyableSingleton<HudManager>
{
    public NotificationPopper Notifier = new NotificationPopper();
    public ChatController Chat = new ChatController();

    /// <summary>
    /// The body is empty here, whereas the game's HudManager.Update drives the HUD each frame; only
    /// a patch on it does anything, once per Game.Frame.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update() { }
}

public class HatData
{
    public string ProdId;
}

public class HatManager : DestroyableSingleton<HatManager>
{
    static readonly string[] Hats = { "hat_Beanie", "hat_Cowboy", "hat_Crown", "hat_Pumpkin", "hat_Goggles" };

    /// <summary>
    /// Always the same five hats here, whereas the game returns the hats the player has unlocked.
    /// </summary>
    public HatData[] GetUnlockedHats() => Hats.Select(h => new HatData { ProdId = h }).ToArray();
}

public static class Palette
{
    public static Color32[] PlayerColors =
    {
        C(198, 17, 17), C(19, 46, 210), C(17, 128, 45), C(238, 84, 187), C(240, 125, 13), C(246, 246, 87),
        C(63, 71, 78), C(215, 225, 241), C(107, 47, 188), C(113, 73, 30), C(56, 255, 221), C(80, 240, 57),
        C(95, 29, 46), C(236, 192, 211), C(240, 231, 168), C(117, 133, 147), C(145, 136, 119), C(215, 100, 100),
    };
    public static Color32[] ShadowColors = PlayerColors.Select(c => C(c.r / 2, c.g / 2, c.b / 2)).ToArray();

    static Color32 C(int r, int g, int b) => new Color32((byte)r, (byte)g, (byte)b, 255);
}
