/*
 * A ghost-like enemy whose owner decides its movement while every client handles sound, looks and
 * contact for its own player. On the owner, HostTick runs a Drift, Hunt or Flee state machine and
 * moves the transform straight toward _moveTarget with the navmesh agent turned off, sending the
 * position every 0.1 s. Other clients glide toward serverPosition instead. Noises come in through
 * HostHearNoise and HostHearItemNoise, and nearby players are sensed directly. Each of these
 * records a target and a 4 m heat cell that later drift choices may visit. Each client's LocalTick
 * handles whispers, visibility, hitting the local player and flashlight checks, and sends hits and
 * flee triggers through WraithNet.
 */
using System.Collections.Generic;
using GameNetcodeStuff;
using Unity.Netcode;
using UnityEngine;

namespace WraithMod
{
    /// <summary>
    /// Lives on the spawned enemy prefab. Fields marked as host-side only change on the owner; the
    /// visual fields change on every client.
    /// </summary>
    public class WraithAI : EnemyAI
    {
        /// <summary>
        /// These indexes must match the order of the enemyBehaviourStates array built in Start,
        /// because SwitchToBehaviourState and currentBehaviourStateIndex use positions in that
        /// array.
        /// </summary>
        public const int StateDrift = 0;
        public const int StateHunt = 1;
        public const int StateFlee = 2;

        /// <summary>
        /// A static registry shared by all instances. Start adds each Wraith and OnDestroy removes
        /// it.
        /// </summary>
        public static readonly List<WraithAI> Instances = new List<WraithAI>();

        private Vector3 _moveTarget;
        private float _stateTimer;
        /// <summary>
        /// Starting far in the past makes sinceHeard in HostTick large, so a Hunt state without a
        /// fresh noise soon gives up.
        /// </summary>
        private float _lastHeardTime = -999f;
        private Vector3 _lastHeardPos;
        /// <summary>
        /// Becomes true once it has reached the last noise with nothing newer heard. It then
        /// wanders nearby nodes instead of standing on the spot.
        /// </summary>
        private bool _searching;

        // Boomboxes and horns keep making noise, so once it's reached one it stops
        // counting it as a new sound.
        private readonly HashSet<int> _ignoredItems = new HashSet<int>();
        /// <summary>
        /// Zero means the current hunt target is not an item, so reaching it adds nothing to
        /// _ignoredItems.
        /// </summary>
        private int _huntingItemId;
        private float _syncTimer;

        // Remembering where players have been.
        private readonly Dictionary<Vector3Int, float> _heat = new Dictionary<Vector3Int, float>();
        private float _heatDecayTimer;
        private float _senseTimer;
        /// <summary>
        /// Side length of a heat cell in metres. For example, position (9, 1, -3) falls in cell (2,
        /// 0, -1), whose centre is (10, 2, -2).
        /// </summary>
        private const float HeatCell = 4f;

        // Visuals and audio - every client runs its own copy.
        private Renderer[] _renderers;
        private Light _eyeLight;
        private ScanNodeProperties _scanNode;
        private AudioSource _whisper;
        private AudioSource _sfx;
        /// <summary>
        /// Set to -1 so the first replicated state it sees does not count as a change into Flee and
        /// play the shriek.
        /// </summary>
        private int _lastSeenState = -1;
        private bool _visible = true;
        private Vector3 _smoothVel;
        private Vector3 _lastPos;
        private float _hitCooldown;
        private float _fleeReportCooldown;
        private float _burstTimer;
        private bool _burstOn;
        private float _visCheckTimer;
        private Vector3[] _nodePos;
        /// <summary>
        /// Set to -1 so the first EnsureNodePositions call always builds the cache.
        /// </summary>
        private int _nodePosCount = -1;
        private readonly List<Vector3Int> _heatKeys = new List<Vector3Int>();

        public override void Start()
        {
            // Built before base.Start so the base class finds all three states. The order gives
            // the indexes 0, 1 and 2 used by the State constants.
            enemyBehaviourStates = new EnemyBehaviourState[]
            {
                new EnemyBehaviourState { name = "Drift" },
                new EnemyBehaviourState { name = "Hunt" },
                new EnemyBehaviourState { name = "Flee" }
            };
            currentBehaviourState = enemyBehaviourStates[StateDrift];
            updatePositionThreshold = 0.25f;
            base.Start();

            if (agent != null) agent.enabled = false; // we steer ourselves

            ventAnimationFinished = true;

            Transform model = transform.Find("WraithModel");
            // An empty array keeps the visibility loop working when the model child is missing.
            _renderers = model != null ? model.GetComponentsInChildren<Renderer>(true) : new Renderer[0];
            _eyeLight = GetComponentInChildren<Light>(true);

            _whisper = MakeSource("Whisper", WraithAudio.Whisper, loop: true);
            _whisper.volume = 0f;
            // Starts the looping clip at a random point, so several Wraiths do not whisper in
            // step. It plays at volume 0 until UpdateWhisper fades a burst in.
            _whisper.time = Random.Range(0f, WraithAudio.Whisper.length * 0.9f);
            _whisper.Play();
            _burstTimer = Random.Range(1f, 4f);

            _sfx = MakeSource("Sfx", null, loop: false);

            _scanNode = GetComponentInChildren<ScanNodeProperties>(true);
            // Points the scan node at this mod's bestiary entry id.
            if (_scanNode != null) _scanNode.creatureScanID = WraithBestiary.FileId;

            _lastPos = transform.position;
            Instances.Add(this);

            // Only the owner picks targets. Other clients never read _moveTarget and only follow
            // serverPosition.
            if (IsOwner)
            {
                _moveTarget = transform.position;
                PickDriftTarget();
            }

            Plugin.Log.LogInfo("Wraith spawned at " + transform.position + " (owner: " + IsOwner + ")");
        }

        public override void OnDestroy()
        {
            Instances.Remove(this);
            base.OnDestroy();
        }

        /// <summary>
        /// Creates a child object 2 m above the root with a fully 3D source that fades linearly
        /// from 2 m out to WhisperRange. The range is read once here, so changing it later does not
        /// affect Wraiths already spawned.
        /// </summary>
        private AudioSource MakeSource(string name, AudioClip clip, bool loop)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            go.transform.localPosition = new Vector3(0f, 2f, 0f);
            var src = go.AddComponent<AudioSource>();
            src.clip = clip;
            src.loop = loop;
            src.spatialBlend = 1f;
            src.rolloffMode = AudioRolloffMode.Linear;
            src.minDistance = 2f;
            src.maxDistance = Plugin.WhisperRange.Value;
            src.dopplerLevel = 0f;
            src.playOnAwake = false;
            return src;
        }

        public override void Update()
        {
            if (isEnemyDead) return;
            float dt = Time.deltaTime;

            // The owner moves itself. Other clients snap when more than 8 m behind and otherwise
            // ease toward the synced position, so a teleport after a hit appears as a jump, not a
            // fast glide.
            if (IsOwner)
            {
                HostTick(dt);
            }
            else if (Vector3.Distance(transform.position, serverPosition) > 8f)
            {
                // Waking up or spawning - don't drift across the map to catch up.
                transform.position = serverPosition;
                // Resetting _lastPos stops FaceTravelDirection from turning toward the jump, and
                // clearing _smoothVel stops any leftover velocity from carrying into the next
                // SmoothDamp.
                _lastPos = serverPosition;
                _smoothVel = Vector3.zero;
            }
            else
            {
                // SmoothDamp, not Lerp: Lerp eases out so its speed drops as it nears the target,
                // which overshot the target on the server's updates and made the Wraith
                // oscillate over one spot.
                transform.position = Vector3.SmoothDamp(transform.position, serverPosition, ref _smoothVel, syncMovementSpeed);
            }

            FaceTravelDirection(dt);
            LocalTick(dt);
        }

        // It should look where it's going.
        private void FaceTravelDirection(float dt)
        {
            // Uses the distance moved since the last frame, so it works the same for owner and
            // clients. Moves under 1 cm per frame, such as while standing still, keep the current
            // facing.
            Vector3 d = transform.position - _lastPos;
            _lastPos = transform.position;
            d.y = 0f;
            if (d.sqrMagnitude < 0.0001f) return;
            Quaternion want = Quaternion.LookRotation(d.normalized, Vector3.up);
            // At 60 fps, t is 0.1, so it closes about a tenth of the remaining turn each frame.
            transform.rotation = Quaternion.Slerp(transform.rotation, want, 6f * dt);
        }

        // ---------------------------------------------------------------- host-side brain

        private void HostTick(float dt)
        {
            // _stateTimer counts time since the last SetState or PickDriftTarget, and both reset
            // it.
            _stateTimer += dt;
            float speed;

            switch (currentBehaviourStateIndex)
            {
                case StateHunt:
                    float sinceHeard = Time.time - _lastHeardTime;

                    // It heads for the noise while the noise is under 0.5 s old or it has not yet
                    // arrived. A fresh noise also cancels searching.
                    if (sinceHeard < 0.5f || !_searching)
                    {
                        // Going to the noise.
                        speed = Plugin.HuntSpeed.Value;
                        _moveTarget = _lastHeardPos;

                        if (sinceHeard < 0.5f) _searching = false;

                        if (Vector3.Distance(transform.position, _lastHeardPos) < 1.2f)
                        {
                            // Reached it and heard nothing. Either the target hid, or the sound was
                            // a boombox - stop counting those from now on. Player noises will bring
                            // it back.
                            _searching = true;
                            // For an item, the item goes on the ignore list, and _lastHeardTime is
                            // restarted so the 8 s search below counts from arrival.
                            if (_huntingItemId != 0) { _ignoredItems.Add(_huntingItemId); _huntingItemId = 0; _lastHeardTime = Time.time; }
                        }
                    }
                    else
                    {
                        // Searching the area around the last noise.
                        speed = Plugin.DriftSpeed.Value * 1.4f;
                        if (Vector3.Distance(transform.position, _moveTarget) < 1f)
                            _moveTarget = RandomNodeAround(_lastHeardPos, 3f, 10f);
                    }

                    // If nothing new is heard for 8 s, including search time, it gives up and
                    // drifts again.
                    if (sinceHeard > 8f) { _searching = false; SetState(StateDrift); PickDriftTarget(); }
                    break;

                case StateFlee:
                    speed = Plugin.FleeSpeed.Value;
                    // HostFlee set the target. It runs there until FleeSeconds have passed since
                    // SetState(StateFlee).
                    if (_stateTimer > Plugin.FleeSeconds.Value) { SetState(StateDrift); PickDriftTarget(); }
                    break;

                default:
                    speed = Plugin.DriftSpeed.Value;
                    // It picks a new drift target on arrival within 1.5 m, or after 25 s. The
                    // timer resets inside PickDriftTarget.
                    if (Vector3.Distance(transform.position, _moveTarget) < 1.5f || _stateTimer > 25f)
                        PickDriftTarget();
                    break;
            }

            // Moves in a straight line with no pathfinding. At HuntSpeed 6.5 and a 0.02 s frame,
            // that is 0.13 m.
            transform.position = Vector3.MoveTowards(transform.position, _moveTarget, speed * dt);

            _syncTimer -= dt;
            if (_syncTimer <= 0f) { SyncPositionToClients(); _syncTimer = 0.1f; }

            _heatDecayTimer -= dt;
            // Heat decays once per second, and nearby players are sensed four times per second.
            if (_heatDecayTimer <= 0f) { _heatDecayTimer = 1f; DecayHeat(); }

            _senseTimer -= dt;
            if (_senseTimer <= 0f) { _senseTimer = 0.25f; SenseNearbyPlayers(); }
        }

        /// <summary>
        /// The timer always resets, but the state is only switched, and replicated, when it
        /// actually changes.
        /// </summary>
        private void SetState(int state)
        {
            _stateTimer = 0f;
            if (currentBehaviourStateIndex != state) SwitchToBehaviourState(state);
        }

        /// <summary>
        /// In 40% of calls, when heat exists, it aims for the hottest cell centre at least 8 m away
        /// whose heat is above 0.4. It snaps to the nearest AI node when there is one. Otherwise it
        /// picks a random node 10 to 45 m away.
        /// </summary>
        private void PickDriftTarget()
        {
            _stateTimer = 0f;

            if (allAINodes == null || allAINodes.Length == 0)
                allAINodes = GameObject.FindGameObjectsWithTag("AINode");

            // Sometimes go and check the busiest place recently, rather than a random corner.
            if (_heat.Count > 0 && Random.value < 0.4f)
            {
                Vector3Int hottest = default;
                float hottestVal = 0f;
                foreach (var kvp in _heat)
                {
                    Vector3 c = new Vector3((kvp.Key.x + 0.5f) * HeatCell, (kvp.Key.y + 0.5f) * HeatCell, (kvp.Key.z + 0.5f) * HeatCell);
                    if (Vector3.Distance(c, transform.position) < 8f) continue; // already there
                    if (kvp.Value > hottestVal) { hottestVal = kvp.Value; hottest = kvp.Key; }
                }
                if (hottestVal > 0.4f)
                {
                    Vector3 spot = new Vector3((hottest.x + 0.5f) * HeatCell, (hottest.y + 0.5f) * HeatCell, (hottest.z + 0.5f) * HeatCell);
                    Vector3 node = NearestNode(spot, out _);
                    // NearestNode returns Vector3.zero when there are no nodes, and then the raw
                    // cell centre is used.
                    _moveTarget = node != Vector3.zero ? node : spot;
                    return;
                }
            }

            _moveTarget = RandomNodeAround(transform.position, 10f, 45f);
        }

        /// <summary>
        /// Tries up to 40 random nodes and returns the first one within [minD, maxD]. Failing that,
        /// it returns the farthest node seen beyond 3 m, or center itself. With no nodes at all, it
        /// returns a point minD away in a random direction.
        /// </summary>
        private Vector3 RandomNodeAround(Vector3 center, float minD, float maxD)
        {
            if (allAINodes == null || allAINodes.Length == 0)
                return center + Random.insideUnitSphere.normalized * minD;

            Vector3 best = center;
            float bestD = 0f;

            for (int tries = 0; tries < 40; tries++)
            {
                var n = allAINodes[Random.Range(0, allAINodes.Length)];
                if (n == null) continue;
                float d = Vector3.Distance(n.transform.position, center);
                if (d >= minD && d <= maxD) return n.transform.position;
                if (d > bestD && d > 3f) { bestD = d; best = n.transform.position; }
            }
            return best;
        }

        /// <summary>
        /// Called on the owner for a noise. It drops the noise while fleeing, when the noise is out
        /// of reach, or when the noise is far from every AI node. Otherwise it adds heat equal to
        /// the loudness and starts or refreshes a hunt toward the noise.
        /// </summary>
        public void HostHearNoise(Vector3 pos, float range, float loudness, int noiseId)
        {
            if (!IsOwner || isEnemyDead) return;
            if (currentBehaviourStateIndex == StateFlee) return;

            float dist = Vector3.Distance(pos, transform.position);
            // Quiet footsteps and landings only count up close.
            if (noiseId == 6 || noiseId == 7) // footstep, land
            {
                // Quiet steps (loudness under 0.5) beyond CloseHearingRange are dropped. Louder
                // steps go on to the normal reach check.
                if (loudness < 0.5f && dist > Plugin.CloseHearingRange.Value) return;
            }

            // Reach is never under 8 m before scaling. With the default multiplier of 1.5, a range
            // of 5 gives 8 × 1.5 = 12 m and a range of 20 gives 30 m.
            float reach = Mathf.Max(range, 8f) * Plugin.HearingMultiplier.Value;
            if (dist > reach) return;

            NearestNode(pos, out float nodeDistance);
            // Sounds from outside (or from a room it can't path to) don't count at all - same way
            // the game's own enemies ignore open-air noise.
            if (nodeDistance > 18f) return;

            AddHeat(pos, loudness);

            _lastHeardPos = pos;
            _lastHeardTime = Time.time;
            // Clears the item id so that reaching a player's noise does not put a stale item on
            // the ignore list.
            _huntingItemId = 0;
            if (currentBehaviourStateIndex != StateHunt) SetState(StateHunt);
        }

        // An item making noise - held or set down: a boombox, a toy, a horn,
        // the whoopie cushion, a radar booster.
        // Left in a pocket, the sound is muffled and travels less far.
        public void HostHearItemNoise(Vector3 pos, bool pocketed, int itemId)
        {
            if (!IsOwner || isEnemyDead || currentBehaviourStateIndex == StateFlee) return;

            if (itemId != 0 && _ignoredItems.Contains(itemId)) return; // already been there

            float cap = Plugin.ItemNoiseRange.Value * (pocketed ? 0.5f : 1f);
            float dist = Vector3.Distance(pos, transform.position);
            if (dist > cap) return;

            NearestNode(pos, out float nodeDistance);
            if (nodeDistance > 18f) return;

            AddHeat(pos, 1f);

            _lastHeardPos = pos;
            _lastHeardTime = Time.time;
            // Remembering the item lets HostTick ignore it once the Wraith reaches its position.
            _huntingItemId = itemId;
            if (currentBehaviourStateIndex != StateHunt) SetState(StateHunt);
        }

        // -------------------------------------------------------------- proximity sensing

        private void SenseNearbyPlayers()
        {
            if (currentBehaviourStateIndex == StateFlee) return;
            if (StartOfRound.Instance == null) return;

            float touch = Plugin.TouchSenseRange.Value;
            foreach (var p in StartOfRound.Instance.allPlayerScripts)
            {
                if (p == null || !p.isPlayerControlled || p.isPlayerDead || !p.isInsideFactory) continue;
                Vector3 d = p.transform.position - transform.position;
                // The vertical limit keeps players on floors directly above or below from being
                // sensed.
                if (Mathf.Abs(d.y) > 2.5f) continue;
                d.y = 0f;
                if (d.magnitude > touch) continue;

                _lastHeardPos = p.transform.position;
                _lastHeardTime = Time.time;
                if (currentBehaviourStateIndex != StateHunt) SetState(StateHunt);
                return;
            }
        }

        // ----------------------------------------------------------------- remembering players

        // The AI node nearest to a position, and how far away it is.
        private Vector3 NearestNode(Vector3 pos, out float dist)
        {
            dist = float.MaxValue;
            Vector3 best = Vector3.zero;
            EnsureNodePositions();
            if (_nodePos.Length == 0) return best;

            float bestSqr = float.MaxValue;
            for (int i = 0; i < _nodePos.Length; i++)
            {
                Vector3 np = _nodePos[i];
                if (float.IsNaN(np.x)) continue; // node was destroyed
                float dx = np.x - pos.x, dy = np.y - pos.y, dz = np.z - pos.z;
                float sqr = dx * dx + dy * dy + dz * dz;
                if (sqr < bestSqr) { bestSqr = sqr; best = np; }
            }
            dist = Mathf.Sqrt(bestSqr);
            return best;
        }

        // Cache the node positions so nearest-node lookups don't read every node's transform each time.
        private void EnsureNodePositions()
        {
            if (allAINodes == null || allAINodes.Length == 0)
                allAINodes = GameObject.FindGameObjectsWithTag("AINode");
            if (_nodePos != null && _nodePosCount == allAINodes.Length) return;

            _nodePos = new Vector3[allAINodes.Length];
            for (int i = 0; i < allAINodes.Length; i++)
                _nodePos[i] = allAINodes[i] != null ? allAINodes[i].transform.position : new Vector3(float.NaN, 0f, 0f);
            _nodePosCount = allAINodes.Length;
        }

        private void AddHeat(Vector3 pos, float amount)
        {
            Vector3Int c = new Vector3Int(
                Mathf.FloorToInt(pos.x / HeatCell),
                Mathf.FloorToInt(pos.y / HeatCell),
                Mathf.FloorToInt(pos.z / HeatCell));
            _heat.TryGetValue(c, out float cur);
            // Heat per cell is capped at 10. For example, 9.8 plus a noise of 1 becomes 10.
            _heat[c] = Mathf.Min(cur + amount, 10f);
        }

        // ~4% every second - a loud call (~1) is interesting for over a minute.
        private void DecayHeat()
        {
            // The keys are copied into _heatKeys first because the loop writes to the dictionary.
            // Reusing the list avoids a new allocation every second.
            if (_heat.Count == 0) return;
            _heatKeys.Clear();
            _heatKeys.AddRange(_heat.Keys);
            foreach (var key in _heatKeys)
            {
                float v = _heat[key] * 0.96f;
                // A heat of 1.0 falls below the 0.4 drift threshold after about 23 decays, and
                // below 0.05 after about 74 decays, when it is removed.
                if (v < 0.05f) _heat.Remove(key);
                else _heat[key] = v;
            }
        }

        // ----------------------------------------------------------------- hit / flee (host)

        public void HostOnHit(Vector3 playerPos)
        {
            if (!IsOwner) return;

            // Vanish to a node far enough from the player that was hit.
            Vector3 spot = Vector3.zero;
            float need = Plugin.VanishDistance.Value;
            if (allAINodes != null && allAINodes.Length > 0)
            {
                float bestScore = float.MinValue;
                for (int tries = 0; tries < 60; tries++)
                {
                    var n = allAINodes[Random.Range(0, allAINodes.Length)];
                    if (n == null) continue;
                    float d = Vector3.Distance(n.transform.position, playerPos);
                    // Far enough to count, but not endlessly far.
                    float score = d >= need ? 100f - Mathf.Abs(d - (need + 12f)) : d;
                    if (score > bestScore) { bestScore = score; spot = n.transform.position; }
                }
            }
            // The fallback places it VanishDistance + 5 m from the player along the line through
            // the Wraith. It applies when no node was picked, or when the best node lies at the
            // origin.
            if (spot == Vector3.zero)
                spot = playerPos + (transform.position - playerPos).normalized * (need + 5f);

            transform.position = spot;
            // Setting serverPosition and syncing at once makes clients snap straight to the new
            // spot through their over-8 m rule. The timer reset avoids sending again on the next
            // tick.
            serverPosition = transform.position;
            SyncPositionToClients();
            _syncTimer = 0.1f;

            // Forget the player it just hit and what it remembered about that area.
            _lastHeardTime = -999f;
            // Iterates over a copy of the keys because entries are removed during the loop.
            foreach (var key in new List<Vector3Int>(_heat.Keys))
            {
                Vector3 c = new Vector3((key.x + 0.5f) * HeatCell, (key.y + 0.5f) * HeatCell, (key.z + 0.5f) * HeatCell);
                if (Vector3.Distance(c, playerPos) < 15f) _heat.Remove(key);
            }

            SetState(StateDrift);
            PickDriftTarget();
        }

        public void HostFlee(Vector3 fromPos)
        {
            // Ignored while already fleeing, so a second light does not restart the timer or
            // change the target.
            if (!IsOwner || currentBehaviourStateIndex == StateFlee) return;
            Vector3 away = (transform.position - fromPos).normalized * 30f;
            Vector3 target = transform.position + away;

            // snap to a node away from the light
            if (allAINodes != null && allAINodes.Length > 0)
            {
                // Starts from a point 30 m straight away. With nodes present, any valid one
                // replaces it because best starts at 0, and the farthest of 40 random nodes from
                // the light's source wins.
                float best = 0f;
                for (int tries = 0; tries < 40; tries++)
                {
                    var n = allAINodes[Random.Range(0, allAINodes.Length)];
                    if (n == null) continue;
                    float d = Vector3.Distance(n.transform.position, fromPos);
                    if (d > best) { best = d; target = n.transform.position; }
                }
            }

            _moveTarget = target;
            SetState(StateFlee);
        }

        // --------------------------------------------------------------------- per-client work

        private void LocalTick(float dt)
        {
            if (_hitCooldown > 0f) _hitCooldown -= dt;
            if (_fleeReportCooldown > 0f) _fleeReportCooldown -= dt;

            if (_lastSeenState != currentBehaviourStateIndex)
            {
                // State as replicated from the host
                if (currentBehaviourStateIndex == StateFlee && _lastSeenState != -1 && _sfx != null)
                {
                    _sfx.pitch = 1f;
                    _sfx.PlayOneShot(WraithAudio.Shriek, 1f);
                }
                _lastSeenState = currentBehaviourStateIndex;
            }

            UpdateWhisper(dt);
            UpdateVisibility();

            PlayerControllerB local = GameNetworkManager.Instance != null ? GameNetworkManager.Instance.localPlayerController : null;
            // Contact and flashlight checks only look at this client's own player, and their
            // results go through WraithNet.
            if (local == null || local.isPlayerDead || !local.isPlayerControlled) return;

            WraithPatches.TickLocalVoice(local);

            TryHitLocalPlayer(local);
            CheckFlashlight(local);
        }

        /// <summary>
        /// Bursts last 2.5 to 5 s. The quiet gaps last 5 to 15 s while drifting and 2 to 6 s while
        /// hunting. Volume moves 0.8 per second, so the default 0.45 fades in over about 0.56 s.
        /// Pitch eases at 0.3 per second between 0.95 and 1.12.
        /// </summary>
        private void UpdateWhisper(float dt)
        {
            if (_whisper == null) return;
            bool hunting = currentBehaviourStateIndex == StateHunt;

            // Whispering comes in bursts with quiet stretches between, rather than a constant drone
            // under every footstep.
            _burstTimer -= dt;
            if (_burstTimer <= 0f)
            {
                _burstOn = !_burstOn;
                _burstTimer = _burstOn ? Random.Range(2.5f, 5f) : (hunting ? Random.Range(2f, 6f) : Random.Range(5f, 15f));
            }
            // Hunting means you're close to it, so the bursts can't be allowed to sit out for 15 s.
            if (hunting && !_burstOn && _burstTimer > 6f) _burstTimer = Random.Range(0.5f, 2f);
            float target = _burstOn ? Plugin.WhisperVolume.Value : 0f;
            _whisper.volume = Mathf.MoveTowards(_whisper.volume, target, dt * 0.8f);

            float wantPitch = hunting ? 1.12f : 0.95f;
            _whisper.pitch = Mathf.MoveTowards(_whisper.pitch, wantPitch, dt * 0.3f);
        }

        // One point on the body isn't enough - looking at its head or feet alone wouldn't count.
        private Vector3 Chest { get { return transform.position + Vector3.up * 1.5f; } }
        /// <summary>
        /// Head sits 2.2 m up and Chest 1.5 m up. A third point 0.6 m up is used only for line of
        /// sight.
        /// </summary>
        private Vector3 Head { get { return transform.position + Vector3.up * 2.2f; } }

        // Show the body, the idle animation and the light only when the local camera can see it.
        private void UpdateVisibility()
        {
            // Runs only every 0.1 s, and only past 70 m from the chest is everything treated as
            // hidden without a raycast.
            _visCheckTimer -= Time.deltaTime;
            if (_visCheckTimer > 0f) return;
            _visCheckTimer = 0.1f;

            Camera cam = StartOfRound.Instance != null ? StartOfRound.Instance.activeCamera : null;
            bool visible = false;

            if (cam != null)
            {
                Vector3 cp = cam.transform.position;
                if (Vector3.Distance(cp, Chest) < 70f)
                {
                    int mask = StartOfRound.Instance.collidersAndRoomMaskAndDefault;
                    // Visible if any of the three points is in line of sight - a tall creature
                    // seen from the side shouldn't vanish because its feet are out of the line.
                    visible = !Physics.Linecast(cp, Chest, mask, QueryTriggerInteraction.Ignore)
                           || !Physics.Linecast(cp, Head, mask, QueryTriggerInteraction.Ignore)
                           || !Physics.Linecast(cp, transform.position + Vector3.up * 0.6f, mask, QueryTriggerInteraction.Ignore);
                }
            }

            // Components are toggled only when visibility changes, which avoids doing it every
            // check.
            if (visible == _visible) return;
            _visible = visible;
            foreach (var r in _renderers) if (r != null) r.enabled = visible;
            WraithIdle idle = GetComponentInChildren<WraithIdle>(true);
            if (idle != null) idle.enabled = visible;
            if (_eyeLight != null) _eyeLight.enabled = visible;
            if (_scanNode != null) _scanNode.gameObject.SetActive(visible); // out of line of sight, no bestiary scan either
        }

        private void TryHitLocalPlayer(PlayerControllerB player)
        {
            // Hits only during Hunt, with the player inside. The player must be within 1.4 m
            // horizontally and between 0.8 m below and 2.4 m above the root.
            if (_hitCooldown > 0f) return;
            if (currentBehaviourStateIndex != StateHunt) return;
            if (!player.isInsideFactory) return;

            Vector3 d = player.transform.position - transform.position;
            float vert = d.y;
            d.y = 0f;
            if (d.magnitude > 1.4f || vert < -0.8f || vert > 2.4f) return;

            // The 1.8 s cooldown is local to this client.
            _hitCooldown = 1.8f;
            int damage = Plugin.Damage.Value;
            // For example, with 45 damage, a player at 45 HP takes 100, while one at 50 HP drops
            // to 5.
            if (player.health <= damage) damage = 100; // a hit that would leave 0 HP kills outright
            // The force of 6 points horizontally from the Wraith toward the player.
            player.DamagePlayer(damage, true, true, CauseOfDeath.Mauling, 0, false, d.normalized * 6f);
            player.sprintMeter = 0f;

            if (_sfx != null)
            {
                _sfx.pitch = 0.6f;
                _sfx.PlayOneShot(WraithAudio.Shriek, 0.8f);
            }

            // The hit is sent with the player's position so the owner can relocate away from it.
            WraithNet.ReportHit(this, player.transform.position);
        }

        private void CheckFlashlight(PlayerControllerB player)
        {
            // Reports at most once a second, never while fleeing, and only while this client
            // currently sees the body.
            if (_fleeReportCooldown > 0f) return;
            if (currentBehaviourStateIndex == StateFlee) return;
            if (!_visible) return; // you can't light up what you can't see
            if (player.gameplayCamera == null) return;

            // A held flashlight that's switched on, or the helmet light.
            bool lit = false;
            var held = player.currentlyHeldObjectServer as FlashlightItem;
            // A pocketed flashlight does not count, even when switched on.
            if (held != null && held.isBeingUsed && !held.isPocketed) lit = true;
            if (player.helmetLight != null && player.helmetLight.enabled) lit = true;
            if (!lit) return;

            Transform cam = player.gameplayCamera.transform;
            Vector3 d = Chest - cam.position;
            // The distance is measured to the chest. The angle uses whichever of chest and head is
            // closer to the centre of view.
            if (d.magnitude > Plugin.FlashlightRange.Value) return;
            // Either point on the body counts - aiming at its head is as bad as its middle.
            float angle = Vector3.Angle(cam.forward, d);
            Vector3 toHead = Head - cam.position;
            angle = Mathf.Min(angle, Vector3.Angle(cam.forward, toHead));
            if (angle > Plugin.FlashlightAngle.Value) return;

            _fleeReportCooldown = 1f;
            // Sends the player's position as the light source.
            WraithNet.ReportFlee(player.transform.position);
        }
    }
}
