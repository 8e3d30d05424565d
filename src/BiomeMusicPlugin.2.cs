/*
 * Replaces the game's background music with OGG and WAV tracks chosen by what the local player is
 * doing and where they are. Awake binds the settings and starts LoadAllClips, which fills the
 * per-zone pools from up to three root folders. Only if at least one track loaded does it create
 * the AudioSource and start VanillaSilencer and MusicLoop. MusicLoop polls GetBiomeKey about once
 * a second, ranking boss, mining, home, home grace, approaching, then biome; on a key change it
 * saves the playing position in _saved and fades out. The next pass resumes that zone's saved clip
 * or draws a shuffled one and fades in. Update stamps pickaxe swings that IsMining reads, and
 * _isFading, _skipNextGap and _currentZone pass state between the coroutines.
 */
using System.IO;
using System.Collections;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Configuration;
using UnityEngine;
using UnityEngine.Networking;

namespace BiomeMusic
{
    [BepInPlugin("mivitec.biomemusic", "BiomeMusic", "1.14.2")]
    public class BiomeMusicPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Static logger, assigned from the plugin's own Logger at the start of Awake, before any
        /// coroutine that logs is started.
        /// </summary>
        private static ManualLogSource Log;

        /// <summary>
        /// All settings are bound in Awake, and every reader takes .Value at the moment of use, so
        /// nothing caches a setting.
        /// </summary>
        private ConfigEntry<float> cfgVolume;
        private ConfigEntry<float> cfgMinGap;
        private ConfigEntry<float> cfgMaxGap;
        private ConfigEntry<float> cfgFadeTime;
        private ConfigEntry<float> cfgBossRadius;
        private ConfigEntry<float> cfgBuildingRadius;
        private ConfigEntry<float> cfgHomeGrace;
        private ConfigEntry<float> cfgFireplaceRadius;
        private ConfigEntry<bool>  cfgMiningMusic;
        private ConfigEntry<float> cfgMiningLinger;

        //                  lowercased folder/prefab name → zone name
        private static readonly Dictionary<string, string> BossFolders = new Dictionary<string, string>
        {
            { "eikthyr",  "eikthyr"   }, // Eikthyr
            { "elder",    "gd_king"   }, // The Elder
            { "bonemass", "bonemass"  }, // Bonemass
            { "moder",    "dragon"    }, // Moder
            { "yagluth",  "goblinking"}, // Yagluth
            { "queen",    "seekerqueen"}, // The Queen
            { "fader",    "fader"     }, // Fader
        };

        /// <summary>
        /// Zone key to its track pool, filled by LoadAllClips. The same subfolder under several
        /// roots appends to one list, and global tracks are appended last. A key exists only if its
        /// folder existed, so a present key may still hold an empty list.
        /// </summary>
        private readonly Dictionary<string, List<AudioClip>> clips = new Dictionary<string, List<AudioClip>>();
        /// <summary>
        /// Tracks from any root's global folder, copied into the biome, home and approaching pools
        /// once loading ends.
        /// </summary>
        private readonly List<AudioClip> globalClips = new List<AudioClip>();
        /// <summary>
        /// Per zone, the clip and playback time at the moment the player left it; MusicLoop uses
        /// each entry at most once and then removes it.
        /// </summary>
        private readonly Dictionary<string, (AudioClip clip, float time)> _saved = new Dictionary<string, (AudioClip, float)>();
        /// <summary>
        /// Per-zone queue of shuffled clips, rebuilt by NextClip whenever it is missing or empty.
        /// </summary>
        private readonly Dictionary<string, Queue<AudioClip>> _queues = new Dictionary<string, Queue<AudioClip>>();

        /// <summary>
        /// Key of the zone whose track is playing; stays empty until MusicLoop starts the first
        /// track.
        /// </summary>
        private string  _currentZone = "";
        /// <summary>
        /// Starting at -999 puts the first grace check far past the window, since Time.time + 999
        /// is well over the default 3 s.
        /// </summary>
        private float _lastShelterTime = -999f; // last moment the player was in shelter near a fire
        /// <summary>
        /// Same start value, so IsMining is false until the first swing with the default 20 s
        /// linger.
        /// </summary>
        private float _lastMineTime = -999f; // last moment the player swung a pickaxe
        /// <summary>
        /// Created at the end of LoadAllClips, so it is null until loading finishes;
        /// AttachToMusicMixer checks for that.
        /// </summary>
        private AudioSource source;
        /// <summary>
        /// True while FadeOutAndStop runs; MusicLoop waits in 0.1 s steps instead of acting on the
        /// source.
        /// </summary>
        private bool  _isFading;
        /// <summary>
        /// Set on a zone change so the next track starts without the random gap meant for natural
        /// endings.
        /// </summary>
        private bool  _skipNextGap;

        // ── Lifecycle ──────────────────────────────────────────────────────────
        private void Awake()
        {
            Log = Logger;

            // Volume is the target of FadeIn and the value restored after FadeOutAndStop.
            cfgVolume          = Config.Bind("Audio", "Volume", 0.8f, "Volume of your tracks (0.0-1.0)");
            // MinGap and MaxGap feed Random.Range(float, float); with the defaults, each natural
            // ending waits between 1 and 3 s.
            cfgMinGap          = Config.Bind("Audio", "MinGap", 1f, "Min seconds gap between tracks (natural endings)");
            cfgMaxGap          = Config.Bind("Audio", "MaxGap", 3f, "Max seconds gap between tracks (natural endings)");
            cfgFadeTime        = Config.Bind("Audio", "FadeTime", 2f, "Seconds to fade in/out on zone change");
            cfgBossRadius      = Config.Bind("Detection", "BossRadius", 150f, "Meters to detect a nearby boss");
            // Works together with the five-piece threshold in IsNearBuilding.
            cfgBuildingRadius  = Config.Bind("Detection", "BuildingRadius", 1f, "Meters to detect nearby structural pieces");
            cfgHomeGrace       = Config.Bind("Detection", "HomeGrace", 3f, "Seconds home music lingers after leaving shelter");
            cfgFireplaceRadius = Config.Bind("Detection", "FireplaceRadius", 12f, "Meters to detect a burning fireplace outdoors");
            cfgMiningMusic     = Config.Bind("Mining", "Enabled", true, "EXPERIMENTAL: play mining/ tracks while swinging a pickaxe");
            cfgMiningLinger    = Config.Bind("Mining", "Linger", 20f, "Seconds mining music keeps playing after the last pickaxe swing");

            // Info.Location is the plugin assembly's path, so music is looked for beside the DLL
            // first.
            var pluginLoc = Path.GetDirectoryName(Info.Location);
            var musicPath = Path.Combine(pluginLoc, "music");

            // Fall back to the well-known BepInEx\plugins\BiomeMusic\music path.
            if (!Directory.Exists(musicPath))
                musicPath = Path.Combine(Paths.PluginPath, "BiomeMusic", "music");
            
            Log.LogInfo("[BiomeMusic] Music folder: " + musicPath);

            // Personal override folder under config\, plus the older sibling path
            // next to the music folder.
            var personalPath = Path.Combine(Paths.ConfigPath, "BiomeMusic", "music-personal");
            // Sibling of whichever music folder was chosen above.
            var legacyPersonalPath = Path.Combine(
                Path.GetDirectoryName(musicPath), "music-personal");
            Log.LogInfo("[BiomeMusic] Personal folder: " + personalPath);

            // Roots load in this order, and each adds to the same pools rather than replacing
            // earlier ones; roots that don't exist are skipped.
            StartCoroutine(LoadAllClips(musicPath, personalPath, legacyPersonalPath));
        }

        // ── Vanilla silencer ───────────────────────────────────────────────────
        private void SilenceMusicMan()
        {
            // Stops every playing source under the game's music manager. VanillaSilencer repeats
            // this every half second, so music the game starts again is cut off shortly after.
            var mm = MusicMan.instance;
            if (mm == null) return;
            foreach (var src in mm.GetComponentsInChildren<AudioSource>())
                if (src != null && src.isPlaying) src.Stop();
        }

        // Borrow the game's music channel on its mixer, so the in-game
        // music volume slider also attenuates our source.
        private void AttachToMusicMixer()
        {
            // Returns at once after a successful attach, so the lookup below runs only until a
            // group is found.
            if (source == null || source.outputAudioMixerGroup != null) return;

            AudioMan am = AudioMan.instance;
            if (am == null) return;

            UnityEngine.Audio.AudioMixerGroup musicMixer = null;

            // 1. AudioMan keeps the exact group it routes all music sources to.
            try
            {
                // Reads the manager's music group field by reflection; the empty catch leaves
                // musicMixer null if the lookup throws.
                System.Reflection.FieldInfo f = typeof(AudioMan).GetField(
                    "m_musicMixer",
                    System.Reflection.BindingFlags.NonPublic |
                    System.Reflection.BindingFlags.Public    |
                    System.Reflection.BindingFlags.Instance);
                // If the field isn't found, f is null and musicMixer stays null, which sends
                // control to the fallback.
                musicMixer = f?.GetValue(am) as UnityEngine.Audio.AudioMixerGroup;
            }
            catch { }

            // 2. Fallback: find the "Music" group on the mixer the game's own sources use.
            if (musicMixer == null)
            {
                // Passing true includes inactive children, so sources that aren't playing yet are
                // searched too.
                var srcs = new List<AudioSource>(am.GetComponentsInChildren<AudioSource>(true));
                if (MusicMan.instance != null)
                    srcs.AddRange(MusicMan.instance.GetComponentsInChildren<AudioSource>(true));
                foreach (var src in srcs)
                {
                    var mixer = (src != null && src.outputAudioMixerGroup != null)
                        ? src.outputAudioMixerGroup.audioMixer : null;
                    if (mixer == null) continue;

                    // FindMatchingGroups can return several groups; only one named exactly Music
                    // is taken, and the first mixer that has one ends the search.
                    foreach (var g in mixer.FindMatchingGroups("Music"))
                    {
                        if (g.name == "Music") { musicMixer = g; break; }
                    }
                    if (musicMixer != null) break;
                }
            }

            // With no group found, the source stays on its default output and the next
            // VanillaSilencer tick tries again.
            if (musicMixer == null) return;

            source.outputAudioMixerGroup = musicMixer;
            Log.LogInfo("[BiomeMusic] Using the game's music channel (" + musicMixer.name +
                        ") — the Music volume slider applies");
        }

        /// <summary>
        /// Started only when tracks exist and never stopped; silencing waits until a local player
        /// is present.
        /// </summary>
        private IEnumerator VanillaSilencer()
        {
            while (true)
            {
                AttachToMusicMixer();          // re-check: MusicMan is created lazily
                if (Player.m_localPlayer != null) SilenceMusicMan();
                yield return new WaitForSeconds(0.5f);
            }
        }

        // ── Mining tracking ────────────────────────────────────────────────────
        private void Update()
        {
            // Mining tracking runs every frame, so a pickaxe attack is seen on the frame it is
            // active.
            if (cfgMiningMusic == null || !cfgMiningMusic.Value) return;
            Player p = Player.m_localPlayer;
            if (p == null) return;
            try
            {
                // Any exception while reading the weapon is swallowed, and that frame simply
                // records no swing.
                ItemDrop.ItemData w = p.GetCurrentWeapon();
                if (w != null && w.m_shared.m_skillType == Skills.SkillType.Pickaxes
                    && p.InAttack()) _lastMineTime = Time.time;
            }
            catch { }
        }

        /// <summary>
        /// Example: a swing stamped at 100 s with Linger 20 keeps this true until Time.time reaches
        /// 120 s.
        /// </summary>
        private bool IsMining()
        {
            return cfgMiningMusic.Value &&
                   (Time.time - _lastMineTime) < cfgMiningLinger.Value;
        }

        // ── Boss track ─────────────────────────────────────────────
        private bool HasClips(string zone)
        {
            // True only for a pool that exists and holds at least one clip.
            return clips.TryGetValue(zone, out var lst) && lst.Count > 0;
        }

        // ── Random shuffle — no repeat within a full cycle ─────────────────────
        private AudioClip NextClip(string zone)
        {
            // Fisher–Yates shuffle. Random.Range(int, int) excludes its upper bound, so i + 1 lets
            // j equal i. With three clips, i = 2 picks j from 0–2, then i = 1 picks from 0–1. Each
            // clip plays once per cycle, though the last clip of one cycle can come first in the
            // next.
            if (!clips.ContainsKey(zone) || clips[zone].Count == 0) return null;

            if (!_queues.ContainsKey(zone) || _queues[zone].Count == 0)
            {
                List<AudioClip> shuffled = new List<AudioClip>(clips[zone]);
                for (int i = shuffled.Count - 1; i > 0; i--)
                {
                    int j        = Random.Range(0, i + 1);
                    AudioClip tmp = shuffled[i];
                    shuffled[i]   = shuffled[j];
                    shuffled[j]   = tmp;
                }
                _queues[zone] = new Queue<AudioClip>(shuffled);
                Log.LogInfo($"[BiomeMusic] [{zone}] reshuffled ({shuffled.Count} tracks)");
            }
            // Callers check HasClips or the pool count before calling, so the queue is non-empty
            // here.
            return _queues[zone].Dequeue();
        }

        // ── Audio fade ─────────────────────────────────────────────────────────
        private IEnumerator FadeOutAndStop()
        {
            // Linear fade from the current volume to zero over FadeTime, cut short if the source
            // stops on its own. Example: start 0.8 with a duration of 2 gives 0.4 at elapsed 1.
            _isFading        = true;
            float startVol   = source.volume;
            float elapsed    = 0f;
            float duration   = cfgFadeTime.Value;
            // With FadeTime 0 the loop is skipped and the track stops at once.
            while (elapsed < duration && source.isPlaying)
            {
                source.volume = Mathf.Lerp(startVol, 0f, elapsed / duration);
                elapsed      += Time.deltaTime;
                yield return null;
            }
            // Volume is restored after stopping; MusicLoop still sets it to 0 before the next
            // Play, so the fade-in starts from silence.
            source.Stop();
            source.volume = cfgVolume.Value;
            _isFading     = false;
        }

        /// <summary>
        /// Runs to completion inside MusicLoop's yield, so zone checks pause during a fade-in.
        /// </summary>
        private IEnumerator FadeIn()
        {
            float elapsed  = 0f;
            float duration = cfgFadeTime.Value;
            while (elapsed < duration)
            {
                source.volume = Mathf.Lerp(0f, cfgVolume.Value, elapsed / duration);
                elapsed      += Time.deltaTime;
                yield return null;
            }
            // The final Lerp step stays below the target because elapsed / duration is under 1, so
            // the exact volume is set here.
            source.volume = cfgVolume.Value;
        }

        // ── Detection ──────────────────────────────────────────────────────────
        private Character GetNearbyBoss(Player player) // current boss near player, if within detection radius.
        {
            // Walks from each collider in the sphere up to its Character and returns the first
            // living boss that isn't the player. Exceptions give null, which means no boss.
            try
            {
                Collider[] hits = Physics.OverlapSphere(
                    player.transform.position, cfgBossRadius.Value);
                foreach (Collider h in hits)
                {
                    Character ch = h.GetComponentInParent<Character>();
                    if (ch != null && ch != player && ch.IsBoss() && !ch.IsDead())
                        return ch;
                }
            }
            catch { }
            return null;
        }

        // ── Boss detection ─────────────────────────────────────────────────────
        private static string BossZone(string prefabOrFolder)
        {
            // Lowercases, then maps folder aliases to prefab names, so folder "Elder" and prefab
            // "gd_king" both give "boss_gd_king". A name not in the table is used as it stands, so
            // "Eikthyr" gives "boss_eikthyr".
            string key = prefabOrFolder.ToLowerInvariant();
            if (BossFolders.TryGetValue(key, out string folder)) key = folder;
            return $"boss_{key}";
        }

        // returns the boss music key if a boss is nearby.
        private string GetBossKey(Player player)
        {
            Character boss = GetNearbyBoss(player);
            if (boss == null) return null;
            // Unity appends "(Clone)" to instantiated objects' names; stripping it recovers the
            // prefab name.
            string zone = BossZone(boss.gameObject.name.Replace("(Clone)", "").Trim());
            if (HasClips(zone)) return zone;
            // Falls back to the generic boss pool. With neither pool stocked it returns null, so a
            // fight without boss tracks plays whatever the lower-ranked checks choose.
            return HasClips("boss") ? "boss" : null;
        }

        // true if any actively burning fireplace/campfire is within the configured radius.
        private bool IsNearFireplace(Player player)
        {
            // A fireplace only counts while burning; exceptions count as no fire.
            try
            {
                Collider[] hits = Physics.OverlapSphere(
                    player.transform.position, cfgFireplaceRadius.Value);
                foreach (Collider hit in hits)
                {
                    Fireplace fp = hit.GetComponentInParent<Fireplace>();
                    if (fp != null && fp.IsBurning()) return true;
                }
            }
            catch { }
            return false;
        }

        // true if at least 5 structural pieces (>0.8 m on any axis) are within BuildingRadius.
        private bool IsNearBuilding(Player player)
        {
            // Each collider under a WearNTear whose largest bounds side exceeds 0.8 m adds one.
            // The ++ runs only when the size test passes, and the scan stops at the fifth match.
            // With the default 1 m radius, this needs many pieces touching the player.
            int count = 0;
            Collider[] hits = Physics.OverlapSphere(player.transform.position, cfgBuildingRadius.Value);
            foreach (Collider hit in hits)
            {
                if (hit.GetComponentInParent<WearNTear>() == null) continue;
                float maxSide = Mathf.Max(
                    hit.bounds.size.x,
                    Mathf.Max(hit.bounds.size.y, hit.bounds.size.z));
                if (maxSide > 0.8f && ++count >= 5) return true;
            }
            return false;
        }

        // ── Biome Detection ────────────────────────────────────────────────────
        private string GetBiomeKey(Player player)
        {
            // Boss fight: all biome music off
            string boss = GetBossKey(player);
            // A boss outranks every other zone, including mining and home.
            if (boss != null) return boss;

            // Mining: pickaxe swing within the linger window
            if (HasClips("mining") && IsMining()) return "mining";

            // In shelter: record timestamp, play home
            bool inShelter = player.InShelter();
            // Both tests run on every poll; the fireplace sphere cast happens even when no home
            // pool exists.
            bool nearFire  = IsNearFireplace(player);
            // Both conditions are needed: being sheltered without a burning fire, or beside a fire
            // in the open, does not count as home. Like mining and approaching, home applies only
            // when its pool holds tracks.
            if (HasClips("home") && inShelter && nearFire) { _lastShelterTime = Time.time; return "home"; }

            // Grace period: lingers briefly after last shelter touch (walking between trees/posts)
            if ((Time.time - _lastShelterTime) < cfgHomeGrace.Value) return "home";

            // Approaching base: near a structural piece but not in shelter
            if (HasClips("approaching") && IsNearBuilding(player)) return "approaching";

            // Biome music
            Heightmap.Biome biome = player.GetCurrentBiome();
            string key;
            // Biome values not listed, such as none, fall back to the meadows pool.
            switch (biome)
            {
                case Heightmap.Biome.Meadows:        key = "meadows";    break;
                case Heightmap.Biome.BlackForest:    key = "blackforest"; break;
                case Heightmap.Biome.Swamp:          key = "swamp";      break;
                case Heightmap.Biome.Mountain:       key = "mountain";   break;
                case Heightmap.Biome.Plains:         key = "plains";     break;
                case Heightmap.Biome.Ocean:          key = "ocean";      break;
                case Heightmap.Biome.Mistlands:      key = "mistlands";  break;
                case Heightmap.Biome.AshLands:       key = "ashlands";   break;
                case Heightmap.Biome.DeepNorth:      key = "deepnorth";  break;
                default:                             key = "meadows";    break;
            }
            return key;
        }

        // ── File loading — now supports multiple root folders (external + personal) ──
        private IEnumerator LoadAllClips(params string[] roots)
        {
            // Sub-folders scanned under each root
            string[] biomes = {
                "meadows","blackforest","swamp","mountain","plains",
                "ocean","mistlands","ashlands","deepnorth",
                "home","boss","approaching","mining"
            };
            // Within each root, the order is zone subfolders, then boss subfolders, then global.
            foreach (string root in roots)
            {
                if (!Directory.Exists(root)) continue;
                foreach (string biome in biomes)
                {
                    string dir = Path.Combine(root, biome);
                    if (!Directory.Exists(dir)) continue;
                    // The list is created only when the folder exists, so HasClips stays false for
                    // zones with no folder.
                    if (!clips.ContainsKey(biome)) clips[biome] = new List<AudioClip>();
                    // Yielding on each nested coroutine loads files one at a time; OGG then WAV
                    // order doesn't matter because NextClip shuffles.
                    foreach (string file in Directory.GetFiles(dir, "*.ogg"))
                        yield return StartCoroutine(LoadClip(file, clips[biome], AudioType.OGGVORBIS));
                    foreach (string file in Directory.GetFiles(dir, "*.wav"))
                        yield return StartCoroutine(LoadClip(file, clips[biome], AudioType.WAV));
                }

                // Boss clips: folder names map to zone keys via BossFolders (then "boss_<zone>")
                string bossRoot = Path.Combine(root, "boss");
                if (Directory.Exists(bossRoot))
                {
                    foreach (string folder in Directory.GetDirectories(bossRoot))
                    {
                        // Files directly in boss/ were already loaded into the generic "boss" pool
                        // above; each subfolder gets its own key, for example boss/Moder becomes
                        // "boss_dragon".
                        string zone = BossZone(Path.GetFileName(folder));
                        if (!clips.ContainsKey(zone)) clips[zone] = new List<AudioClip>();
                        foreach (string file in Directory.GetFiles(folder, "*.ogg"))
                            yield return StartCoroutine(LoadClip(file, clips[zone], AudioType.OGGVORBIS));
                        foreach (string file in Directory.GetFiles(folder, "*.wav"))
                            yield return StartCoroutine(LoadClip(file, clips[zone], AudioType.WAV));
                    }
                }
                // Load global clips (merged into every biome pool)
                string globalDir = Path.Combine(root, "global");
                if (Directory.Exists(globalDir))
                {
                    foreach (string file in Directory.GetFiles(globalDir, "*.ogg"))
                        yield return StartCoroutine(LoadClip(file, globalClips, AudioType.OGGVORBIS));
                    foreach (string file in Directory.GetFiles(globalDir, "*.wav"))
                        yield return StartCoroutine(LoadClip(file, globalClips, AudioType.WAV));
                }
            }
            // Report counts, then merge global clips into every biome pool.
            foreach (var kv in clips)
                Log.LogInfo($"[BiomeMusic] {kv.Key}: {kv.Value.Count} track(s)");

            // Global tracks join the biome, home and approaching pools only, never boss or mining
            // pools. The counts above were logged before this merge, so they exclude global
            // tracks.
            if (globalClips.Count > 0)
            {
                Log.LogInfo($"[BiomeMusic] global: {globalClips.Count} track(s)");
                foreach (string biome in new[]{"meadows","blackforest","swamp","mountain","plains","ocean","mistlands","ashlands","deepnorth","home","approaching"})
                {
                    if (!clips.ContainsKey(biome)) clips[biome] = new List<AudioClip>();
                    clips[biome].AddRange(globalClips);
                }
            }

            // DontDestroyOnLoad keeps the player object, and its source, across scene loads.
            var go        = new GameObject("BiomeMusicPlayer");
            DontDestroyOnLoad(go);
            source        = go.AddComponent<AudioSource>();
            // A spatialBlend of 0 makes the source 2D; looping is off because MusicLoop detects
            // the end and picks the next track.
            source.spatialBlend = 0f;
            source.loop         = false;
            source.volume       = cfgVolume.Value;

            int total = 0;
            // Counts pool slots, so each global clip counts once per pool it was merged into; two
            // global clips alone give 22.
            foreach (var lst in clips.Values) total += lst.Count;
            Log.LogInfo($"[BiomeMusic] Ready — {total} total slots.");

            // With nothing loaded, neither loop starts and the game's own music keeps playing.
            if (total == 0)
            {
                Log.LogWarning($"[BiomeMusic] No tracks found in {string.Join(", ", roots)} — leaving vanilla music on.");
                yield break;
            }
            StartCoroutine(VanillaSilencer());
            StartCoroutine(MusicLoop());
        }

        private IEnumerator LoadClip(string path, List<AudioClip> target, AudioType type)
        {
            using (UnityWebRequest wr = UnityWebRequestMultimedia.GetAudioClip("file://" + path, type))
            {
                ((DownloadHandlerAudioClip)wr.downloadHandler).streamAudio = false;
                yield return wr.SendWebRequest();
                if (wr.result == UnityWebRequest.Result.Success)
                {
                    // Takes its name from the file, for the play and resume log lines. A failed
                    // load adds nothing and only logs a warning.
                    AudioClip clip = DownloadHandlerAudioClip.GetContent(wr);
                    clip.name = Path.GetFileNameWithoutExtension(path);
                    target.Add(clip);
                }
                else Log.LogWarning($"[BiomeMusic] Load failed: {path} — {wr.error}");
            }
        }

        // ── Main loop — natural overlap, one check per second ──────────────────
        private IEnumerator MusicLoop()
        {
            // A fixed 20 s wait before the first poll.
            yield return new WaitForSeconds(20f); // let the game finish loading

            while (true)
            {
                Player player = Player.m_localPlayer;
                // Polls every 2 s while there is no local player, for example at the menu.
                if (player == null) { yield return new WaitForSeconds(2f); continue; }

                string biomeKey = GetBiomeKey(player);

                // Basic sanity wait for fade, etc...
                if (_isFading)      { yield return new WaitForSeconds(0.1f); continue; }

                // ── Zone changed or track ending ───────────────────────────────
                if (source.isPlaying)
                {
                    // A key change while a track plays saves the old zone's clip and position,
                    // skips the next gap and starts the fade-out. Passes during the fade hit the
                    // _isFading wait.
                    if (biomeKey != _currentZone)
                    {
                        // Overwrites any earlier save for the zone being left.
                        _saved[_currentZone] = (source.clip, source.time);
                        _skipNextGap = true;
                        Log.LogInfo($"[BiomeMusic] [{_currentZone}→{biomeKey}] saved {source.time:F0}s — fading");
                        StartCoroutine(FadeOutAndStop());
                    }
                    // Also the steady one-second poll while a track plays in the same zone.
                    yield return new WaitForSeconds(1f);
                    continue;
                }

                // ── Track ended naturally — add a brief gap ────────────────────
                if (!_skipNextGap)
                {
                    // Runs only after a natural ending; the zone-change path cleared the gap
                    // through _skipNextGap.
                    float gap = Random.Range(cfgMinGap.Value, cfgMaxGap.Value);
                    yield return new WaitForSeconds(gap);
                }
                _skipNextGap = false;

                // Re-read zone after gap
                player  = Player.m_localPlayer;
                if (player == null) continue;
                // The zone is read again because the gap may have changed the player's situation.
                biomeKey = GetBiomeKey(player);
                if (!clips.ContainsKey(biomeKey) || clips[biomeKey].Count == 0)
                    { yield return new WaitForSeconds(2f); continue; }

                AudioClip newClip;
                // A track starts from 0 unless a saved position is resumed below.
                float     startFrom = 0f;

                // Resume saved position if one exists within this zone
                if (_saved.TryGetValue(biomeKey, out var saved)
                    && saved.clip != null
                    && saved.clip.length - saved.time > 10f)
                {
                    // Resumes only with more than 10 s left; a 180 s clip saved at 175 s has 5 s
                    // left, so a fresh clip is drawn instead.
                    newClip   = saved.clip;
                    startFrom = saved.time;
                    _saved.Remove(biomeKey);
                    Log.LogInfo($"[BiomeMusic] ↩ Resume [{biomeKey}] {newClip.name} from {startFrom:F0}s");
                }
                else
                {
                    newClip = NextClip(biomeKey);
                    // Drops a save too close to its end so it isn't tried again later.
                    if (_saved.ContainsKey(biomeKey))   _saved.Remove(biomeKey);
                    Log.LogInfo($"[BiomeMusic] ▶ [{biomeKey}] {newClip.name} ({newClip.length:F0}s)");
                }

                _currentZone      = biomeKey;
                source.clip       = newClip;
                source.time       = startFrom;
                // Starting silent lets FadeIn ramp to the configured volume; the loop resumes its
                // checks only after the fade-in ends.
                source.volume     = 0f;
                source.Play();
                yield return StartCoroutine(FadeIn());
            }
        }
    }
}
