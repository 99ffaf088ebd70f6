// Stand-in for the game's own classes that the mod uses (global namespace and GameNetcodeStuff).
// Each does the game's part of a job plainly: its noise call, the player's steps, jumps and voice,
// noisy items, hits, lights, the scan, the terminal, saving, the moons and the host's enemy
// spawning. Not the game's code. Methods the mod patches are kept from being inlined.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Dissonance;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;
using UnityEngine.AI;

public enum CauseOfDeath { Unknown, Mauling }

public class EnemyBehaviourState
{
    public string name;
}

public class EnemyType : ScriptableObject
{
    public string enemyName;
    public GameObject enemyPrefab;
    public float PowerLevel = 1f;
}

public class SpawnableEnemyWithRarity
{
    public EnemyType enemyType;
    public int rarity;
}

public class SelectableLevel : ScriptableObject
{
    public string PlanetName;
    public List<SpawnableEnemyWithRarity> Enemies = new List<SpawnableEnemyWithRarity>();
    public int maxEnemyPowerCount = 4;
}

public class EnemyAI : NetworkBehaviour
{
    public EnemyType enemyType;
    public EnemyBehaviourState[] enemyBehaviourStates;
    public EnemyBehaviourState currentBehaviourState;
    public int currentBehaviourStateIndex;
    public float updatePositionThreshold = 1f;
    public float syncMovementSpeed = 0.22f;
    public NavMeshAgent agent;
    public bool ventAnimationFinished, isEnemyDead;
    public Vector3 serverPosition;
    public GameObject[] allAINodes;

    public virtual void Start()
    {
        agent = GetComponentInChildren<NavMeshAgent>();
        allAINodes = GameObject.FindGameObjectsWithTag("AINode");
        serverPosition = transform.position;
    }

    public virtual void Update() { }

    // The host's state reaches every machine; in one process they share the object.
    public void SwitchToBehaviourState(int stateIndex)
    {
        currentBehaviourStateIndex = stateIndex;
        currentBehaviourState = enemyBehaviourStates[stateIndex];
    }

    public void SyncPositionToClients() => serverPosition = transform.position;
}

public class ScanNodeProperties : MonoBehaviour
{
    public string headerText;
    public float maxRange = 80f;
    public int creatureScanID = -1;
}

public class RoundManager : NetworkBehaviour
{
    public static RoundManager Instance;
    public SelectableLevel currentLevel;
    public List<EnemyAI> SpawnedEnemies = new List<EnemyAI>();

    void Awake() => Instance = this;

    // The game's noise call. The game's own listeners are not stood in for: the mod hears it
    // through its patch.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void PlayAudibleNoise(Vector3 noisePosition, float noiseRange = 10f, float noiseLoudness = 0.5f,
        int timesPlayedInSameSpot = 0, bool noiseIsInsideClosedShip = false, int noiseID = 0) { }

    // A round on a moon: the last round's enemies go; the host spends the moon's power budget on
    // its indoor enemies, each picked by rarity among those that still fit, at random AI nodes.
    public void LoadNewLevel(int randomSeed, SelectableLevel newLevel)
    {
        foreach (var enemy in SpawnedEnemies)
            if (enemy != null) enemy.NetworkObject.Despawn();
        SpawnedEnemies.Clear();
        currentLevel = newLevel;
        var nodes = GameObject.FindGameObjectsWithTag("AINode");
        if (!IsServer || nodes.Length == 0) return;
        var rng = new System.Random(randomSeed);
        float power = 0f;
        while (true)
        {
            var fits = newLevel.Enemies.Where(e => e.rarity > 0 && power + e.enemyType.PowerLevel <= newLevel.maxEnemyPowerCount).ToList();
            if (fits.Count == 0) return;
            int roll = rng.Next(fits.Sum(e => e.rarity));
            var pick = fits.First(e => (roll -= e.rarity) < 0);
            power += pick.enemyType.PowerLevel;
            SpawnEnemyGameObject(nodes[rng.Next(nodes.Length)].transform.position, 0f, pick.enemyType);
        }
    }

    public EnemyAI SpawnEnemyGameObject(Vector3 spawnPosition, float yRot, EnemyType enemyType)
    {
        var go = Instantiate(enemyType.enemyPrefab, spawnPosition, Quaternion.Euler(0f, yRot, 0f));
        go.GetComponentInChildren<NetworkObject>().Spawn(true);
        var enemy = go.GetComponent<EnemyAI>();
        SpawnedEnemies.Add(enemy);
        return enemy;
    }
}

public class StartOfRound : NetworkBehaviour
{
    public const int VoiceNoiseID = 75;
    public static StartOfRound Instance;
    public SelectableLevel[] levels = new SelectableLevel[0];
    public PlayerControllerB[] allPlayerScripts = new PlayerControllerB[0];
    public Camera activeCamera;
    // The Default (0), Room (8) and Colliders (11) layers.
    public int collidersAndRoomMaskAndDefault = 1 << 0 | 1 << 8 | 1 << 11;
    public bool isChallengeFile;
    public float averageVoiceAmplitude;
    float _nextVoiceNoise;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => Instance = this;

    void Update() => DetectVoiceChatAmplitude();

    // A voice spike: the local player's mic level well above its recent average is a noise of
    // 3-36 m by loudness.
    void DetectVoiceChatAmplitude()
    {
        var player = GameNetworkManager.Instance.localPlayerController;
        if (player == null || player.isPlayerDead) return;
        float amplitude = player.voicePlayerState.Amplitude;
        if (amplitude - averageVoiceAmplitude > 0.05f && Time.time >= _nextVoiceNoise)
        {
            _nextVoiceNoise = Time.time + 1f;
            RoundManager.Instance.PlayAudibleNoise(player.transform.position, Mathf.Clamp(amplitude * 60f, 3f, 36f),
                Mathf.Clamp01(amplitude * 2f), 0, false, VoiceNoiseID);
        }
        averageVoiceAmplitude = Mathf.Lerp(averageVoiceAmplitude, amplitude, Time.deltaTime * 0.5f);
    }
}

public class GameNetworkManager : MonoBehaviour
{
    public static GameNetworkManager Instance;
    public PlayerControllerB localPlayerController;
    public string currentSaveFileName = "SaveFile1";

    void Awake() => Instance = this;

    // The game sets up its lobby here before any session; none of that is stood in for.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start() { }

    // The host writes the game's values into the save file; of them, the scanned enemies stand here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveGameValues()
    {
        var terminal = FindObjectOfType<Terminal>();
        if (NetworkManager.Singleton.IsServer && terminal != null)
            ES3.Save("EnemyScans", terminal.scannedEnemyIDs.ToArray(), currentSaveFileName);
    }
}

public class HUDManager : MonoBehaviour
{
    public static HUDManager Instance;

    void Awake() => Instance = this;

    // The scan: each active scan node in range and in line of sight of the active camera is found;
    // a creature's node puts its file id into the terminal's scanned list.
    public List<string> PingScan()
    {
        var terminal = FindObjectOfType<Terminal>();
        Vector3 eye = StartOfRound.Instance.activeCamera.transform.position;
        var found = new List<string>();
        foreach (var node in FindObjectsOfType<ScanNodeProperties>())
        {
            Vector3 at = node.transform.position;
            if (Vector3.Distance(eye, at) > node.maxRange
                || Physics.Linecast(eye, at, StartOfRound.Instance.collidersAndRoomMaskAndDefault, QueryTriggerInteraction.Ignore)) continue;
            found.Add(node.headerText);
            if (node.creatureScanID >= 0 && terminal != null && !terminal.scannedEnemyIDs.Contains(node.creatureScanID))
                terminal.scannedEnemyIDs.Add(node.creatureScanID);
        }
        return found;
    }
}

public class TerminalNode : ScriptableObject
{
    public string displayText, creatureName;
    public bool clearPreviousText;
    public int maxCharactersToType = 25, creatureFileID = -1;
}

public class TerminalKeyword : ScriptableObject
{
    public string word;
    public bool isVerb;
    public CompatibleNoun[] compatibleNouns;
    public TerminalKeyword defaultVerb;
}

public class CompatibleNoun
{
    public TerminalKeyword noun;
    public TerminalNode result;
    public CompatibleNoun(TerminalKeyword noun, TerminalNode result) { this.noun = noun; this.result = result; }
}

public class TerminalNodesList : ScriptableObject
{
    public TerminalKeyword[] allKeywords = new TerminalKeyword[0];
}

public class Terminal : NetworkBehaviour
{
    public TerminalNodesList terminalNodes;
    public List<TerminalNode> enemyFiles = new List<TerminalNode>();
    public List<int> scannedEnemyIDs = new List<int>();
    public string currentText = "";

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake() => currentText = "";

    // On the host, the scans saved with this save file come back.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Start()
    {
        string file = GameNetworkManager.Instance.currentSaveFileName;
        if (IsServer && ES3.KeyExists("EnemyScans", file)) scannedEnemyIDs.AddRange(ES3.Load<int[]>("EnemyScans", file));
    }

    // A typed sentence: a verb and its noun, or a noun alone with its default verb. An enemy's
    // file shows only once that enemy has been scanned.
    public string Submit(string sentence)
    {
        string[] words = sentence.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
        TerminalKeyword Word(int i) => i < words.Length ? terminalNodes.allKeywords.FirstOrDefault(k => k != null && k.word == words[i]) : null;
        TerminalKeyword first = Word(0);
        bool isVerb = first != null && first.isVerb;
        TerminalKeyword verb = isVerb ? first : first?.defaultVerb, noun = isVerb ? Word(1) : first;
        TerminalNode node = verb?.compatibleNouns?.FirstOrDefault(c => c.noun == noun)?.result;
        if (node == null) currentText = "[There was no action supplied with the word.]\n";
        else if (node.creatureFileID >= 0 && !scannedEnemyIDs.Contains(node.creatureFileID)) currentText = "[No data has been collected on this creature.]\n";
        else currentText = node.displayText;
        return currentText;
    }
}

public class GrabbableObject : NetworkBehaviour
{
    public bool isPocketed, isBeingUsed;

    public virtual void ItemActivate(bool used, bool buttonDown = true) => isBeingUsed = used;
}

public class FlashlightItem : GrabbableObject
{
    public Light flashlightBulb;

    public override void ItemActivate(bool used, bool buttonDown = true)
    {
        isBeingUsed = used;
        if (flashlightBulb != null) flashlightBulb.enabled = used;
    }
}

// Horns and toys.
public class NoisemakerProp : GrabbableObject
{
    public float noiseRange = 60f, noiseLoudness = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ItemActivate(bool used, bool buttonDown = true) =>
        RoundManager.Instance.PlayAudibleNoise(transform.position, noiseRange, noiseLoudness);
}

public class WhoopieCushionItem : GrabbableObject
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ItemActivate(bool used, bool buttonDown = true) =>
        RoundManager.Instance.PlayAudibleNoise(transform.position, 8f, 0.6f);
}

public class RadarBoosterItem : GrabbableObject
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void ItemActivate(bool used, bool buttonDown = true) =>
        RoundManager.Instance.PlayAudibleNoise(transform.position, 40f, 0.8f);
}

public class BoomboxItem : GrabbableObject
{
    public bool isPlayingMusic;
    float _noiseTimer;

    public override void ItemActivate(bool used, bool buttonDown = true) => isBeingUsed = isPlayingMusic = used;

    // While it plays, it makes a noise every second.
    [MethodImpl(MethodImplOptions.NoInlining)]
    void Update()
    {
        if (isPlayingMusic && (_noiseTimer -= Time.deltaTime) <= 0f)
        {
            _noiseTimer = 1f;
            RoundManager.Instance.PlayAudibleNoise(transform.position, 16f, 0.9f);
        }
    }
}

namespace GameNetcodeStuff
{
    public class PlayerControllerB : NetworkBehaviour
    {
        public const int FootstepNoiseID = 6, LandingNoiseID = 7;
        public bool isPlayerControlled = true, isPlayerDead, isInsideFactory, isSprinting, isJumping;
        public int health = 100;
        public float sprintMeter = 1f;
        public Camera gameplayCamera;
        public GrabbableObject currentlyHeldObjectServer;
        public Light helmetLight;
        public VoicePlayerState voicePlayerState = new VoicePlayerState();
        public Vector3 externalForces;
        // Where the player is walking or sprinting to, if anywhere.
        public Vector3? walkTarget;
        float _footstepTimer, _jumpTimer;

        // Health goes down by the damage, and a hit that leaves 0 kills; the force pushes the player.
        public void DamagePlayer(int damageNumber, bool hasDamageSFX = true, bool callRPC = true,
            CauseOfDeath causeOfDeath = CauseOfDeath.Unknown, int deathAnimation = 0, bool fallDamage = false,
            Vector3 force = default)
        {
            if (isPlayerDead) return;
            health = Math.Max(0, health - damageNumber);
            externalForces += force;
            if (health == 0) { isPlayerDead = true; isPlayerControlled = false; }
        }

        // The local player's jump; the landing is a quiet noise.
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Jump()
        {
            if (isJumping || isPlayerDead) return;
            isJumping = true;
            _jumpTimer = 0.6f;
        }

        void Update()
        {
            if (isPlayerDead) return;
            float dt = Time.deltaTime;
            transform.position += externalForces * dt;
            externalForces = Vector3.MoveTowards(externalForces, Vector3.zero, 20f * dt);
            if (isJumping && (_jumpTimer -= dt) <= 0f)
            {
                isJumping = false;
                RoundManager.Instance.PlayAudibleNoise(transform.position, 8f, 0.4f, 0, false, LandingNoiseID);
            }
            if (walkTarget is not Vector3 target) return;
            transform.position = Vector3.MoveTowards(transform.position, target, (isSprinting ? 7f : 4f) * dt);
            // Footsteps: quiet while walking, loud while sprinting.
            if ((_footstepTimer -= dt) <= 0f)
            {
                _footstepTimer = isSprinting ? 0.3f : 0.45f;
                RoundManager.Instance.PlayAudibleNoise(transform.position, isSprinting ? 22f : 7f, isSprinting ? 0.6f : 0.4f, 0, false, FootstepNoiseID);
            }
            if (transform.position == target) walkTarget = null;
        }
    }
}
