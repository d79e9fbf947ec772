/*
 * Exchanges module manifests between host and clients over two named netcode messages and reports
 * mismatches to the log and the local player. Publish builds the local manifest and arms a
 * per-frame Tick, and Tick keeps the message handlers latched to the live network and sweeps
 * expired deadlines. A client sends its manifest once per session. The host compares it with its
 * own, answers with a verdict carrying the host manifest, and disconnects the client on a fatal
 * finding. Peers that stay silent past SilenceTimeoutSeconds are reported from the sweep. Session
 * state is cleared whenever the registration latches or unlatches, but published entries survive
 * across sessions.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using TelleTec.Lifecycle;
using Unity.Collections;
using Unity.Netcode;
using UnityEngine;
using static TelleTec.Modules.Net.ModuleHandshakeMessages;

namespace TelleTec.Modules.Net
{
    /// <summary>
    /// The netcode edge of the handshake: announces this side's manifest,
    /// compares it against the other side's, and reports what differs.
    /// </summary>
    public static class ModuleHandshakeService
    {
        /// <summary>
        /// Seconds a peer may stay silent before the other side reports it as
        /// lacking its ZENRIRIX modules.
        /// </summary>
        public const float SilenceTimeoutSeconds = 20f;

        /// <summary>
        /// Built lazily by the Registration property on the first Tick; ResetForTests detaches it
        /// and sets it back to null.
        /// </summary>
        private static NamedMessageRegistration _registration;
        /// <summary>
        /// Holds the result of RegisterTick, so a failed tick registration is tried again on the
        /// next Publish.
        /// </summary>
        private static bool _tickArmed;
        /// <summary>
        /// Client-side guard that lets BeginClientHandshake send only one announce per session,
        /// although both OnRegistered and OnClientConnected can call it.
        /// </summary>
        private static bool _announceSent;
        /// <summary>
        /// Client-side guard so a repeated reject verdict logs and notifies only once per session.
        /// </summary>
        private static bool _rejected;

        /// <summary>
        /// Player-facing notice sink: header, body and warning flag. Defaults to
        /// the HUD tip.
        /// </summary>
        public static Action<string, string, bool> NoticeSink { get; set; }

        /// <summary>
        /// Replaced wholesale on every valid Publish; it stays Empty until the first valid publish.
        /// </summary>
        public static ModuleManifest LocalManifest
        {
            get { return _localManifest; }
        }

        /// <summary>
        /// Publish a suite member's presence. A later publish for the same id
        /// replaces the earlier one, and the manifest is rebuilt from the full
        /// set every time rather than patched in place, so one member cannot
        /// leave a stale revision behind another.
        /// </summary>
        public static void Publish(string moduleId, int protocolRevision, string version)
        {
            // The constructor trims, lowercases and strips separators from the id, so " Foo " and
            // "foo" count as the same module here.
            ModuleManifestEntry entry = new ModuleManifestEntry(moduleId, protocolRevision, version);
            if (!entry.IsValid)
            {
                ModuleDiagnostics.Warn("[ZENRIRIX.Handshake] Publish ignored: blank module id.");
                return;
            }
            // Walks backwards so that RemoveAt does not skip the entry shifted into the removed
            // slot.
            for (int i = _published.Count - 1; i >= 0; i--)
            {
                if (string.Equals(_published[i].ModuleId, entry.ModuleId, StringComparison.Ordinal))
                {
                    _published.RemoveAt(i);
                }
            }
            _published.Add(entry);
            // Create also sorts and drops duplicate ids; the earlier loop has already ensured the
            // newest entry is the only one for its id.
            _localManifest = ModuleManifest.Create(_published);
            // Publishing is what starts the handshake: nothing runs per frame until at least one
            // valid entry has been published.
            ArmTick();
        }

        private static void ArmTick()
        {
            if (_tickArmed)
            {
                return;
            }
            _tickArmed = ModuleTickRegistry.RegisterTick(
                "com.zenririx.core",
                50,
                "ModuleHandshakeService",
                Tick);
        }

        private static NamedMessageRegistration Registration
        {
            get
            {
                // The instance is cached, so the event handlers below are subscribed exactly once
                // per registration object.
                if (_registration != null)
                {
                    return _registration;
                }
                _registration = new NamedMessageRegistration(
                    "module handshake",
                    new NamedMessageHandler(AnnounceMessage, OnAnnounce),
                    new NamedMessageHandler(VerdictMessage, OnVerdict));
                _registration.Registered += OnRegistered;
                _registration.Unregistering += OnUnregistering;
                return _registration;
            }
        }

        /// <summary>Per-frame: keep registration latched to the live network, and
        /// sweep peers that have gone quiet.</summary>
        public static void Tick()
        {
            // EnsureRegistered re-wires the handlers when the live messaging manager changes. That
            // raises Unregistering for the old manager and Registered for the new one, and those
            // events reset the session state.
            NamedMessageRegistration registration = Registration;
            registration.EnsureRegistered();
            // IsRegistered re-verifies the latch. If the network stopped listening or its
            // messaging manager was swapped, the latch is released and OnUnregistering runs before
            // this returns false.
            if (!registration.IsRegistered)
            {
                return;
            }
            SweepSilentPeers();
        }

        private static void OnRegistered(NetworkManager network)
        {
            // Clears state before wiring anything, so a new session never inherits deadlines,
            // dedupe keys or the announce flag from the last one.
            ResetSessionState();
            // Installs the HUD sink only when no caller has supplied one.
            EnsureDefaultNotice();
            if (network == null)
            {
                return;
            }
            // OnUnregistering removes these same two handlers, so each registration adds them
            // once.
            network.OnClientConnectedCallback += OnClientConnected;
            network.OnClientDisconnectCallback += OnClientDisconnected;
            if (network.IsServer)
            {
                // Clients that connected before this handler was registered get
                // a silence deadline too.
                IReadOnlyList<ulong> already = network.ConnectedClientsIds;
                for (int i = 0; i < already.Count; i++)
                {
                    ArmSilenceDeadline(network, already[i]);
                }
                return;
            }
            // A client that is already connected when the latch forms starts its handshake now.
            // Otherwise OnClientConnected starts it later.
            if (network.IsClient && network.IsConnectedClient)
            {
                BeginClientHandshake(network);
            }
        }

        private static void OnUnregistering(NetworkManager network)
        {
            if (network != null)
            {
                network.OnClientConnectedCallback -= OnClientConnected;
                network.OnClientDisconnectCallback -= OnClientDisconnected;
            }
            ResetSessionState();
        }

        /// <summary>
        /// Leaves _published and _localManifest untouched, so the local manifest carries over from
        /// one session to the next.
        /// </summary>
        private static void ResetSessionState()
        {
            _announced.Clear();
            _silenceDeadlines.Clear();
            _reported.Clear();
            _sweepScratch.Clear();
            // A value of -1 means no verdict is awaited; SweepSilentPeers checks for this value.
            _verdictDeadline = -1f;
            _rejected = false;
            _announceSent = false;
        }

        private static void OnClientConnected(ulong clientId)
        {
            // Uses the current Singleton instead of the latched manager, and does nothing while no
            // network exists.
            NetworkManager network = NetworkManager.Singleton;
            if (network == null)
            {
                return;
            }
            if (network.IsServer)
            {
                ArmSilenceDeadline(network, clientId);
                return;
            }
            // Any connect callback on a non-server side calls this; the _announceSent guard means
            // only the first one sends.
            BeginClientHandshake(network);
        }

        private static void ArmSilenceDeadline(NetworkManager network, ulong clientId)
        {
            // The host's own client never announces to itself, so it gets no deadline.
            if (clientId == network.LocalClientId)
            {
                return;
            }
            // Covers an announce that arrives before the connect callback: that client gets no
            // deadline.
            if (_announced.Contains(clientId))
            {
                return;
            }
            // Uses real time, so the deadline ignores time scale. A client connecting at 100 s is
            // swept at or after 120 s.
            _silenceDeadlines[clientId] = Time.realtimeSinceStartup + SilenceTimeoutSeconds;
        }

        private static void BeginClientHandshake(NetworkManager network)
        {
            if (_announceSent)
            {
                return;
            }
            _announceSent = true;
            // Arms the client-side wait for the host's verdict. If none arrives within
            // SilenceTimeoutSeconds, the sweep reports the host as silent.
            _verdictDeadline = Time.realtimeSinceStartup + SilenceTimeoutSeconds;
            // Announce carries only this client's manifest. The host reads our
            // entries and compares them against its own: the verdict message is
            // that host-side comparison, sent back so this client can tell its
            // player what the two sides actually disagreed about rather than
            // only that it was refused.
            SendAnnounce(network);
        }

        private static void OnClientDisconnected(ulong clientId)
        {
            // Only the per-connection state is dropped. _reported keeps its keys, so a reconnect
            // with the same id in the same session is not reported a second time.
            _announced.Remove(clientId);
            _silenceDeadlines.Remove(clientId);
        }

        private static void SweepSilentPeers()
        {
            // Two clocks are swept: host-side deadlines per client, and the single client-side
            // verdict deadline.
            float now = Time.realtimeSinceStartup;
            if (_silenceDeadlines.Count > 0)
            {
                // Collect first, then remove from the dictionary outside of iteration.
                _sweepScratch.Clear();
                // Expired ids are collected first because removing from a Dictionary while
                // enumerating it throws.
                foreach (KeyValuePair<ulong, float> entry in _silenceDeadlines)
                {
                    if (now >= entry.Value)
                    {
                        _sweepScratch.Add(entry.Key);
                    }
                }
                for (int i = 0; i < _sweepScratch.Count; i++)
                {
                    ulong clientId = _sweepScratch[i];
                    // The deadline is removed before reporting, so each expiry produces at most
                    // one report.
                    _silenceDeadlines.Remove(clientId);
                    // Evaluates against an empty manifest only to get a non-empty findings list. A
                    // silence report prints the generic silence text and does not list the
                    // individual findings.
                    ReportFindings(ModuleHandshake.Evaluate(_localManifest, ModuleManifest.Empty),
                                   "client " + clientId,
                                   "that player",
                                   fromSilence: true);
                }
            }
            // Client side: the host never answered the announce.
            if (_verdictDeadline >= 0f && now >= _verdictDeadline)
            {
                _verdictDeadline = -1f;
                // Only the host's silence reaches the local player; a silent client is only logged
                // on the host.
                ReportFindings(ModuleHandshake.Evaluate(_localManifest, ModuleManifest.Empty),
                               "host", "the host", fromSilence: true,
                               silenceAffectsLocalPlayer: true);
            }
        }

        private static void SendAnnounce(NetworkManager network)
        {
            string payload = _localManifest.Encode();
            // Announces always go to the server id, whichever client sends them.
            Send(network, AnnounceMessage, NetworkManager.ServerClientId, payload);
        }

        private static void OnAnnounce(ulong senderClientId, FastBufferReader reader)
        {
            NetworkManager network = NetworkManager.Singleton;
            // Only the server evaluates announces; a client receiving one ignores it.
            if (network == null || !network.IsServer)
            {
                return;
            }
            ModuleManifest clientManifest = ModuleManifest.Decode(ReadString(reader));
            // Marking the client as announced keeps a later connect callback from arming a
            // deadline for it.
            _announced.Add(senderClientId);
            _silenceDeadlines.Remove(senderClientId);

            // The host's manifest goes first and the client's second, so each finding is phrased
            // from the host's side.
            IReadOnlyList<ModuleHandshakeFinding> findings = ModuleHandshake.Evaluate(_localManifest, clientManifest);
            ModuleHandshakeFinding fatal;
            if (ModuleHandshake.TryGetFatal(findings, out fatal))
            {
                // The labels are swapped here because this text is read by the rejected client:
                // "the host" is the holder and "you" is the remote side.
                string reason = ModuleHandshakeMessages.Describe(fatal,
                    ModuleIds.DisplayName(fatal.ModuleId), "the host", "you");
                CoreDiagnostics.Log?.LogError(LogPrefix + " Rejecting client " + senderClientId + ": " + reason);
                // The verdict is sent before the disconnect so the client can receive the reason.
                // Both use the same reliable sequenced delivery as every send here.
                SendVerdict(network, senderClientId, ModuleHandshakeEnvelope.CodeReject, fatal.ModuleId, reason);
                // A failed disconnect is only logged; the reject verdict has already been sent.
                try
                {
                    network.DisconnectClient(senderClientId, reason);
                }
                catch (Exception ex)
                {
                    ModuleDiagnostics.Warn(LogPrefix + " DisconnectClient(" + senderClientId + ") failed: " + ex.GetType().Name + ": " + ex.Message);
                }
                return;
            }

            // Compatible (or merely mixed): tell the client anyway, so a one-sided
            // install is visible to the player instead of only in the host's log.
            SendVerdict(network, senderClientId, ModuleHandshakeEnvelope.CodeOk, string.Empty, string.Empty);
            // On the host, only a LocalMissingModule finding is shown to the player; other
            // findings are only logged.
            ReportFindings(findings, "client " + senderClientId, "that player", fromSilence: false);
        }

        private static void SendVerdict(NetworkManager network, ulong clientId, int code, string moduleId, string text)
        {
            // Every verdict embeds the current host manifest alongside the code, module id and
            // text.
            string payload = ModuleHandshakeEnvelope.Encode(code, moduleId, text, _localManifest.Encode());
            Send(network, VerdictMessage, clientId, payload);
        }

        private static void OnVerdict(ulong senderClientId, FastBufferReader reader)
        {
            NetworkManager network = NetworkManager.Singleton;
            // Verdicts are meant for clients; the host drops any that reach it.
            if (network == null || network.IsServer)
            {
                return;
            }
            // Any verdict, even one that fails to decode, stops the sweep from later reporting the
            // host as silent.
            _verdictDeadline = -1f;
            int code;
            string moduleId;
            string text;
            ModuleManifest hostManifest;
            if (!ModuleHandshakeEnvelope.TryDecode(ReadString(reader), out code, out moduleId, out text, out hostManifest))
            {
                ModuleDiagnostics.Warn(LogPrefix + " Unframed verdict payload ignored.");
                return;
            }

            if (code == ModuleHandshakeEnvelope.CodeReject)
            {
                if (_rejected)
                {
                    return;
                }
                _rejected = true;
                CoreDiagnostics.Log?.LogError(LogPrefix + " The host refused this connection: " + text);
                // The menu reason is set before the HUD notice so it is in place when the
                // connection drops.
                TrySetMenuDisconnectMessage(text);
                Notify("CONNECTION REFUSED", text, warning: true);
                return;
            }

            // The host included its manifest in the verdict, so this is a real
            // diff rather than the client reporting what it holds in isolation.
            ReportFindings(ModuleHandshake.Evaluate(_localManifest, hostManifest), "host", "the host", fromSilence: false);
        }

        private static void ReportFindings(IReadOnlyList<ModuleHandshakeFinding> findings,
                                           string peerKey,
                                           string remoteLabel,
                                           bool fromSilence,
                                           bool silenceAffectsLocalPlayer = false)
        {
            // An empty list means the manifests agree, so nothing is logged or shown.
            if (findings == null || findings.Count == 0)
            {
                return;
            }
            if (fromSilence)
            {
                // One key per silent peer, such as "client 7/silent". HashSet.Add returns false
                // for a repeat, which ends the report.
                if (!_reported.Add(peerKey + "/silent"))
                {
                    return;
                }
                string text = SilenceText(remoteLabel);
                CoreDiagnostics.Log?.LogWarning(LogPrefix + " " + peerKey + ": " + text);
                if (silenceAffectsLocalPlayer)
                {
                    Notify("MOD MISMATCH", text, warning: true);
                }
                return;
            }
            for (int i = 0; i < findings.Count; i++)
            {
                ModuleHandshakeFinding finding = findings[i];
                // The key is peer, module and numeric verdict, for example "host/modid/2". Each
                // distinct combination is reported once per session, and the same module can still
                // report a different verdict.
                string key = peerKey + "/" + finding.ModuleId + "/" + ((int)finding.Verdict).ToString();
                if (!_reported.Add(key))
                {
                    continue;
                }
                string text = ModuleHandshakeMessages.Describe(finding,
                    ModuleIds.DisplayName(finding.ModuleId), "you", remoteLabel);
                CoreDiagnostics.Log?.LogWarning(LogPrefix + " " + peerKey + ": " + text);
                if (finding.Verdict == ModuleHandshakeVerdict.LocalMissingModule)
                {
                    // The only finding this side can act on: it is about us.
                    Notify("MOD MISMATCH", text, warning: true);
                }
            }
        }

        private static string SilenceText(string remoteLabel)
        {
            // A blank label falls back to a generic phrase, so the sentence never starts empty.
            string remote = string.IsNullOrWhiteSpace(remoteLabel) ? "the other side" : remoteLabel.Trim();
            return remote + " announced no ZENRIRIX modules: either none are installed, or it is a pre-split "
                + "build that predates this check. The two cannot be told apart, so systems on either side "
                + "may behave differently for each of you.";
        }

        private static void Send(NetworkManager network, string messageName, ulong clientId, string payload)
        {
            if (network == null || network.CustomMessagingManager == null)
            {
                return;
            }
            // Wire format is a 4-byte length followed by UTF-8 bytes; ReadString reads the same
            // layout. A null payload is sent as length 0.
            byte[] utf8 = Encoding.UTF8.GetBytes(payload ?? string.Empty);
            // The buffer is sized exactly to the prefix plus the body. It is a Temp allocation, so
            // the finally block disposes it on every path.
            FastBufferWriter writer = new FastBufferWriter(sizeof(int) + utf8.Length, Allocator.Temp);
            try
            {
                int length = utf8.Length;
                writer.WriteValueSafe(in length);
                // A zero-length body writes only the prefix.
                if (utf8.Length > 0)
                {
                    writer.WriteBytesSafe(utf8);
                }
                network.CustomMessagingManager.SendNamedMessage(messageName, clientId, writer, NetworkDelivery.ReliableSequenced);
            }
            catch (Exception ex)
            {
                // A failed send is not worth tearing the session down over.
                ModuleDiagnostics.Warn(LogPrefix + " Sending '" + messageName + "' failed: " + ex.GetType().Name + ": " + ex.Message);
            }
            finally
            {
                writer.Dispose();
            }
        }

        private static string ReadString(FastBufferReader reader)
        {
            try
            {
                // Lengths outside 1 through 8192 yield an empty string. An oversized announce
                // therefore decodes as an empty manifest, and an oversized verdict fails
                // TryDecode.
                reader.ReadValueSafe(out int length);
                if (length <= 0 || length > 8192)
                {
                    return string.Empty;
                }
                byte[] buffer = new byte[length];
                // The Safe read checks the remaining buffer, so a prefix longer than the bytes
                // actually sent throws and lands in the catch.
                reader.ReadBytesSafe(ref buffer, length);
                return Encoding.UTF8.GetString(buffer);
            }
            catch (Exception ex)
            {
                ModuleDiagnostics.Warn(LogPrefix + " Unreadable handshake payload: " + ex.GetType().Name + ": " + ex.Message);
                return string.Empty;
            }
        }

        /// <summary>
        /// Set the reason the menu shows after the connection drops.
        /// </summary>
        private static void TrySetMenuDisconnectMessage(string text)
        {
            try
            {
                GameNetworkManager manager = GameNetworkManager.Instance;
                // A blank reason leaves the menu's existing message unchanged.
                if (manager != null && !string.IsNullOrWhiteSpace(text))
                {
                    manager.disconnectionReasonMessage = text;
                }
            }
            catch (Exception ex)
            {
                ModuleDiagnostics.Warn(LogPrefix + " Could not set the menu disconnect message: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Default notice: show the wording to the local player as a HUD tip.
        /// </summary>
        private static void EnsureDefaultNotice()
        {
            // A sink set by a caller is kept; ResetForTests clears it so the default can be
            // installed again.
            if (NoticeSink != null)
            {
                return;
            }
            NoticeSink = (header, body, warning) =>
            {
                HUDManager hud = HUDManager.Instance;
                // Before the HUD exists, notices are silently dropped.
                if (hud == null)
                {
                    return;
                }
                hud.DisplayTip(header, body, warning);
            };
        }

        private static void Notify(string header, string body, bool warning)
        {
            try
            {
                // A throwing sink is logged, so it cannot break the message handler that raised
                // the notice.
                NoticeSink?.Invoke(header, body, warning);
            }
            catch (Exception ex)
            {
                ModuleDiagnostics.Warn(LogPrefix + " Notice sink failed: " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        /// <summary>Test helper: forget published state.</summary>
        public static void ResetForTests()
        {
            // Detach raises Unregistering, so OnUnregistering unsubscribes the connect callbacks
            // and resets session state before the fields are cleared.
            _registration?.Detach();
            _published.Clear();
            _localManifest = ModuleManifest.Empty;
            _registration = null;
            // With the flag cleared, the next Publish calls RegisterTick again.
            _tickArmed = false;
            NoticeSink = null;
            ResetSessionState();
        }

        /// <summary>
        /// Raw entries, one per id with the latest publish winning; the manifest is rebuilt from
        /// this list.
        /// </summary>
        private static readonly List<ModuleManifestEntry> _published = new List<ModuleManifestEntry>();
        /// <summary>
        /// Host-side ids of clients whose announce has arrived this session.
        /// </summary>
        private static readonly HashSet<ulong> _announced = new HashSet<ulong>();
        /// <summary>
        /// Reused on each sweep to avoid a new allocation per frame.
        /// </summary>
        private static readonly List<ulong> _sweepScratch = new List<ulong>();
        /// <summary>
        /// Host-side real-time deadline per client that has not announced yet.
        /// </summary>
        private static readonly Dictionary<ulong, float> _silenceDeadlines = new Dictionary<ulong, float>();
        /// <summary>
        /// Ordinal comparison, because keys embed normalized ids and exact text.
        /// </summary>
        private static readonly HashSet<string> _reported = new HashSet<string>(StringComparer.Ordinal);

        private static ModuleManifest _localManifest = ModuleManifest.Empty;
        private static float _verdictDeadline = -1f;
    }

    /// <summary>
    /// One line of a <see cref="ModuleManifest"/>: a suite member's module id,
    /// its protocol revision, and the build it shipped with.
    /// </summary>
    public readonly struct ModuleManifestEntry
    {
        /// <summary>
        /// Default-constructed entries leave these null; the properties map null to empty.
        /// </summary>
        private readonly string _moduleId;
        private readonly string _version;
        public readonly int ProtocolRevision;

        public string ModuleId
        {
            get { return _moduleId ?? string.Empty; }
        }

        public string Version
        {
            get { return _version ?? string.Empty; }
        }

        public ModuleManifestEntry(string moduleId, int protocolRevision, string version)
        {
            // Normalization is shared with ModuleManifest, so ids compare equal however they were
            // cased or padded.
            _moduleId = ModuleManifest.NormalizeId(moduleId);
            ProtocolRevision = protocolRevision;
            // The version loses its separators and padding but keeps its case.
            _version = ModuleManifest.SanitizeField(version);
        }

        public bool IsValid
        {
            // Only the id decides validity. Any revision, including zero or a negative value, and
            // any version are accepted.
            get { return ModuleId.Length > 0; }
        }
    }

    /// <summary>
    /// The set of ZENRIRIX modules a peer reports holding, sent host<->client at
    /// connect time.
    /// </summary>
    public sealed class ModuleManifest
    {
        /// <summary>Separator between the peer's entries.</summary>
        public const char EntrySeparator = ';';

        /// <summary>Field separator within one entry.</summary>
        public const char FieldSeparator = '|';

        private readonly List<ModuleManifestEntry> _entries;

        private ModuleManifest(List<ModuleManifestEntry> entries)
        {
            // A null list becomes an empty one, so Entries and Count never hit null.
            _entries = entries ?? new List<ModuleManifestEntry>();
        }

        public static ModuleManifest Empty
        {
            // Each call builds a new instance, so no Empty manifest is shared between callers.
            get { return new ModuleManifest(new List<ModuleManifestEntry>()); }
        }

        public IReadOnlyList<ModuleManifestEntry> Entries
        {
            get { return _entries; }
        }

        public int Count
        {
            get { return _entries.Count; }
        }

        /// <summary>Build from entries, collapsing blanks and duplicate ids.</summary>
        public static ModuleManifest Create(IEnumerable<ModuleManifestEntry> entries)
        {
            // Duplicates keep the first occurrence in input order. For example, two "a" entries
            // keep whichever comes first.
            HashSet<string> seen = new HashSet<string>(StringComparer.Ordinal);
            List<ModuleManifestEntry> kept = new List<ModuleManifestEntry>();
            if (entries != null)
            {
                foreach (ModuleManifestEntry entry in entries)
                {
                    if (!entry.IsValid || seen.Contains(entry.ModuleId))
                    {
                        continue;
                    }
                    seen.Add(entry.ModuleId);
                    kept.Add(entry);
                }
            }
            // Deterministic order, so two peers comparing logs can read them
            // side by side.
            kept.Sort((a, b) => StringComparer.Ordinal.Compare(a.ModuleId, b.ModuleId));
            return new ModuleManifest(kept);
        }

        /// <summary>Locate an entry by id, reporting whether it was held.</summary>
        public bool TryGet(string moduleId, out ModuleManifestEntry entry)
        {
            // The wanted id is normalized the same way entries are, then found by a linear scan.
            string wanted = NormalizeId(moduleId);
            for (int i = 0; i < _entries.Count; i++)
            {
                if (string.Equals(_entries[i].ModuleId, wanted, StringComparison.Ordinal))
                {
                    entry = _entries[i];
                    return true;
                }
            }
            entry = default;
            return false;
        }

        public string Encode()
        {
            StringBuilder builder = new StringBuilder();
            // Entries "a" (revision 2, version "1.0") and "b" (revision 3, no version) encode as
            // "a|2|1.0;b|3|".
            for (int i = 0; i < _entries.Count; i++)
            {
                if (i > 0)
                {
                    builder.Append(EntrySeparator);
                }
                ModuleManifestEntry entry = _entries[i];
                builder.Append(entry.ModuleId);
                builder.Append(FieldSeparator);
                // Invariant culture keeps the number free of culture-specific formatting, so
                // Decode parses it the same way on every machine.
                builder.Append(entry.ProtocolRevision.ToString(CultureInfo.InvariantCulture));
                builder.Append(FieldSeparator);
                builder.Append(entry.Version);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Decode a peer's manifest. Tolerant: malformed lines are skipped
        /// rather than failing the whole manifest, so one old sibling cannot
        /// blind the check to the rest.
        /// </summary>
        public static ModuleManifest Decode(string encoded)
        {
            if (string.IsNullOrWhiteSpace(encoded))
            {
                return Empty;
            }
            // A blank or whitespace-only input returned Empty above.
            string[] rows = encoded.Split(EntrySeparator);
            List<ModuleManifestEntry> entries = new List<ModuleManifestEntry>(rows.Length);
            for (int i = 0; i < rows.Length; i++)
            {
                string row = rows[i];
                if (string.IsNullOrWhiteSpace(row))
                {
                    continue;
                }
                string[] fields = row.Split(FieldSeparator);
                // An entry needs at least an id and a revision; the version is optional.
                if (fields.Length < 2)
                {
                    continue;
                }
                // A row whose revision is not an integer, such as "x|abc|1", is skipped alone.
                if (!int.TryParse(fields[1].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out int revision))
                {
                    continue;
                }
                // Fields past the third are ignored. Encode never produces them, because
                // SanitizeField replaces separators inside values.
                string version = fields.Length >= 3 ? fields[2] : string.Empty;
                ModuleManifestEntry entry = new ModuleManifestEntry(fields[0], revision, version);
                if (entry.IsValid)
                {
                    entries.Add(entry);
                }
            }
            // Create drops repeated ids and sorts, so a decoded manifest orders like a local one.
            return Create(entries);
        }

        internal static string NormalizeId(string moduleId)
        {
            if (string.IsNullOrWhiteSpace(moduleId))
            {
                return string.Empty;
            }
            // Trim and lowercase come first, then separators are replaced, so " My|Mod " becomes
            // "my_mod".
            return SanitizeField(moduleId.Trim().ToLowerInvariant());
        }

        /// <summary>
        /// A manifest field cannot carry the separators it is encoded with.
        /// </summary>
        internal static string SanitizeField(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return string.Empty;
            }
            // Both separators become underscores before trimming, so "a;b|c " becomes "a_b_c".
            return value
                .Replace(EntrySeparator, '_')
                .Replace(FieldSeparator, '_')
                .Trim();
        }
    }
}
