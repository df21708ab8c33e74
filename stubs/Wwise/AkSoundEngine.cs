// Stand-in for Wwise's Unity C# API (AkSoundEngine, AkGameObj, AKRESULT, AkCallbackType ...):
// no audio. Banks are parsed for their events (HIRC objects of type 4, ids = 32-bit FNV-1 of
// the lower-cased name); PostEvent answers a playing id only for a loaded event, prints and
// tracks it until StopPlayingID or the object is gone.
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

public enum AKRESULT
{
    AK_Success = 1, AK_Fail = 2, AK_InvalidFile = 7, AK_BankAlreadyLoaded = 70
}

[Flags]
public enum AkCallbackType
{
    AK_EnableGetSourcePlayPosition = 0x100000
}

public class AkCallbackInfo { }

public static class AkCallbackManager
{
    public delegate void EventCallback(object in_cookie, AkCallbackType in_type, AkCallbackInfo in_info);
}

public static class AkSoundEngine
{
    public const uint AK_INVALID_PLAYING_ID = 0;

    public sealed class Play
    {
        public uint id;
        public string eventName;
        public GameObject target;
        public string targetName;
        public float startTime;
        internal uint flags;
    }

    private static readonly Dictionary<uint, uint> eventBank = new Dictionary<uint, uint>(); // event id -> bank id
    private static readonly HashSet<uint> banks = new HashSet<uint>();
    private static readonly List<Play> playing = new List<Play>();
    private static uint nextId = 1;

    private static void Print(string s) => Console.Out.WriteLine(s);

    // Live plays (destroyed targets pruned first), for the host and tests.
    public static IReadOnlyList<Play> Playing { get { Prune(); return playing; } }

    // Wwise ShortID: 32-bit FNV-1 over the lower-cased name's bytes.
    public static uint GetIDFromString(string name)
    {
        uint h = 2166136261;
        foreach (byte b in Encoding.UTF8.GetBytes(name.ToLowerInvariant()))
        {
            h *= 16777619;
            h ^= b;
        }
        return h;
    }

    // ---- banks ----
    public static AKRESULT LoadBank(byte[] bank, out uint bankID)
    {
        bankID = 0;
        var events = new List<uint>();
        try
        {
            int p = 0;
            bool header = false;
            while (p + 8 <= bank.Length)
            {
                string tag = Encoding.ASCII.GetString(bank, p, 4);
                int size = (int)BitConverter.ToUInt32(bank, p + 4);
                int data = p + 8;
                if (size < 0 || data + size > bank.Length) return AKRESULT.AK_InvalidFile;
                if (tag == "BKHD" && size >= 8) { bankID = BitConverter.ToUInt32(bank, data + 4); header = true; }
                else if (tag == "HIRC")
                {
                    uint count = BitConverter.ToUInt32(bank, data);
                    int q = data + 4;
                    for (uint i = 0; i < count; i++)
                    {
                        if (q + 5 > data + size) return AKRESULT.AK_InvalidFile;
                        byte type = bank[q];
                        int osize = (int)BitConverter.ToUInt32(bank, q + 1);
                        if (osize < 4 || q + 5 + osize > data + size) return AKRESULT.AK_InvalidFile;
                        if (type == 4) events.Add(BitConverter.ToUInt32(bank, q + 5));
                        q += 5 + osize;
                    }
                }
                p = data + size;
            }
            if (!header) return AKRESULT.AK_InvalidFile;
        }
        catch (ArgumentException) { return AKRESULT.AK_InvalidFile; }
        if (!banks.Add(bankID)) return AKRESULT.AK_BankAlreadyLoaded;
        foreach (var e in events) eventBank[e] = bankID;
        Print("[Sound] bank " + bankID + " loaded: " + events.Count + " events");
        return AKRESULT.AK_Success;
    }

    // Host entry used by the R2API SoundAPI stand-in: the bank id, or 0 when refused.
    public static uint LoadBankFromMemory(byte[] bank)
    {
        var r = LoadBank(bank, out uint id);
        if (r != AKRESULT.AK_Success) { Print("[Sound] bank refused: " + r); return 0; }
        return id;
    }

    // ---- events ----
    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID)
        => Post(in_pszEventName, in_gameObjectID, 0);
    // Callers pass no callback; only the flags are kept.
    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID, uint in_uFlags,
        AkCallbackManager.EventCallback in_pfnCallback, object in_pCookie)
        => Post(in_pszEventName, in_gameObjectID, in_uFlags);

    private static uint Post(string label, GameObject go, uint flags)
    {
        string on = go ? go.name : "null";
        if (!go || !eventBank.ContainsKey(GetIDFromString(label)))
        {
            Print("[Sound] post " + label + " on " + on + (go ? " not in a loaded bank" : " (no object)") + " id=0");
            return AK_INVALID_PLAYING_ID;
        }
        var p = new Play
        {
            id = nextId++, eventName = label, target = go, targetName = go.name,
            startTime = Time.time, flags = flags
        };
        playing.Add(p);
        Print("[Sound] post " + label + " on " + on + " id=" + p.id);
        return p.id;
    }

    public static void StopPlayingID(uint in_playingID, int in_uTransitionDuration)
    {
        int i = playing.FindIndex(p => p.id == in_playingID);
        if (i < 0) return;
        var p = playing[i];
        Print("[Sound] stop " + p.eventName + " on " + p.targetName + " id=" + p.id + " fade=" + in_uTransitionDuration + "ms");
        playing.RemoveAt(i);
    }

    // Plays on destroyed objects end (Wwise stops a game object's sounds when it goes away).
    private static void Prune()
    {
        playing.RemoveAll(p => !p.target);
    }

    // Elapsed milliseconds of a live play posted with AK_EnableGetSourcePlayPosition.
    public static AKRESULT GetSourcePlayPosition(uint in_PlayingID, out int out_puPosition, bool in_bExtrapolate)
    {
        out_puPosition = 0;
        Prune();
        var p = playing.Find(x => x.id == in_PlayingID);
        if (p == null || (p.flags & (uint)AkCallbackType.AK_EnableGetSourcePlayPosition) == 0) return AKRESULT.AK_Fail;
        out_puPosition = (int)Math.Round((Time.time - p.startTime) * 1000f);
        return AKRESULT.AK_Success;
    }

    // ---- game objects ----
    public static void UnregisterGameObj(GameObject go) => playing.RemoveAll(p => ReferenceEquals(p.target, go));
}

// The emitter component: stops its object's sounds when the object is destroyed.
public class AkGameObj : MonoBehaviour
{
    private void OnDestroy() { AkSoundEngine.UnregisterGameObj(gameObject); }
}
