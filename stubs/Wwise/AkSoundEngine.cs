// Stand-in for Wwise's Unity C# API (AkSoundEngine, AkGameObj, AKRESULT, AkCallbackType ...):
// no audio. Banks are parsed for their events (HIRC objects of type 4, ids = 32-bit FNV-1 of
// the lower-cased name); PostEvent answers a playing id only for a loaded event, prints and
// tracks it until StopPlayingID / StopAll / the object is gone.
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

public enum AKRESULT
{
    AK_NotImplemented = 0, AK_Success = 1, AK_Fail = 2, AK_InvalidFile = 7, AK_IDNotFound = 15,
    AK_BankAlreadyLoaded = 70
}

[Flags]
public enum AkCallbackType
{
    AK_EndOfEvent = 0x1, AK_Marker = 0x4, AK_Duration = 0x8, AK_EnableGetSourcePlayPosition = 0x100000
}

public class AkCallbackInfo { }

public class AkEventCallbackInfo : AkCallbackInfo
{
    public uint playingID;
    public uint eventID;
}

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
        public uint eventId;
        public string eventName;
        public GameObject target;
        public string targetName;
        public float startTime;
        internal uint flags;
        internal AkCallbackManager.EventCallback callback;
        internal object cookie;
    }

    private static readonly Dictionary<uint, uint> eventBank = new Dictionary<uint, uint>(); // event id -> bank id
    private static readonly HashSet<uint> banks = new HashSet<uint>();
    private static readonly List<Play> playing = new List<Play>();
    private static uint nextId = 1;

    // Every print goes through here; a host or test may replace it.
    public static Action<string> Print = s => Console.Out.WriteLine(s);

    public static int PostCount { get; private set; }

    // Live plays (destroyed targets pruned first), for the host and tests.
    public static IReadOnlyList<Play> Playing { get { Prune(); return playing; } }

    public static void Reset()
    {
        eventBank.Clear(); banks.Clear(); playing.Clear(); nextId = 1; PostCount = 0;
    }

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

    public static AKRESULT LoadBank(string path, out uint bankID)
    {
        bankID = 0;
        if (!File.Exists(path)) { Print("[Sound] bank file not found: " + path); return AKRESULT.AK_Fail; }
        return LoadBank(File.ReadAllBytes(path), out bankID);
    }

    // ---- events ----
    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID)
        => Post(in_pszEventName, GetIDFromString(in_pszEventName ?? ""), in_gameObjectID, 0, null, null);
    public static uint PostEvent(string in_pszEventName, GameObject in_gameObjectID, uint in_uFlags,
        AkCallbackManager.EventCallback in_pfnCallback, object in_pCookie)
        => Post(in_pszEventName, GetIDFromString(in_pszEventName ?? ""), in_gameObjectID, in_uFlags, in_pfnCallback, in_pCookie);
    public static uint PostEvent(uint in_eventID, GameObject in_gameObjectID)
        => Post(null, in_eventID, in_gameObjectID, 0, null, null);

    private static uint Post(string name, uint eventId, GameObject go, uint flags,
        AkCallbackManager.EventCallback cb, object cookie)
    {
        string label = name ?? ("#" + eventId);
        string on = go ? go.name : "null";
        if (!go || !eventBank.ContainsKey(eventId))
        {
            Print("[Sound] post " + label + " on " + on + (go ? " not in a loaded bank" : " (no object)") + " id=0");
            return AK_INVALID_PLAYING_ID;
        }
        var p = new Play
        {
            id = nextId++, eventId = eventId, eventName = label, target = go, targetName = go.name,
            startTime = Time.time, flags = flags, callback = cb, cookie = cookie
        };
        playing.Add(p);
        PostCount++;
        Print("[Sound] post " + label + " on " + on + " id=" + p.id);
        return p.id;
    }

    public static void StopPlayingID(uint in_playingID) => StopPlayingID(in_playingID, 0);
    public static void StopPlayingID(uint in_playingID, int in_uTransitionDuration)
    {
        int i = playing.FindIndex(p => p.id == in_playingID);
        if (i < 0) return;
        var p = playing[i];
        Print("[Sound] stop " + p.eventName + " on " + p.targetName + " id=" + p.id + " fade=" + in_uTransitionDuration + "ms");
        End(i);
    }

    public static void StopAll() { while (playing.Count > 0) End(playing.Count - 1); }
    public static void StopAll(GameObject in_gameObjectID)
    {
        for (int i = playing.Count - 1; i >= 0; i--) if (ReferenceEquals(playing[i].target, in_gameObjectID)) End(i);
    }

    private static void End(int i)
    {
        var p = playing[i];
        playing.RemoveAt(i);
        if (p.callback != null && (p.flags & (uint)AkCallbackType.AK_EndOfEvent) != 0)
            p.callback(p.cookie, AkCallbackType.AK_EndOfEvent, new AkEventCallbackInfo { playingID = p.id, eventID = p.eventId });
    }

    // Plays on destroyed objects end (Wwise stops a game object's sounds when it goes away).
    private static void Prune()
    {
        for (int i = playing.Count - 1; i >= 0; i--) if (!playing[i].target) End(i);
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

    // ---- game objects, parameters ----
    private static readonly HashSet<GameObject> registered = new HashSet<GameObject>();
    public static AKRESULT RegisterGameObj(GameObject go) => RegisterGameObj(go, go ? go.name : "");
    public static AKRESULT RegisterGameObj(GameObject go, string name) { if (go) registered.Add(go); return AKRESULT.AK_Success; }
    public static AKRESULT UnregisterGameObj(GameObject go)
    {
        registered.Remove(go);
        StopAll(go);
        return AKRESULT.AK_Success;
    }
}

// The emitter component: registers its object with the sound engine and stops its sounds when
// the object is destroyed.
public class AkGameObj : MonoBehaviour
{
    private void Awake() { AkSoundEngine.RegisterGameObj(gameObject); }
    private void OnDestroy() { AkSoundEngine.UnregisterGameObj(gameObject); }
}
