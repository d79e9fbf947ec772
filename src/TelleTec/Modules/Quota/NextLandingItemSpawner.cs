/*
 * Spawns item rewards on the host and mirrors their ship state on clients. On the host,
 * SpawnInShip lays count copies of an item on the landed ship's floor in a grid and network-spawns
 * them. It then sends one named message with their object ids and scrap values, and if anything
 * fails before that send the whole batch is undone. On clients, OnDelivery validates the message
 * and stages its entries in PendingDeliveries. TickDelivery, registered once through Install,
 * applies each staged entry once its object resolves locally, or drops it after five seconds. The
 * host stages its own objects too, without scrap values, so the same tick re-runs
 * InitializeShipItem on them. PendingDeliveries is static and shared by both paths. It is cleared
 * whenever the registration attaches or detaches, and whenever no network manager is registered.
 */
using System;
using System.Collections.Generic;
using Unity.Netcode;
using UnityEngine;
using TelleTec.Lifecycle;
using TelleTec.Modules.Net;
using TelleTec.Runtime.Quota;

namespace TelleTec.Modules.Quota
{
    // Batch delivery message. A v1 message is [int32 count][count x {uint64 objectId,
    // bool hasScrapValue, int32 scrapValue}] (13 bytes per entry); a payload of any other
    // shape is ignored.
    internal static class NextLandingItemSpawner
    {
        /// <summary>
        /// The message name is the wire identity, so host and client must use the same string for
        /// deliveries to reach OnDelivery.
        /// </summary>
        private const string DeliveryMessage = "TelleTec.NextLandingItemDelivery.v1";

        // The whole bundle travels as a single named message even at twenty items.
        private const int MaxDeliveryCount = 20;

        // uint64 objectId + bool hasScrapValue + int32 scrapValue.
        private const int DeliveryEntryBytes = 13;
        /// <summary>
        /// Staged entries expire after this many seconds of unscaled time, so a changed time scale
        /// does not stretch or shrink the wait.
        /// </summary>
        private const float PendingDeliverySeconds = 5f;

        private static readonly NamedMessageRegistration Registration =
            new NamedMessageRegistration(
                "next landing item delivery",
                new NamedMessageHandler(DeliveryMessage, OnDelivery));

        // Custom message order is transport-defined, so clients stage all objects of a batch and
        // apply them only after each object is resolvable, together with its scrap value
        // (captured on the host at spawn time).
        private static readonly List<PendingDelivery> PendingDeliveries =
            new List<PendingDelivery>(MaxDeliveryCount);

        /// <summary>
        /// Set from RegisterTick's result. If registration reports false, a later Install tries
        /// again.
        /// </summary>
        private static bool _tickArmed;

        private struct PendingDelivery
        {
            internal readonly ulong ObjectId;
            internal readonly bool HasScrapValue;
            internal readonly int ScrapValue;
            internal readonly float ExpiresAt;
            // Frame number of the first tick that saw the object fully resolvable; applied one
            // frame later.
            internal int ApplyAfterFrame;

            internal PendingDelivery(
                ulong objectId,
                bool hasScrapValue,
                int scrapValue,
                float expiresAt)
            {
                ObjectId = objectId;
                HasScrapValue = hasScrapValue;
                ScrapValue = scrapValue;
                ExpiresAt = expiresAt;
                // A value of -1 means no tick has yet seen the object resolvable.
                ApplyAfterFrame = -1;
            }
        }

        /// <summary>
        /// Staged ids are dropped whenever the registration attaches to or detaches from a network
        /// manager. Ids staged under one manager are therefore never applied under another.
        /// </summary>
        static NextLandingItemSpawner()
        {
            Registration.Registered += ClearPendingDeliveries;
            Registration.Unregistering += ClearPendingDeliveries;
        }

        internal static void Install()
        {
            // One tick for the whole install, so a repeated Install cannot stack a second.
            if (!_tickArmed)
            {
                _tickArmed = ModuleTickRegistry.RegisterTick(
                    "com.zenririx.core",
                    100,
                    "NextLandingItemDelivery",
                    TickDelivery);
            }
        }

        private static void ClearPendingDeliveries(NetworkManager network)
        {
            PendingDeliveries.Clear();
        }

        private static void TickDelivery()
        {
            // Runs every tick, before the early exit for an empty list. With no registered
            // manager, everything staged is dropped.
            Registration.EnsureRegistered();
            var network = Registration.RegisteredNetworkManager;
            if (network == null)
            {
                PendingDeliveries.Clear();
                return;
            }

            if (PendingDeliveries.Count == 0)
            {
                return;
            }

            var now = Time.unscaledTime;
            var frame = Time.frameCount;
            // The loop runs backwards because entries are removed by index. Removing at index i
            // leaves the lower indices still to be visited unchanged.
            for (var index = PendingDeliveries.Count - 1; index >= 0; index--)
            {
                var pending = PendingDeliveries[index];
                var round = StartOfRound.Instance;
                // An entry counts as resolvable only when the round, the elevator and the spawn
                // manager exist and the id maps to a spawned object. The object must also carry a
                // GrabbableObject with itemProperties.
                if (round != null
                    && round.elevatorTransform != null
                    && network.SpawnManager != null
                    && network.SpawnManager.SpawnedObjects.TryGetValue(
                        pending.ObjectId,
                        out var networkObject)
                    && networkObject != null
                    && networkObject.IsSpawned)
                {
                    var prop = networkObject.GetComponent<GrabbableObject>();
                    if (prop != null && prop.itemProperties != null)
                    {
                        // Application is spread over two frames. Example: if the object is first
                        // resolvable at frame 500, ApplyAfterFrame becomes 501. A second tick in
                        // frame 500 keeps waiting, and the first tick at frame 501 or later
                        // applies it.
                        if (pending.ApplyAfterFrame < 0)
                        {
                            pending.ApplyAfterFrame = frame + 1;
                            // pending is a copy of a struct, so the new frame must be written back
                            // into the list or it is lost.
                            PendingDeliveries[index] = pending;
                            continue;
                        }

                        if (frame < pending.ApplyAfterFrame)
                        {
                            continue;
                        }

                        // The entry is removed before it is applied, so an exception from
                        // InitializeShipItem cannot make the same entry run again.
                        PendingDeliveries.RemoveAt(index);
                        InitializeShipItem(prop, round.elevatorTransform);
                        // Host-staged entries carry no scrap value, so the host only
                        // re-initialises its objects. Clients also set the value the host rolled.
                        if (pending.HasScrapValue)
                        {
                            prop.SetScrapValue(pending.ScrapValue);
                        }

                        continue;
                    }
                }

                // An entry whose object is missing or not yet usable waits here until its
                // deadline. Entries already scheduled by frame never reach this check.
                if (now >= pending.ExpiresAt)
                {
                    PendingDeliveries.RemoveAt(index);
                    CorePlugin.Log?.LogWarning(
                        "next_landing_item: could not resolve delivered object "
                        + pending.ObjectId + " within " + PendingDeliverySeconds
                        + " seconds; dropping its delivery sync");
                }
            }
        }

        /// <summary>
        /// The peer must be listening and must be the server. A client or an offline NetworkManager
        /// gives false.
        /// </summary>
        internal static bool IsHost()
        {
            var network = NetworkManager.Singleton;
            return network != null && network.IsListening && network.IsServer;
        }

        // A settlement with the ship away finds no inner-ship bounds or elevator to spawn in;
        // true only while the ship has landed on the moon (and is not flying back).
        internal static bool IsShipLanded()
        {
            var round = StartOfRound.Instance;
            return round != null && round.shipHasLanded && !round.inShipPhase && !round.shipIsLeaving;
        }

        /// <summary>
        /// Uses the same lookup as SpawnInShip, so the provider's existence check and the spawn
        /// agree on which item a name means.
        /// </summary>
        internal static bool ItemExists(string name)
        {
            return FindItem(name) != null;
        }

        // The shared purse's session generation.
        internal static int SessionGeneration()
        {
            return TerminalCreditPurse.Shared.SessionGeneration;
        }

        /// <summary>
        /// Sets reason and returns false in one expression, so each guard in SpawnInShip is a
        /// single return.
        /// </summary>
        private static bool Fail(out string reason, string why)
        {
            reason = why;
            return false;
        }

        // Host-only, atomic batch: resolves and spawns EVERY item of one NextLandingItem grant
        // before any sync is sent, then broadcasts one message carrying all of them. On any
        // failure every object allocated so far is despawned or destroyed and no sync leaves the
        // host.
        internal static bool SpawnInShip(string name, int count, out string reason)
        {
            // This state is kept for the finally block. pendingCountBefore stays -1 until staging
            // could begin, so an early failure skips the staged-entry removal.
            reason = null;
            GameObject[] created = null;
            FastBufferWriter syncWriter = default;
            var syncWriterCreated = false;
            var syncSent = false;
            var pendingCountBefore = -1;
            try
            {
                if (!IsHost())
                {
                    return Fail(out reason, "this peer is not the host");
                }

                if (!IsShipLanded())
                {
                    return Fail(out reason, "the ship is not landed");
                }

                // The count is checked before anything is allocated. It bounds the writer size at
                // 4 + 20 × 13 = 264 bytes.
                if (count < 1 || count > MaxDeliveryCount)
                {
                    return Fail(out reason, "the item count is outside 1-" + MaxDeliveryCount);
                }

                Registration.EnsureRegistered();
                var network = Registration.RegisteredNetworkManager;
                if (network == null)
                {
                    return Fail(out reason, "no registered network manager");
                }

                if (!network.IsServer)
                {
                    return Fail(out reason, "the registered network manager is not the server");
                }

                // Recorded before any entry is staged, so the finally block removes exactly this
                // batch's entries.
                pendingCountBefore = PendingDeliveries.Count;
                var round = StartOfRound.Instance;
                var roundManager = RoundManager.Instance;
                var item = FindItem(name);
                // round needs no null check here because IsShipLanded has already returned true
                // only with an instance present.
                if (round.elevatorTransform == null)
                {
                    return Fail(out reason, "the ship has no elevator transform");
                }

                if (round.shipInnerRoomBounds == null)
                {
                    return Fail(out reason, "the ship has no inner room bounds");
                }

                if (roundManager == null)
                {
                    return Fail(out reason, "no round manager");
                }

                if (item == null)
                {
                    return Fail(out reason, "no item with that name in the item list");
                }

                if (item.spawnPrefab == null)
                {
                    return Fail(out reason, "the item has no spawn prefab");
                }

                var itemPrefab = item.spawnPrefab.GetComponent<GrabbableObject>();
                if (itemPrefab == null || itemPrefab.itemProperties == null)
                {
                    return Fail(out reason, "the item prefab has no GrabbableObject or item properties");
                }

                if (item.spawnPrefab.GetComponent<NetworkObject>() == null)
                {
                    return Fail(out reason, "the item prefab has no NetworkObject");
                }

                var isScrap = itemPrefab.itemProperties.isScrap;
                // Sized exactly for a count and count entries. Example: a count of 3 needs 4 + 3 ×
                // 13 = 43 bytes. The Temp buffer is disposed in the finally block.
                syncWriter = new FastBufferWriter(4 + count * DeliveryEntryBytes, Unity.Collections.Allocator.Temp, -1);
                syncWriterCreated = true;
                syncWriter.WriteValueSafe(in count);
                created = new GameObject[count];
                var bounds = round.shipInnerRoomBounds.bounds;
                // A near-square grid around the room's centre, capped at 0.3 m cells; floor hits
                // resolve independently, so varied ground levels are safe.
                var columns = (int)Math.Ceiling(Math.Sqrt(count));
                var rows = (count - 1) / columns + 1;
                var cell = Mathf.Min(0.3f, 1.2f / Math.Max(columns, rows));
                // Deadline for the staged apply of this batch's objects.
                var applyDeadline = Time.unscaledTime + PendingDeliverySeconds;
                for (var index = 0; index < count; index++)
                {
                    // Offsets run along the elevator's right and forward axes, centred on the
                    // room. Example: with 3 columns, index % 3 gives 0, 1, 2, which minus 1 gives
                    // -1, 0 and 1 cell widths.
                    var localPosition = bounds.center
                        + round.elevatorTransform.right * ((index % columns - (columns - 1) * 0.5f) * cell)
                        + round.elevatorTransform.forward * ((index / columns - (rows - 1) * 0.5f) * cell);
                    // Any grid point outside the room bounds fails the whole batch rather than
                    // dropping that one item.
                    if (!bounds.Contains(localPosition))
                    {
                        return Fail(out reason, "a grid position is outside the ship room");
                    }

                    // Casts straight down at most the room's height, ignoring triggers, to find
                    // the floor under each grid point.
                    if (!Physics.Raycast(
                        localPosition,
                        Vector3.down,
                        out var floorHit,
                        bounds.size.y,
                        268437760,
                        QueryTriggerInteraction.Ignore))
                    {
                        return Fail(out reason, "the floor raycast found no floor");
                    }

                    // The hit point, raised 0.1, must still lie inside the room. This rejects hits
                    // below the room's bottom face.
                    if (!bounds.Contains(floorHit.point + Vector3.up * 0.1f))
                    {
                        return Fail(out reason, "the floor hit is outside the ship room");
                    }

                    // The item is lifted by its own vertical offset. It keeps its resting x and z
                    // tilt but turns to face the elevator's yaw.
                    var position = floorHit.point + Vector3.up * itemPrefab.itemProperties.verticalOffset;
                    var rotation = Quaternion.Euler(
                        itemPrefab.itemProperties.restingRotation.x,
                        round.elevatorTransform.eulerAngles.y,
                        itemPrefab.itemProperties.restingRotation.z);
                    // Parented to the elevator from the start. The object is stored in created
                    // before any check, so cleanup covers it even if a later step fails.
                    var spawned = UnityEngine.Object.Instantiate(
                        item.spawnPrefab,
                        position,
                        rotation,
                        round.elevatorTransform);
                    created[index] = spawned;
                    if (spawned == null)
                    {
                        return Fail(out reason, "instantiating the item returned nothing");
                    }

                    var prop = spawned.GetComponent<GrabbableObject>();
                    var networkObject = spawned.GetComponent<NetworkObject>();
                    if (prop == null || prop.itemProperties == null || networkObject == null)
                    {
                        return Fail(out reason, "the spawned item lacks GrabbableObject or NetworkObject");
                    }

                    // The object is initialised and given its value before Spawn, so it is
                    // complete when it becomes networked.
                    InitializeShipItem(prop, round.elevatorTransform);
                    var scrapValue = 0;
                    if (isScrap)
                    {
                        // The rolled value is scaled by the round's multiplier and truncated.
                        // Example: a roll of 40 with multiplier 0.4 gives 16.
                        scrapValue = (int)(UnityEngine.Random.Range(
                            prop.itemProperties.minValue,
                            prop.itemProperties.maxValue) * roundManager.scrapValueMultiplier);
                        prop.SetScrapValue(scrapValue);
                    }

                    // With destroyWithScene false, a scene change does not destroy the object.
                    networkObject.Spawn(destroyWithScene: false);
                    if (!networkObject.IsSpawned)
                    {
                        return Fail(out reason, "the network object did not spawn");
                    }

                    // ALL spawns precede the message: the client stages the bundle and applies
                    // it from a later tick once each id resolves; the scrap value travels
                    // alongside the id because the remote copy's own value replication may not
                    // have landed yet on receipt.
                    var networkObjectId = networkObject.NetworkObjectId;
                    // The write order ulong, bool, int must match OnDelivery's reads exactly.
                    // Entries with isScrap false tell clients to ignore the value.
                    syncWriter.WriteValueSafe(in networkObjectId);
                    syncWriter.WriteValueSafe(in isScrap);
                    syncWriter.WriteValueSafe(in prop.scrapValue);
                    // Pending only once the object fully exists (parented, initialized, spawned,
                    // scrap state set).
                    PendingDeliveries.Add(new PendingDelivery(
                        networkObject.NetworkObjectId,
                        false,
                        0,
                        applyDeadline));
                }

                // The message goes to all peers. Receivers that are the server ignore it in
                // OnDelivery.
                network.CustomMessagingManager.SendNamedMessageToAll(
                    DeliveryMessage,
                    syncWriter,
                    NetworkDelivery.ReliableSequenced);
                // syncSent is set only after the send returns. If the send throws, the catch
                // reports the error and the finally block still undoes the batch.
                syncSent = true;
                return true;
            }
            catch (Exception exception)
            {
                // The exception becomes a false result with a reason, matching how the reward
                // provider reads failures.
                reason = "spawning threw " + exception.GetType().Name + ": " + exception.Message;
                return false;
            }
            finally
            {
                // No sync leaves on any failure before the broadcast, so every allocated object
                // is undone here rather than stranded on clients that never heard of it;
                // despawn(true) destroys the GameObject and the client destroys the replicated
                // copy. Staged deliveries of a destroyed batch are dropped.
                if (syncWriterCreated)
                {
                    // Disposed on every path once it has been created, including successful sends.
                    syncWriter.Dispose();
                }

                if (!syncSent && created != null)
                {
                    // Only entries added after pendingCountBefore are removed, so deliveries
                    // staged by earlier batches survive.
                    if (pendingCountBefore >= 0 && PendingDeliveries.Count > pendingCountBefore)
                    {
                        PendingDeliveries.RemoveRange(
                            pendingCountBefore,
                            PendingDeliveries.Count - pendingCountBefore);
                    }

                    // Slots may be null when instantiation never reached them. Spawned objects are
                    // despawned with destroy, and objects that never spawned are destroyed
                    // locally.
                    for (var index = 0; index < created.Length; index++)
                    {
                        var spawned = created[index];
                        if (spawned == null)
                        {
                            continue;
                        }

                        try
                        {
                            var networkObject = spawned.GetComponent<NetworkObject>();
                            if (networkObject != null && networkObject.IsSpawned)
                            {
                                networkObject.Despawn(destroy: true);
                            }
                            else
                            {
                                UnityEngine.Object.Destroy(spawned);
                            }
                        }
                        catch (Exception cleanupFailure)
                        {
                            // A cleanup failure is logged and the loop continues, so one bad
                            // object does not leave the rest of the batch behind.
                            CorePlugin.Log?.LogWarning(
                                "next_landing_item: clearing a failed batch of '" + name
                                + "' failed: " + cleanupFailure.Message);
                        }
                    }
                }
            }
        }

        private static void OnDelivery(ulong senderClientId, FastBufferReader reader)
        {
            // Only a listening non-server peer accepts the message, and only when it comes from
            // the server's client id.
            var network = NetworkManager.Singleton;
            if (network == null || !network.IsListening)
            {
                CorePlugin.Log?.LogDebug(
                    "next_landing_item: delivery message ignored: no listening network manager");
                return;
            }

            if (network.IsServer)
            {
                CorePlugin.Log?.LogDebug(
                    "next_landing_item: delivery message ignored: this peer is the server");
                return;
            }

            if (senderClientId != NetworkManager.ServerClientId)
            {
                CorePlugin.Log?.LogDebug(
                    "next_landing_item: delivery message ignored: sender "
                    + senderClientId + " is not the server");
                return;
            }

            // The whole payload shape (count 1-20, exact remaining length) is checked before
            // anything is staged.
            if (!reader.TryBeginRead(4))
            {
                CorePlugin.Log?.LogDebug("next_landing_item: delivery message ignored: no count in the payload");
                return;
            }

            // TryBeginRead(4) has already guaranteed that the four count bytes exist.
            reader.ReadValueSafe(out int bundleCount, default);
            // Example: a count of 2 needs exactly 26 remaining bytes. With 25 or 27 bytes the
            // whole message is ignored and nothing is staged.
            if (bundleCount < 1 || bundleCount > MaxDeliveryCount
                || reader.Length - reader.Position != bundleCount * DeliveryEntryBytes)
            {
                CorePlugin.Log?.LogDebug(
                    "next_landing_item: delivery message ignored: count " + bundleCount
                    + " with " + (reader.Length - reader.Position)
                    + " payload bytes left does not fit the " + DeliveryEntryBytes + "-byte entries");
                return;
            }

            // One deadline is shared by every entry of this message.
            var applyDeadline = Time.unscaledTime + PendingDeliverySeconds;
            for (var index = 0; index < bundleCount; index++)
            {
                reader.ReadValueSafe(out ulong networkObjectId, default);
                reader.ReadValueSafe(out bool hasScrapValue, default);
                reader.ReadValueSafe(out int scrapValue, default);
                // A linear scan of the staged list. It also collapses an id repeated within the
                // same message to its first entry.
                var alreadyPending = false;
                for (var pendingIndex = 0; pendingIndex < PendingDeliveries.Count; pendingIndex++)
                {
                    if (PendingDeliveries[pendingIndex].ObjectId == networkObjectId)
                    {
                        alreadyPending = true;
                        break;
                    }
                }

                // An objectId re-arriving while already pending refreshes nothing.
                if (!alreadyPending)
                {
                    PendingDeliveries.Add(new PendingDelivery(
                        networkObjectId,
                        hasScrapValue,
                        scrapValue,
                        applyDeadline));
                }
            }
        }

        /// <summary>
        /// Makes the object behave as already resting in the ship. It is reparented to the elevator
        /// with its world position kept and marked as in the elevator and ship room. Its fall state
        /// is set to finished at its current spot, and its radar icon is removed.
        /// </summary>
        private static void InitializeShipItem(GrabbableObject prop, Transform elevator)
        {
            // The world position is captured first and then expressed in elevator-local
            // coordinates for the fall targets.
            var preservedPosition = prop.transform.position;
            prop.transform.SetParent(elevator, true);
            prop.isInElevator = true;
            prop.isInShipRoom = true;
            prop.isInFactory = false;
            // The reward must remain aboard across the upcoming round.
            prop.scrapPersistedThroughRounds = true;
            prop.startFallingPosition = elevator.InverseTransformPoint(preservedPosition);
            prop.targetFloorPosition = prop.startFallingPosition;
            prop.fallTime = 1f;
            prop.hasHitGround = true;
            prop.reachedFloorTarget = true;
            if (prop.radarIcon != null)
            {
                UnityEngine.Object.Destroy(prop.radarIcon.gameObject);
            }
        }

        // Item name first: an item whose object name collides with another item's display name
        // must not steal the lookup. Both comparisons are trimmed and case-insensitive; the
        // fallback is the first object-name match.
        private static Item FindItem(string name)
        {
            // A null or blank name never matches and returns no item.
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            var round = StartOfRound.Instance;
            if (round == null || round.allItemsList == null || round.allItemsList.itemsList == null)
            {
                return null;
            }

            var wanted = name.Trim();
            Item nameMatch = null;
            foreach (var item in round.allItemsList.itemsList)
            {
                if (item == null)
                {
                    continue;
                }

                // Example: item A has itemName "Bolt" and object name "Gear", and item B has
                // itemName "Gear". FindItem("Gear") returns B, even though A's object name was
                // seen first.
                if (string.Equals(item.itemName?.Trim(), wanted, StringComparison.OrdinalIgnoreCase))
                {
                    return item;
                }

                if (nameMatch == null
                    && string.Equals(item.name?.Trim(), wanted, StringComparison.OrdinalIgnoreCase))
                {
                    nameMatch = item;
                }
            }

            return nameMatch;
        }
    }
}
