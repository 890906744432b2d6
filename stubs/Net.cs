/*
 * Stand-in for the game's networking: Hazel's messages (strings with a packed length, as Hazel
 * writes them), InnerNet's client and networked objects, and Il2CppInterop's struct arrays. There
 * is no network: a message that goes out is only printed, and spawning registers the player here.
 */
using System.IO;

namespace Hazel
{
    /// <summary>
    /// Strings go out through a BinaryWriter and come back through a BinaryReader; Spawn hands out
    /// net ids counting up from 1 and keeps PlayerControl.AllPlayerControls in step with Despawn.
    /// </summary>
    public enum SendOption : byte { None = 0, Reliable = 1 }

    public class MessageWriter
    {
        readonly MemoryStream data = new MemoryStream();
        readonly BinaryWriter writer;
        public SendOption SendOption { get; private set; }

        MessageWriter() { writer = new BinaryWriter(data); }

        public static MessageWriter Get(SendOption sendOption = SendOption.None) => new MessageWriter { SendOption = sendOption };

        public void Write(string value) => writer.Write(value);

        public byte[] ToByteArray(bool includeHeader) { writer.Flush(); return data.ToArray(); }
    }

    public class MessageReader
    {
        BinaryReader reader;

        public static MessageReader Get(byte[] buffer) => new MessageReader { reader = new BinaryReader(new MemoryStream(buffer)) };

        public string ReadString() => reader.ReadString();
    }
}

namespace InnerNet
{
    using Hazel;
    using UnityEngine;

    public enum SpawnFlags : byte { None = 0 }

    public class InnerNetObject : MonoBehaviour
    {
        public uint NetId;
    }

    public class InnerNetClient : MonoBehaviour
    {
        uint nextNetId = 1;
        public bool AmHost = true;
        public string networkAddress = "127.0.0.1";

        /// <summary>
        /// InnerNet writes the target net id and call id into the message it starts, but this
        /// writer starts empty, so a receiver only ever reads the strings the caller wrote.
        /// </summary>
        public MessageWriter StartRpcImmediately(uint targetNetId, byte callId, SendOption option, int targetClientId = -1)
            => MessageWriter.Get(option);

        public void FinishRpcImmediately(MessageWriter msg)
            => Game.Print($"[net] rpc sent ({msg.ToByteArray(false).Length} bytes, {msg.SendOption})");

        public void Spawn(InnerNetObject netObjParent, int ownerId = -2, SpawnFlags flags = SpawnFlags.None)
        {
            netObjParent.NetId = nextNetId++;
            if (netObjParent is PlayerControl pc) PlayerControl.AllPlayerControls.Add(pc);
        }

        public void Despawn(InnerNetObject objToDespawn)
        {
            if (objToDespawn is PlayerControl pc) { PlayerControl.AllPlayerControls.Remove(pc); Object.Destroy(pc.NetTransform); }
            Object.Destroy(objToDespawn);
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppStructArray<T> where T : struct
    {
        readonly T[] items;

        public Il2CppStructArray(long size) { items = new T[size]; }
        public Il2CppStructArray(T[] arr) { items = arr; }

        public int Length => items.Length;
        public T this[int index] => items[index];
    }
}
