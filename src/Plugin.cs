/*
 * Replaces the audio of an elevator sound source in any loaded scene whose name contains
 * "mineshaft" with tracks from a local folder, and keeps the host and clients in step over Unity
 * Netcode. Awake binds the settings, applies Harmony patches and starts coroutines that register
 * the network message handler, preload the clips and hook into LethalConfig when it is present.
 * Each frame, Update finds a candidate AudioSource by name. On the host, when the original clip is
 * near its start, TryStartAndSync takes the next shuffled file and sends its name and a start time
 * in server time to the other clients. Host and clients then run PlayFromSync, which loads the
 * clip into a shared cache if needed and schedules it on the same source. _elevatorSource and
 * _isPlayingCustom hold the per-scene state and are reset on scene load and whenever no mineshaft
 * scene is loaded.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;
using Unity.Netcode;
using Unity.Collections;

namespace MineshaftElevatorMusic
{
    /// <summary>
    /// One MonoBehaviour holds all state. LethalConfig is only a soft dependency, so it is reached
    /// by reflection and the plugin runs without it.
    /// </summary>
    [BepInPlugin(ModGuid, ModName, ModVersion)]
    [BepInDependency("ainavt.lc.lethalconfig", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id in Awake.
        /// </summary>
        private const string ModGuid = "pl.mineshaft.elevator.music";
        private const string ModName = "Mineshaft Elevator Music";
        private const string ModVersion = "1.0.5";
        /// <summary>
        /// Named messages are routed by this string, so host and clients must use the same value
        /// for OnSyncMessage to receive anything.
        /// </summary>
        private const string MessageName = "MineshaftElevatorMusic.Sync";
        /// <summary>
        /// RefreshFileList scans for each of these, and GuessAudioType maps the same three to Unity
        /// audio types.
        /// </summary>
        private static readonly string[] SupportedExtensions = { ".ogg", ".wav", ".mp3" };
        /// <summary>
        /// Replaced in Awake from config. Entries are lowercase so IsVanillaName can compare
        /// against a lowered name.
        /// </summary>
        private string[] _vanillaNameKeywords = { "elevator", "mineshaft", "mine" };
        /// <summary>
        /// An empty whitelist makes MatchesAny return false, so matching falls through to the
        /// keywords.
        /// </summary>
        private string[] _clipNameWhitelist = Array.Empty<string>();
        private string[] _objectNameWhitelist = Array.Empty<string>();

        /// <summary>
        /// Keyed by bare file name, ignoring case, so "Song.ogg" and "song.ogg" share one entry.
        /// Only LoadClipIfNeeded adds entries, and nothing here removes them.
        /// </summary>
        private readonly Dictionary<string, AudioClip> _clipCache =
            new Dictionary<string, AudioClip>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds full paths, while the shuffle queue and the network message use bare file names.
        /// </summary>
        private readonly List<string> _files = new List<string>();
        private readonly Queue<string> _shuffleQueue = new Queue<string>();
        private ManualLogSource _log;

        private string _musicFolder;
        /// <summary>
        /// The source found by FindElevatorAudioSource. It is kept across frames so the search runs
        /// only when it is null.
        /// </summary>
        private AudioSource _elevatorSource;
        /// <summary>
        /// Once set, Update stops checking for triggers until the source stops playing or the
        /// mineshaft scene is left.
        /// </summary>
        private bool _isPlayingCustom;
        private string _currentTrackName;
        /// <summary>
        /// These two fields let ShouldTriggerReplacement fire once per start of the original clip,
        /// even though the clip stays inside the start window for several frames.
        /// </summary>
        private int _lastVanillaClipId = -1;
        private double _lastVanillaStartDspTime;
        /// <summary>
        /// Replaced in Awake by the clamped config value.
        /// </summary>
        private float _vanillaStartWindow = 0.15f;
        private bool _requireElevatorAudioPlaying = true;
        private bool _replaceAnyPlayingInMineshaft;
        private bool _enableDebugLogs;
        /// <summary>
        /// Lets the debug log report a candidate only when it differs from the previous one, not on
        /// every search.
        /// </summary>
        private string _lastCandidateName;

        private ConfigEntry<string> _vanillaKeywordsEntry;
        private ConfigEntry<string> _clipWhitelistEntry;
        private ConfigEntry<string> _objectWhitelistEntry;
        private ConfigEntry<float> _startWindowEntry;
        private ConfigEntry<bool> _requirePlayingEntry;
        private ConfigEntry<bool> _replaceAnyEntry;
        private ConfigEntry<bool> _debugEntry;

        /// <summary>
        /// Settings are read into plain fields here, and SettingChanged handlers keep those fields
        /// current, so hot paths never read ConfigEntry values.
        /// </summary>
        private void Awake()
        {
            _log = Logger;
            // Lives under the BepInEx config folder. CreateDirectory does nothing if the folder
            // already exists.
            _musicFolder = Path.Combine(Paths.ConfigPath, "MineshaftElevatorMusic");
            Directory.CreateDirectory(_musicFolder);

            _log.LogInfo($"{ModName} {ModVersion} loaded.");

            _vanillaKeywordsEntry = Config.Bind(
                "General",
                "VanillaNameKeywords",
                "elevator,mineshaft,mine",
                "Comma-separated keywords used to detect the vanilla mineshaft elevator audio source.");
            // The keyword list falls back to the built-in words when blank. The whitelists below
            // pass false, so a blank whitelist stays empty.
            _vanillaNameKeywords = SplitKeywords(_vanillaKeywordsEntry.Value);

            _clipWhitelistEntry = Config.Bind(
                "General",
                "ClipNameWhitelist",
                "",
                "Optional comma-separated list of exact clip name fragments to match (higher priority than keywords).");
            _clipNameWhitelist = SplitKeywords(_clipWhitelistEntry.Value, false);

            _objectWhitelistEntry = Config.Bind(
                "General",
                "ObjectNameWhitelist",
                "",
                "Optional comma-separated list of object name fragments to match (higher priority than keywords).");
            _objectNameWhitelist = SplitKeywords(_objectWhitelistEntry.Value, false);

            _startWindowEntry = Config.Bind(
                "General",
                "VanillaStartWindowSeconds",
                0.15f,
                "Only triggers replacement when the vanilla clip time is within this start window.");
            // Clamped to 0.01–1.0 seconds. For example, 5 becomes 1.0 and 0 becomes 0.01.
            _vanillaStartWindow = Mathf.Clamp(_startWindowEntry.Value, 0.01f, 1.0f);

            _requirePlayingEntry = Config.Bind(
                "General",
                "RequireElevatorAudioPlaying",
                true,
                "If true, only attempts to replace when the vanilla elevator audio is actively playing.");
            _requireElevatorAudioPlaying = _requirePlayingEntry.Value;

            _replaceAnyEntry = Config.Bind(
                "General",
                "ReplaceAnyPlayingInMineshaft",
                false,
                "If true, replaces the first playing audio source in the mineshaft regardless of name match.");
            _replaceAnyPlayingInMineshaft = _replaceAnyEntry.Value;

            _debugEntry = Config.Bind(
                "General",
                "EnableDebugLogs",
                false,
                "If true, logs candidate audio sources and matches to help troubleshooting.");
            _enableDebugLogs = _debugEntry.Value;

            // Each handler repeats the parsing used at startup, so a change made while running,
            // for example from LethalConfig, behaves the same as after a restart.
            _vanillaKeywordsEntry.SettingChanged += (_, __) => _vanillaNameKeywords = SplitKeywords(_vanillaKeywordsEntry.Value);
            _clipWhitelistEntry.SettingChanged += (_, __) => _clipNameWhitelist = SplitKeywords(_clipWhitelistEntry.Value, false);
            _objectWhitelistEntry.SettingChanged += (_, __) => _objectNameWhitelist = SplitKeywords(_objectWhitelistEntry.Value, false);
            _startWindowEntry.SettingChanged += (_, __) => _vanillaStartWindow = Mathf.Clamp(_startWindowEntry.Value, 0.01f, 1.0f);
            _requirePlayingEntry.SettingChanged += (_, __) => _requireElevatorAudioPlaying = _requirePlayingEntry.Value;
            _replaceAnyEntry.SettingChanged += (_, __) => _replaceAnyPlayingInMineshaft = _replaceAnyEntry.Value;
            _debugEntry.SettingChanged += (_, __) => _enableDebugLogs = _debugEntry.Value;

            SceneManager.sceneLoaded += OnSceneLoaded;
            // Applies every Harmony patch declared in this assembly.
            new Harmony(ModGuid).PatchAll();
            RegisterNetcodeHandler();
            // The file list must exist before PreloadAllClips runs, because that coroutine
            // iterates _files. Preloading yields per file, so clips load one after another.
            RefreshFileList();
            StartCoroutine(PreloadAllClips());
            StartCoroutine(WaitForLethalConfig());
        }

        private void OnDestroy()
        {
            SceneManager.sceneLoaded -= OnSceneLoaded;
        }

        /// <summary>
        /// Clients need the handler before the host sends anything. The messaging manager exists
        /// only once a session starts, and each new session brings a new one, so it is checked
        /// each frame and the handler registered again whenever it changes.
        /// </summary>
        private void RegisterNetcodeHandler()
        {
            StartCoroutine(WaitForNetworkManager());
        }

        private IEnumerator WaitForNetworkManager()
        {
            // The manager the handler was last registered on. A fresh manager differs from it,
            // which triggers a new registration.
            CustomMessagingManager registered = null;
            while (true)
            {
                // Polls once per frame while there is no manager or it is the one already handled.
                // The outer loop never ends, so this coroutine lives as long as the plugin.
                while (NetworkManager.Singleton == null || NetworkManager.Singleton.CustomMessagingManager == null
                    || NetworkManager.Singleton.CustomMessagingManager == registered)
                    yield return null;

                registered = NetworkManager.Singleton.CustomMessagingManager;
                registered.RegisterNamedMessageHandler(MessageName, OnSyncMessage);
            }
        }

        /// <summary>
        /// Resets only if a mineshaft scene is loaded after the load. It also clears the trigger
        /// history, so the first clip start in the new scene can fire even if it uses the same clip
        /// as before.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            if (!IsMineshaftLoaded())
                return;

            _elevatorSource = null;
            _isPlayingCustom = false;
            _currentTrackName = null;
            _lastVanillaClipId = -1;
            _lastVanillaStartDspTime = 0;
        }

        /// <summary>
        /// The checks run in a fixed order: leave if there is no mineshaft scene, find the source,
        /// reset when it is silent, skip while custom music plays, then trigger on the host.
        /// </summary>
        private void Update()
        {
            if (!IsMineshaftLoaded())
            {
                // The trigger history is kept here and cleared only by OnSceneLoaded.
                _elevatorSource = null;
                _isPlayingCustom = false;
                _currentTrackName = null;
                return;
            }

            if (_elevatorSource == null)
            {
                _elevatorSource = FindElevatorAudioSource();
            }

            if (_elevatorSource == null)
                return;

            // A silent source clears the custom flag so the next ride can trigger. Because the
            // custom clip plays on the same source, its end also clears the flag. With
            // RequireElevatorAudioPlaying off, the flag stays set until the mineshaft scene is
            // left.
            if (_requireElevatorAudioPlaying && !_elevatorSource.isPlaying)
            {
                _isPlayingCustom = false;
                _currentTrackName = null;
                return;
            }

            // While custom music plays, the source holds a clip from the cache, and the name
            // checks below must not run on it.
            if (_isPlayingCustom)
            {
                return;
            }

            // Only the host decides when to start. Clients play only in response to OnSyncMessage.
            // The candidate check runs again each frame, so changed whitelist or keyword settings
            // can stop a cached source from matching.
            if (_elevatorSource.clip != null && IsCandidateSource(_elevatorSource) && IsHost())
            {
                if (ShouldTriggerReplacement(_elevatorSource))
                {
                    TryStartAndSync();
                }
            }
        }

        private bool IsHost()
        {
            // Null when no session exists, so the check returns false outside a networked game.
            return NetworkManager.Singleton != null && NetworkManager.Singleton.IsHost;
        }

        /// <summary>
        /// Checks every loaded scene, including ones loaded additively, for "mineshaft" anywhere in
        /// the name, ignoring case.
        /// </summary>
        private bool IsMineshaftLoaded()
        {
            for (int i = 0; i < SceneManager.sceneCount; i++)
            {
                Scene scene = SceneManager.GetSceneAt(i);
                if (!scene.isLoaded)
                    continue;

                if (scene.name.IndexOf("mineshaft", StringComparison.OrdinalIgnoreCase) >= 0)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Includes inactive objects and returns the first match in Unity's search order. With
        /// ReplaceAnyPlayingInMineshaft, the first playing source with a clip counts too.
        /// </summary>
        private AudioSource FindElevatorAudioSource()
        {
            AudioSource[] sources = FindObjectsOfType<AudioSource>(true);
            for (int i = 0; i < sources.Length; i++)
            {
                AudioSource source = sources[i];
                if (source == null || source.clip == null)
                    continue;

                // A null clip name becomes empty, so the name checks below see a string.
                string clipName = source.clip.name ?? string.Empty;
                string objName = source.gameObject != null ? source.gameObject.name : string.Empty;

                // In replace-any mode, a source counts only if it is playing. The name match does
                // not require that.
                if (IsCandidateNames(clipName, objName) || (_replaceAnyPlayingInMineshaft && source.isPlaying))
                {
                    string current = objName + " / " + clipName;
                    // The combined "object / clip" text is what the debug log compares, so two
                    // sources with the same names are logged once.
                    if (_lastCandidateName != current)
                    {
                        _lastCandidateName = current;
                        if (_enableDebugLogs)
                        {
                            _log.LogInfo($"Found candidate elevator audio source: {current}");
                        }
                    }

                    return source;
                }
            }

            return null;
        }

        /// <summary>
        /// Matches substrings. With the default keywords, a clip named "Mine_Loop" lowers to
        /// "mine_loop", which contains "mine", so it matches.
        /// </summary>
        private bool IsVanillaName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
                return false;

            string value = name.ToLowerInvariant();
            for (int i = 0; i < _vanillaNameKeywords.Length; i++)
            {
                if (value.Contains(_vanillaNameKeywords[i]))
                    return true;
            }

            return false;
        }

        private bool IsCandidateSource(AudioSource source)
        {
            // Replace-any mode accepts every source, and this return comes before the null check.
            if (_replaceAnyPlayingInMineshaft)
                return true;

            if (source == null)
                return false;

            string clipName = source.clip != null ? source.clip.name : string.Empty;
            string objName = source.gameObject != null ? source.gameObject.name : string.Empty;
            return IsCandidateNames(clipName, objName);
        }

        /// <summary>
        /// Whitelists are checked first, but any match of the three is enough, so a whitelist adds
        /// matches and never excludes anything.
        /// </summary>
        private bool IsCandidateNames(string clipName, string objName)
        {
            if (MatchesAny(clipName, _clipNameWhitelist))
                return true;

            if (MatchesAny(objName, _objectNameWhitelist))
                return true;

            return IsVanillaName(clipName) || IsVanillaName(objName);
        }

        /// <summary>
        /// Scans only the top level of the folder, once per supported extension, and then rebuilds
        /// the shuffle queue from the new list.
        /// </summary>
        private void RefreshFileList()
        {
            _files.Clear();

            for (int i = 0; i < SupportedExtensions.Length; i++)
            {
                string ext = SupportedExtensions[i];
                _files.AddRange(Directory.GetFiles(_musicFolder, "*" + ext, SearchOption.TopDirectoryOnly));
            }

            _log.LogInfo($"Found {_files.Count} music files in {_musicFolder}");
            RefillShuffleQueue();
        }

        private IEnumerator PreloadAllClips()
        {
            // Passes bare names, because LoadClipIfNeeded rejects anything with a directory part.
            foreach (string file in _files)
            {
                yield return LoadClipIfNeeded(Path.GetFileName(file));
            }
        }

        private void TryStartAndSync()
        {
            // Rescans only when the list is empty, so files added to an empty folder after startup
            // are found on the next trigger.
            if (_files.Count == 0)
            {
                RefreshFileList();
            }

            if (_files.Count == 0)
            {
                _log.LogWarning("No music files found. Put .ogg/.wav/.mp3 in the folder.");
                return;
            }

            string selected = GetNextTrackName();

            if (string.IsNullOrWhiteSpace(selected))
            {
                _log.LogWarning("Could not pick a track. Check the music folder.");
                return;
            }

            // The start is 0.10 s ahead in server time to give clients time to receive the
            // message. Update calls this only after IsHost, so NetworkManager.Singleton is not
            // null here.
            double startAt = NetworkManager.Singleton.ServerTime.Time + 0.10;
            SendSync(selected, startAt);
            // The host plays through the same path as clients, because SendSync skips the local
            // client.
            StartCoroutine(PlayFromSync(selected, startAt));
        }

        private void SendSync(string fileName, double startServerTime)
        {
            if (NetworkManager.Singleton == null)
                return;

            // One 1024-byte buffer is written once and sent to every remote client. It is disposed
            // when the using block ends.
            using (var writer = new FastBufferWriter(1024, Allocator.Temp))
            {
                // With the one-byte-chars flag off, the name is written as full UTF-16 characters,
                // so non-ASCII file names survive. OnSyncMessage must read with the same flag and
                // in the same order.
                writer.WriteValueSafe(fileName, false);
                writer.WriteValueSafe(startServerTime);

                foreach (ulong clientId in NetworkManager.Singleton.ConnectedClientsIds)
                {
                    if (clientId != NetworkManager.Singleton.LocalClientId)
                    {
                        // Reliable sequenced delivery means a client gets every start message, in
                        // the order they were sent.
                        NetworkManager.Singleton.CustomMessagingManager.SendNamedMessage(
                            MessageName,
                            clientId,
                            writer,
                            NetworkDelivery.ReliableSequenced);
                    }
                }
            }
        }

        private void OnSyncMessage(ulong clientId, FastBufferReader reader)
        {
            // Reads the two values in the order SendSync wrote them: the file name, then the start
            // time.
            reader.ReadValueSafe(out string fileName, false);
            reader.ReadValueSafe(out double startServerTime);

            StartCoroutine(PlayFromSync(fileName, startServerTime));
        }

        /// <summary>
        /// A slow clip load can use up the lead time. Example: the host schedules at server time
        /// 100.10 and a client finishes loading at 100.04, so it waits 0.06 s. If loading ends at
        /// 100.30, the wait clamps to 0 and the track starts at once, late compared with the host.
        /// </summary>
        private IEnumerator PlayFromSync(string fileName, double startServerTime)
        {
            if (_elevatorSource == null)
            {
                _elevatorSource = FindElevatorAudioSource();
            }

            if (_elevatorSource == null)
            {
                _log.LogWarning("Could not find elevator audio source to play custom music.");
                yield break;
            }

            // May take several frames if the clip is not cached yet.
            yield return LoadClipIfNeeded(fileName);

            // The name may come from the network. Anything with a directory part, or whose load
            // failed, gets no playback.
            if (!IsInMusicFolder(fileName) || !_clipCache.TryGetValue(fileName, out AudioClip clip) || clip == null)
            {
                _log.LogWarning($"Missing clip {fileName}.");
                yield break;
            }

            double now = NetworkManager.Singleton != null
                ? NetworkManager.Singleton.ServerTime.Time
                : 0;

            // Converts the remaining wait from server time to the audio DSP clock, which
            // PlayScheduled uses.
            double waitSeconds = Math.Max(0, startServerTime - now);
            double dspTime = AudioSettings.dspTime + waitSeconds;

            // The original clip is stopped before the swap, so the custom track is the only sound
            // left on this source.
            _elevatorSource.Stop();
            _elevatorSource.clip = clip;
            _elevatorSource.PlayScheduled(dspTime);

            _isPlayingCustom = true;
            _currentTrackName = fileName;
        }

        /// <summary>
        /// The folder check comes before the cache lookup, so a name that fails the check is never
        /// looked up or loaded. A failed load adds no cache entry, so a later call tries again.
        /// </summary>
        private IEnumerator LoadClipIfNeeded(string fileName)
        {
            if (!IsInMusicFolder(fileName))
            {
                _log.LogWarning($"Ignoring track name outside the music folder: {fileName}");
                yield break;
            }

            if (_clipCache.ContainsKey(fileName))
                yield break;

            string filePath = Path.Combine(_musicFolder, fileName);
            if (!File.Exists(filePath))
            {
                _log.LogWarning($"File not found: {filePath}");
                yield break;
            }

            string ext = Path.GetExtension(filePath).ToLowerInvariant();
            AudioType audioType = GuessAudioType(ext);
            if (audioType == AudioType.UNKNOWN)
            {
                _log.LogWarning($"Unsupported audio extension: {ext}");
                yield break;
            }

            // UnityWebRequest loads local files through a file URI built from the full path.
            string url = new Uri(filePath).AbsoluteUri;
            using (UnityWebRequest req = UnityWebRequestMultimedia.GetAudioClip(url, audioType))
            {
                yield return req.SendWebRequest();

                if (req.result != UnityWebRequest.Result.Success)
                {
                    _log.LogWarning($"Failed to load {fileName}: {req.error}");
                    yield break;
                }

                AudioClip clip = DownloadHandlerAudioClip.GetContent(req);
                if (clip == null)
                {
                    _log.LogWarning($"Loaded clip is null: {fileName}");
                    yield break;
                }

                _clipCache[fileName] = clip;
                _log.LogInfo($"Loaded clip: {fileName}");
            }
        }

        private bool IsInMusicFolder(string fileName)
        {
            // Rejects any name with a directory part. For "..\x.ogg", GetFileName gives "x.ogg",
            // which differs from the input, so the result is false.
            if (string.IsNullOrEmpty(fileName) || fileName != Path.GetFileName(fileName))
                return false;

            try
            {
                // The resolved parent directory must equal the music folder itself. For "..", the
                // full path resolves to the folder's parent, whose directory is not the folder, so
                // the result is false.
                string baseDir = Path.GetFullPath(_musicFolder)
                    .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
                string full = Path.GetFullPath(Path.Combine(baseDir, fileName));
                return string.Equals(Path.GetDirectoryName(full), baseDir, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception)
            {
                // Path methods can throw, for example on invalid characters, and any such name is
                // treated as outside the folder.
                return false;
            }
        }

        /// <summary>
        /// Expects an extension that is already lowercase and includes the dot, as LoadClipIfNeeded
        /// passes it.
        /// </summary>
        private AudioType GuessAudioType(string ext)
        {
            switch (ext)
            {
                case ".ogg": return AudioType.OGGVORBIS;
                case ".wav": return AudioType.WAV;
                case ".mp3": return AudioType.MPEG;
                default: return AudioType.UNKNOWN;
            }
        }

        private bool ShouldTriggerReplacement(AudioSource source)
        {
            if (source.clip == null)
                return false;

            // Example with a 0.15 s window: clip A starts at DSP time 50.00 with time 0.02. Its id
            // is new, so the trigger fires and 50.00 is recorded. At 50.016 the id is the same and
            // only 0.016 s have passed, so nothing fires. On a later ride at 80.00, more than 0.15
            // s have passed and time ≤ 0.15, so it fires again.
            int currentClipId = source.clip.GetInstanceID();
            double now = AudioSettings.dspTime;

            // Trigger near the clip's start if the clip changed or the last trigger is older than
            // the window (a new ride); a start stays in the window for several frames but fires once.
            if (currentClipId != _lastVanillaClipId || now - _lastVanillaStartDspTime > _vanillaStartWindow)
            {
                if (source.time <= _vanillaStartWindow)
                {
                    _lastVanillaClipId = currentClipId;
                    _lastVanillaStartDspTime = now;
                    if (_enableDebugLogs)
                    {
                        _log.LogInfo($"Trigger replacement for clip {source.clip.name} at time {source.time:0.000}s.");
                    }
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a bare file name. Every listed file is handed out once per shuffle cycle before
        /// any file repeats.
        /// </summary>
        private string GetNextTrackName()
        {
            if (_shuffleQueue.Count == 0)
            {
                // Refilling reshuffles the current _files without scanning the folder again.
                RefillShuffleQueue();
            }

            if (_shuffleQueue.Count == 0)
                return null;

            return _shuffleQueue.Dequeue();
        }

        private void RefillShuffleQueue()
        {
            _shuffleQueue.Clear();
            if (_files.Count == 0)
                return;

            var shuffled = new List<string>(_files);

            // A Fisher–Yates shuffle. The integer Random.Range excludes its upper bound, so j
            // falls in 0..i and every order is equally likely.
            for (int i = shuffled.Count - 1; i > 0; i--)
            {
                int j = UnityEngine.Random.Range(0, i + 1);
                string tmp = shuffled[i];
                shuffled[i] = shuffled[j];
                shuffled[j] = tmp;
            }

            foreach (string path in shuffled)
            {
                _shuffleQueue.Enqueue(Path.GetFileName(path));
            }
        }

        private string[] SplitKeywords(string value, bool fallBackToBuiltIn = true)
        {
            // Empty input or all-empty tokens fall back to the built-in keywords for the keyword
            // list; a blank whitelist gives no tokens, so it matches nothing.
            string[] fallback = fallBackToBuiltIn ? new[] { "elevator", "mineshaft", "mine" } : Array.Empty<string>();
            if (string.IsNullOrWhiteSpace(value))
                return fallback;

            // For example, "Elevator,Lift" becomes ["elevator", "lift"]. Input such as ",,,"
            // yields no entries, so the fallback below is used.
            string[] raw = value.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < raw.Length; i++)
            {
                // Tokens are lowered here once, so MatchesAny and IsVanillaName only lower the
                // value they compare against.
                raw[i] = raw[i].Trim().ToLowerInvariant();
            }

            return raw.Length > 0 ? raw : fallback;
        }

        /// <summary>
        /// A case-insensitive substring test. It expects tokens already lowered by SplitKeywords
        /// and skips blank ones.
        /// </summary>
        private bool MatchesAny(string value, string[] tokens)
        {
            if (string.IsNullOrWhiteSpace(value) || tokens == null || tokens.Length == 0)
                return false;

            var lower = value.ToLowerInvariant();
            for (int i = 0; i < tokens.Length; i++)
            {
                if (string.IsNullOrWhiteSpace(tokens[i]))
                    continue;

                if (lower.Contains(tokens[i]))
                    return true;
            }

            return false;
        }

        // -----------------------
        // LethalConfig integration (soft dependency)
        // -----------------------

        private IEnumerator WaitForLethalConfig()
        {
            // LethalConfig integration via reflection; retry a few times in case it loads later.
            for (int i = 0; i < 50; i++)
            {
                // Up to 50 tries spaced 0.2 s apart, about 10 seconds in total. After that it
                // gives up without logging.
                if (TryRegisterLethalConfig())
                    yield break;

                yield return new WaitForSeconds(0.2f);
            }
        }

        /// <summary>
        /// Returns false, so the coroutine retries, when the manager type or AddConfigItem cannot
        /// be found. Any exception is logged at debug level and also counts as a failure.
        /// </summary>
        private bool TryRegisterLethalConfig()
        {
            try
            {
                Type managerType = GetLethalConfigManagerType();
                if (managerType == null)
                    return false;

                MethodInfo addItemMethod = managerType.GetMethod("AddConfigItem", new[] { typeof(object) });
                if (addItemMethod == null)
                    return false;

                MethodInfo queueAutoGen = managerType.GetMethod("QueueCustomConfigFileForAutoGeneration", new[] { typeof(ConfigFile) });
                // These optional calls run only if the method exists, so a LethalConfig without
                // them still gets the items.
                queueAutoGen?.Invoke(null, new object[] { Config });

                MethodInfo setModDescription = managerType.GetMethod("SetModDescription", new[] { typeof(string) });
                setModDescription?.Invoke(null, new object[] { "Replaces the mineshaft elevator ride music with synced random tracks from a local folder." });

                // The items are bound to the same ConfigEntry objects read in Awake, so edits made
                // in the menu reach the fields through the SettingChanged handlers.
                AddTextItem("VanillaNameKeywords", "Comma-separated keywords used to detect the vanilla mineshaft elevator audio source.", _vanillaKeywordsEntry);
                AddTextItem("ClipNameWhitelist", "Optional comma-separated clip name fragments to match.", _clipWhitelistEntry);
                AddTextItem("ObjectNameWhitelist", "Optional comma-separated object name fragments to match.", _objectWhitelistEntry);
                AddFloatSlider("VanillaStartWindowSeconds", "Only triggers replacement when the vanilla clip time is within this start window.", _startWindowEntry, 0.01f, 1.0f);
                AddBoolItem("RequireElevatorAudioPlaying", "Only attempts to replace when the vanilla elevator audio is actively playing.", _requirePlayingEntry);
                AddBoolItem("ReplaceAnyPlayingInMineshaft", "Replace the first playing audio source in the mineshaft (troubleshooting).", _replaceAnyEntry);
                AddBoolItem("EnableDebugLogs", "Log candidate audio sources and triggers (troubleshooting).", _debugEntry);

                _log.LogInfo("LethalConfig integration registered.");
                return true;
            }
            catch (Exception ex)
            {
                _log.LogDebug($"LethalConfig integration skipped: {ex.Message}");
                return false;
            }
        }

        private void AddTextItem(string name, string description, ConfigEntry<string> entry)
        {
            // Each Add method only chooses the LethalConfig item and options types for its value
            // type. TryAddConfigItem does the rest.
            TryAddConfigItem("LethalConfig.ConfigItems.TextInputFieldConfigItem", "LethalConfig.ConfigItems.TextInputFieldOptions",
                entry, name, description);
        }

        private void AddBoolItem(string name, string description, ConfigEntry<bool> entry)
        {
            TryAddConfigItem("LethalConfig.ConfigItems.BoolCheckBoxConfigItem", "LethalConfig.ConfigItems.BoolCheckBoxOptions",
                entry, name, description);
        }

        private void AddFloatSlider(string name, string description, ConfigEntry<float> entry, float min, float max)
        {
            TryAddConfigItem("LethalConfig.ConfigItems.FloatSliderConfigItem", "LethalConfig.ConfigItems.FloatSliderOptions",
                entry, name, description, min, max);
        }

        /// <summary>
        /// Resolves the types by assembly-qualified name. If any of them is missing, only this item
        /// is skipped.
        /// </summary>
        private void TryAddConfigItem(string itemTypeName, string optionsTypeName, object entry, string name, string description, float? min = null, float? max = null)
        {
            Type itemType = Type.GetType($"{itemTypeName}, LethalConfig");
            Type optionsType = Type.GetType($"{optionsTypeName}, LethalConfig");
            MethodInfo addMethod = GetLethalConfigManagerType()?.GetMethod("AddConfigItem", new[] { typeof(object) });

            if (itemType == null || optionsType == null || addMethod == null)
                return;

            // Sets the options by property name. Properties that do not exist are ignored by
            // SetProp.
            object options = Activator.CreateInstance(optionsType);
            SetProp(optionsType, options, "Section", "General");
            SetProp(optionsType, options, "Name", name);
            SetProp(optionsType, options, "Description", description);
            SetProp(optionsType, options, "RequiresRestart", false);

            // Only the slider passes min and max. Text and bool items leave both null.
            if (min.HasValue) SetProp(optionsType, options, "Min", min.Value);
            if (max.HasValue) SetProp(optionsType, options, "Max", max.Value);

            // Reflection picks the constructor that matches the runtime types of the entry and the
            // options.
            object item = Activator.CreateInstance(itemType, new[] { entry, options });
            addMethod.Invoke(null, new object[] { item });
        }

        private Type GetLethalConfigManagerType()
        {
            // Tried first because it is a single lookup. The assembly scan below runs only when it
            // returns null.
            Type type = Type.GetType("LethalConfig.LethalConfigManager, LethalConfig");
            if (type != null)
                return type;

            // Fallback: scan assemblies if Type.GetType can't resolve due to load context.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                if (string.Equals(assembly.GetName().Name, "LethalConfig", StringComparison.OrdinalIgnoreCase))
                {
                    type = assembly.GetType("LethalConfig.LethalConfigManager", false);
                    if (type != null)
                        return type;
                }
            }

            return null;
        }

        /// <summary>
        /// Missing or read-only properties are skipped. A value of the wrong type makes SetValue
        /// throw, and TryRegisterLethalConfig catches that.
        /// </summary>
        private void SetProp(Type type, object instance, string prop, object value)
        {
            PropertyInfo pi = type.GetProperty(prop);
            if (pi != null && pi.CanWrite)
                pi.SetValue(instance, value);
        }
    }

}
