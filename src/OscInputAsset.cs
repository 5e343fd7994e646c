/*
 * Receives OSC packets on a motion port and, optionally, a separate prop port, drains them once
 * per frame in OnPreUpdate, and routes each message by address through the handlers dictionary.
 * OnCreate registers OnReceivedOscMessage for both stream addresses. That handler parses motion or
 * prop arguments by position, records the sender's name with the current time, and raises
 * onDataReceived or onPropDataReceived. The same frame then recomputes the packet rate and expires
 * names not seen for three seconds, refreshing the read-only status fields only when their text
 * changes. Two trigger methods build blueprint graphs wired to this asset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DG.Tweening;
using OscCore;
using OscCore.Address;
using UnityEngine;
using Warudo.Core;
using Warudo.Core.Attributes;
using Warudo.Core.Data;
using Warudo.Core.Graphs;
using Warudo.Core.Scenes;
using Warudo.Plugins.Core.Assets;
using Warudo.Plugins.Core.Nodes.Event;
using Object = UnityEngine.Object;
using Quaternion = UnityEngine.Quaternion;
using Vector3 = UnityEngine.Vector3;

/// <summary>
/// OSC input asset.
/// </summary>
[AssetType(Id = "calriren.plugin.osc.input", Title = "CALRIREN_PLUGIN_OSC_INPUT_TITLE", Category = "CALRIREN_PLUGIN_CATEGORY_MOTION_CAPTURE")]
public class OscInputAsset : Asset {
    /// <summary>
    /// Signature for entries in the handlers sets; each one is called synchronously from
    /// OnPreUpdate for every message routed to its address.
    /// </summary>
    public delegate void OscMessageHandler(OscMessage message);

    /// <summary>
    /// Raised once per motion message after the actor name has been recorded; subscribers run
    /// inside OnPreUpdate on the frame the packet is drained.
    /// </summary>
    public Action<MotionData> onDataReceived;
    public Action<PropData> onPropDataReceived;

    /// <summary>
    /// OnReceivedOscMessage tests message addresses against these constants, not against Address
    /// and PropAddress, so those fields only choose the key under which the handler is registered
    /// and removed.
    /// </summary>
    private const string MOTION_ADDRESS = "/CALRIREN/Stream/Motion";
    private const string PROP_ADDRESS = "/CALRIREN/Stream/Motion/Props";

    public string Address = "/CALRIREN/Stream/Motion";
    public string PropAddress = "/CALRIREN/Stream/Motion/Props";

    /// <summary>
    /// Watched in OnCreate: a change disposes the current motion listener and opens a new one, and
    /// if the listener reports a different Port, that port is written back here so the field shows
    /// the one in use.
    /// </summary>
    [DataInput]
    [Section("CALRIREN_PLUGIN_OSC_PORT_SETTINGS")]
    [Label("CALRIREN_PLUGIN_OSC_MOTION_PORT")]
    public int OSC_SERVER_PORT = 6000;

    /// <summary>
    /// Used only while useSeparatePropPort is true; otherwise no prop listener exists and the field
    /// is hidden.
    /// </summary>
    [DataInput]
    [Label("CALRIREN_PLUGIN_OSC_PROP_PORT")]
    [HiddenIf(nameof(IsHidePropPort))]
    public int OSC_PROP_PORT = 6001;

    /// <summary>
    /// When false, prop messages are expected on the motion port; routing is by address, so one
    /// listener serves both streams.
    /// </summary>
    [DataInput]
    [Label("CALRIREN_PLUGIN_OSC_USE_SEPARATE_PROP_PORT")]
    public bool useSeparatePropPort;

    /// <summary>
    /// Read-only in the UI through AlwaysTrue and rewritten by UpdateServerStatus whenever a
    /// listener is created or replaced.
    /// </summary>
    [DataInput]
    [Section("CALRIREN_PLUGIN_OSC_CONNECTION")]
    [Label("CALRIREN_PLUGIN_OSC_SERVER_STATUS")]
    [DisabledIf(nameof(AlwaysTrue))]
    public string serverStatus = "Initializing...";

    /// <summary>
    /// Rewritten by UpdateFpsDisplay at most once per FPS_UPDATE_INTERVAL seconds.
    /// </summary>
    [DataInput]
    [Label("CALRIREN_PLUGIN_OSC_DATA_RATE")]
    [DisabledIf(nameof(AlwaysTrue))]
    public string dataRate = "0 FPS";

    /// <summary>
    /// Comma-separated, alphabetically sorted actor names with an (A) or (L) suffix, or "None" when
    /// no actor is active.
    /// </summary>
    [DataInput]
    [Section("CALRIREN_PLUGIN_OSC_MOTION_STATUS")]
    [Label("CALRIREN_PLUGIN_OSC_DETECTED_ACTORS")]
    [DisabledIf(nameof(AlwaysTrue))]
    public string detectedActors = "None";

    [DataInput]
    [Label("CALRIREN_PLUGIN_OSC_ACTOR_COUNT")]
    [DisabledIf(nameof(AlwaysTrue))]
    public string actorCount = "0";

    [DataInput]
    [Section("CALRIREN_PLUGIN_OSC_PROP_STATUS")]
    [Label("CALRIREN_PLUGIN_OSC_DETECTED_PROPS")]
    [DisabledIf(nameof(AlwaysTrue))]
    public string detectedProps = "None";

    [DataInput]
    [Label("CALRIREN_PLUGIN_OSC_PROP_COUNT")]
    [DisabledIf(nameof(AlwaysTrue))]
    public string propCount = "0";

    /// <summary>
    /// Maps an exact address string to its handlers; the HashSet ignores a duplicate registration,
    /// and RemoveHandler drops the key once its set is empty.
    /// </summary>
    private Dictionary<string, HashSet<OscMessageHandler>> handlers = new();

    private OscListener motionListener;
    /// <summary>
    /// Stays null unless useSeparatePropPort is true.
    /// </summary>
    private OscListener propListener;

    // Cache for parsed OscAddress to avoid repeated parsing
    private Dictionary<string, OscAddress> addressCache = new();

    /// <summary>
    /// Drives the HiddenIf attribute on OSC_PROP_PORT.
    /// </summary>
    public bool IsHidePropPort() => !useSeparatePropPort;

    /// <summary>
    /// Referenced by DisabledIf so the status fields are always read-only.
    /// </summary>
    public bool AlwaysTrue() => true;

    // FPS tracking
    private int _packetCount;
    /// <summary>
    /// Starts at 0, so the first rate window runs from the start of Time.time.
    /// </summary>
    private float _lastFpsUpdateTime;
    /// <summary>
    /// Top-level packets per second over the last window; 60 packets in 0.5 s gives 120. A bundle
    /// counts as one packet however many messages it holds.
    /// </summary>
    private float _currentFps;
    private const float FPS_UPDATE_INTERVAL = 0.5f; // Update FPS display every 0.5 seconds

    // Active control tracking for UI display
    private Dictionary<string, float> _actorLastSeenTime = new Dictionary<string, float>();
    private Dictionary<string, float> _propLastSeenTime = new Dictionary<string, float>();
    /// <summary>
    /// The test is strictly greater than, so an entry last seen exactly 3.0 s ago survives until a
    /// later frame.
    /// </summary>
    private const float ACTOR_TIMEOUT = 3.0f; // Consider actor inactive after 3 seconds of no data
    private const float PROP_TIMEOUT = 3.0f; // Consider prop inactive after 3 seconds of no data
    #region Lifecycle

    /// <summary>
    /// Registers the port watchers first, then opens the listeners for the current values,
    /// subscribes the shared message handler, and publishes the initial status.
    /// </summary>
    protected override void OnCreate() {
        base.OnCreate();
        SetActive(true);

        // The old listener is disposed before the new one is created, so the previous port is
        // released first.
        Watch(nameof(OSC_SERVER_PORT), () => {
            motionListener?.Dispose();
            motionListener = new OscListener(OSC_SERVER_PORT);
            if (motionListener.Port != OSC_SERVER_PORT) {
                OSC_SERVER_PORT = motionListener.Port;
            }
            UpdateServerStatus();
        });

        // Turning the option on opens the prop listener; turning it off disposes it and leaves it
        // null.
        Watch(nameof(useSeparatePropPort), UpdatePropListener);

        // Prop port edits are ignored while the prop stream shares the motion port.
        Watch(nameof(OSC_PROP_PORT), () => {
            if (useSeparatePropPort) {
                UpdatePropListener();
            }
        });

        // The first motion listener for the loaded port value, with the same write-back as in the
        // watcher when the listener reports another port.
        motionListener = new OscListener(OSC_SERVER_PORT);
        if (motionListener.Port != OSC_SERVER_PORT) {
            OSC_SERVER_PORT = motionListener.Port;
        }

        UpdatePropListener();

        // Both addresses share one handler, which tells the streams apart by the incoming
        // message's address.
        AddHandler(Address, OnReceivedOscMessage);
        AddHandler(PropAddress, OnReceivedOscMessage);

        UpdateServerStatus();
    }

    /// <summary>
    /// Always disposes and clears the old listener first, so switching the option off leaves
    /// propListener null, and switching it on or changing the port replaces it.
    /// </summary>
    private void UpdatePropListener() {
        propListener?.Dispose();
        propListener = null;

        if (useSeparatePropPort) {
            propListener = new OscListener(OSC_PROP_PORT);
            if (propListener.Port != OSC_PROP_PORT) {
                OSC_PROP_PORT = propListener.Port;
            }
        }

        UpdateServerStatus();
    }

    /// <summary>
    /// A listener counts as running only when it exists and its Port equals the configured port.
    /// With separate ports, motion up and prop down gives the Partial text; motion down gives Not
    /// Running regardless of the prop listener.
    /// </summary>
    private void UpdateServerStatus() {
        var motionRunning = motionListener != null && motionListener.Port == OSC_SERVER_PORT;

        if (useSeparatePropPort) {
            var propRunning = propListener != null && propListener.Port == OSC_PROP_PORT;
            if (motionRunning && propRunning) {
                serverStatus = $"● Running (Motion: {OSC_SERVER_PORT}, Prop: {OSC_PROP_PORT})";
            } else if (motionRunning) {
                serverStatus = $"▲ Partial (Motion: {OSC_SERVER_PORT}, Prop: Failed)";
            } else {
                serverStatus = "○ Not Running";
            }
        } else {
            serverStatus = motionRunning ? $"● Running (Port: {OSC_SERVER_PORT})" : "○ Not Running";
        }

        // Pushes the new text to the UI.
        BroadcastDataInput(nameof(serverStatus));
    }

    /// <summary>
    /// Unregisters the handler and disposes both listeners; the ?. guards matter because
    /// propListener may be null.
    /// </summary>
    protected override void OnDestroy() {
        RemoveHandler(Address, OnReceivedOscMessage);
        RemoveHandler(PropAddress, OnReceivedOscMessage);

        // Clear address cache to prevent memory leak
        addressCache.Clear();

        // Clear tracking data
        _actorLastSeenTime.Clear();

        // Dispose listeners to prevent zombie connections on scene reload
        motionListener?.Dispose();
        propListener?.Dispose();

        base.OnDestroy();
    }

    /// <summary>
    /// Exact string comparison only; motion messages return early and any other address is ignored.
    /// </summary>
    protected void OnReceivedOscMessage(OscMessage message) {
        string addr = message.Address;

        if (addr == MOTION_ADDRESS) {
            var data = ParseMotionData(message);
            // The name is recorded before subscribers run, so it is already counted when they are
            // called.
            TrackActor(data.targetActorName);
            onDataReceived?.Invoke(data);
            return;
        }

        if (addr == PROP_ADDRESS) {
            var propData = ParsePropData(message);
            TrackProp(propData.propName);
            onPropDataReceived?.Invoke(propData);
        }
    }
    /// <summary>
    /// Reads arguments by position: 0 actor name, 1 byte blob, 2 to 4 leg lengths, 5 to 7 root
    /// position, and an optional argument at index 8 as height offset. The offset is multiplied by
    /// 0.01, so 150 becomes 1.5; with 8 or fewer arguments it stays 0.
    /// </summary>
    private MotionData ParseMotionData(OscMessage message) {
        float heightOffset = 0f;
        if (message.Count > 8) {
            heightOffset = (float)message[8] * 0.01f;
        }

        return new MotionData {
            targetActorName = message[0].ToString(),
            data = (byte[])message[1],
            upperLegLength = (float)message[2],
            lowerLegLength = (float)message[3],
            hipToUpperLegLength = (float)message[4],
            rootPosition = new Vector3((float)message[5], (float)message[6], (float)message[7]),
            heightOffset = heightOffset
        };
    }

    /// <summary>
    /// Expects at least 13 arguments: 0 prop type, 2 prop name, 3 to 5 position, 6 to 9 rotation in
    /// x, y, z, w order, 10 to 12 scale; index 1 is not read.
    /// </summary>
    private PropData ParsePropData(OscMessage message) {
        return new PropData {
            propType = (int)message[0],
            propName = message[2].ToString(),
            propPosition = new Vector3((float)message[3], (float)message[4], (float)message[5]),
            propRotation = new Quaternion((float)message[6], (float)message[7], (float)message[8], (float)message[9]),
            propScale = new Vector3((float)message[10], (float)message[11], (float)message[12])
        };
    }
    /// <summary>
    /// Drains every queued packet from each listener, so a burst received between frames is
    /// dispatched in one frame; the prop listener is read only in separate-port mode.
    /// </summary>
    public override void OnPreUpdate() {
        base.OnPreUpdate();

        // Read from both listeners
        while (motionListener != null && motionListener.TryGetPacket(out var packet)) {
            DispatchPacket(packet);
            _packetCount++;
        }

        if (useSeparatePropPort && propListener != null) {
            while (propListener.TryGetPacket(out var packet)) {
                DispatchPacket(packet);
                _packetCount++;
            }
        }

        // Update FPS display periodically
        UpdateFpsDisplay();

        // Update detected actor list periodically
        UpdateDetectedActorsDisplay();
    }

    /// <summary>
    /// Divides the packets counted since the last update by the real elapsed time rather than the
    /// nominal interval. For example, 90 packets over 0.5 s gives 180; with two active actors that
    /// displays "90 FPS × 2 actors", and with one actor "180 FPS".
    /// </summary>
    private void UpdateFpsDisplay() {
        var currentTime = Time.time;
        var elapsed = currentTime - _lastFpsUpdateTime;

        if (elapsed >= FPS_UPDATE_INTERVAL) {
            _currentFps = _packetCount / elapsed;
            _packetCount = 0;
            _lastFpsUpdateTime = currentTime;

            // Format the display string
            if (_currentFps <= 0) {
                dataRate = "No Data";
            } else {
                // Uses the actor set before this frame's expiry in UpdateDetectedActorsDisplay, so
                // an actor that has just timed out can still count here.
                var activeActorCount = _actorLastSeenTime.Count;
                var fpsPerActor = activeActorCount > 0 ? _currentFps / activeActorCount : _currentFps;
                if (activeActorCount > 1) {
                    dataRate = $"{fpsPerActor:F0} FPS × {activeActorCount} actors";
                } else {
                    dataRate = $"{_currentFps:F0} FPS";
                }
            }

            BroadcastDataInput(nameof(dataRate));
        }
    }

    /// <summary>
    /// Expires stale actors, then updates the count and name list, broadcasting each field only
    /// when its text changed, and finishes with the prop display using the same timestamp.
    /// </summary>
    private void UpdateDetectedActorsDisplay() {
        var currentTime = Time.time;

        // Clean up expired entries
        var expiredActors = _actorLastSeenTime
            .Where(kvp => currentTime - kvp.Value > ACTOR_TIMEOUT)
            .Select(kvp => kvp.Key)
            .ToList();

        // The expired keys are collected into a list first because removing from a dictionary
        // while enumerating it throws.
        foreach (var actor in expiredActors) {
            _actorLastSeenTime.Remove(actor);
        }

        // Update actor count
        var newActorCount = _actorLastSeenTime.Count.ToString();
        if (actorCount != newActorCount) {
            actorCount = newActorCount;
            BroadcastDataInput(nameof(actorCount));
        }

        // Update detected actors list
        if (_actorLastSeenTime.Count == 0) {
            if (detectedActors != "None") {
                detectedActors = "None";
                BroadcastDataInput(nameof(detectedActors));
            }
        } else {
            // Sort alphabetically, then build display string
            var sortedActors = _actorLastSeenTime.Keys
                .OrderBy(name => name)
                .Select(name => {
                    // Check if it's an animation actor (ends in _Ani)
                    if (name.EndsWith("_Ani")) {
                        // Sorting uses the raw names; afterwards "Hero_Ani" is shown as "Hero(A)"
                        // and "Hero" as "Hero(L)".
                        return name.Substring(0, name.Length - "_Ani".Length) + "(A)";
                    } else {
                        return name + "(L)";
                    }
                });
            var newDetectedActors = string.Join(", ", sortedActors);

            if (detectedActors != newDetectedActors) {
                detectedActors = newDetectedActors;
                BroadcastDataInput(nameof(detectedActors));
            }
        }

        // Update detected props display
        UpdateDetectedPropsDisplay(currentTime);
    }

    /// <summary>
    /// Same expiry and change-only broadcasting as for actors, but names are listed sorted without
    /// suffixes.
    /// </summary>
    private void UpdateDetectedPropsDisplay(float currentTime) {
        // Clean up expired prop entries
        var expiredProps = _propLastSeenTime
            .Where(kvp => currentTime - kvp.Value > PROP_TIMEOUT)
            .Select(kvp => kvp.Key)
            .ToList();

        foreach (var prop in expiredProps) {
            _propLastSeenTime.Remove(prop);
        }

        // Update prop count
        var newPropCount = _propLastSeenTime.Count.ToString();
        if (propCount != newPropCount) {
            propCount = newPropCount;
            BroadcastDataInput(nameof(propCount));
        }

        // Update detected props list
        if (_propLastSeenTime.Count == 0) {
            if (detectedProps != "None") {
                detectedProps = "None";
                BroadcastDataInput(nameof(detectedProps));
            }
        } else {
            var newDetectedProps = string.Join(", ", _propLastSeenTime.Keys.OrderBy(name => name));

            if (detectedProps != newDetectedProps) {
                detectedProps = newDetectedProps;
                BroadcastDataInput(nameof(detectedProps));
            }
        }
    }

    /// <summary>
    /// Null or empty names are skipped; a repeated name just refreshes its timestamp.
    /// </summary>
    private void TrackActor(string actorName) {
        if (!string.IsNullOrEmpty(actorName)) {
            _actorLastSeenTime[actorName] = Time.time;
        }
    }

    private void TrackProp(string propName) {
        if (!string.IsNullOrEmpty(propName)) {
            _propLastSeenTime[propName] = Time.time;
        }
    }
    #endregion

    #region Public API

    /// <summary>
    /// Get list of currently detected active actor names
    /// </summary>
    public List<string> GetDetectedActorNames() {
        // Returns a new list, so callers can change it without affecting tracking; it holds the
        // names left after the last expiry pass.
        return _actorLastSeenTime.Keys.ToList();
    }

    /// <summary>
    /// Get list of currently detected active prop names
    /// </summary>
    public List<string> GetDetectedPropNames() {
        return _propLastSeenTime.Keys.ToList();
    }

    /// <summary>
    /// Creates the address's set on first use and returns false when the same delegate is already
    /// registered there. Delegates built from the same instance method compare equal, which is how
    /// RemoveHandler in OnDestroy finds the ones added in OnCreate.
    /// </summary>
    public bool AddHandler(string address, OscMessageHandler action) {
        if (!handlers.TryGetValue(address, out var set)) {
            set = new HashSet<OscMessageHandler>();
            handlers[address] = set;
        }

        return set.Add(action);
    }

    /// <summary>
    /// Returns false for an unknown address or an unregistered delegate; removing the last handler
    /// drops the address key, so the wildcard loop in DispatchMessage no longer visits it.
    /// </summary>
    public bool RemoveHandler(string address, OscMessageHandler action) {
        if (!handlers.TryGetValue(address, out var set)) {
            return false;
        }

        var removed = set.Remove(action);

        if (removed && set.Count == 0) {
            handlers.Remove(address);
        }

        return removed;
    }
    #endregion

    #region Dispatching

    /// <summary>
    /// Recurses into bundles, including nested ones, so every contained message is dispatched in
    /// order; other packet types are ignored.
    /// </summary>
    private void DispatchPacket(OscPacket packet) {
        switch (packet) {
            case OscBundle bundle:
                for (var i = 0; i < bundle.Count; i++) {
                    DispatchPacket(bundle[i]);
                }

                break;

            case OscMessage message:
                DispatchMessage(message);
                break;
        }
    }

    /// <summary>
    /// Parses the address once and caches the result, but only for the first 100 distinct
    /// addresses; later ones are parsed on every message yet still dispatched. An address whose
    /// parse throws ArgumentException is dropped.
    /// </summary>
    private void DispatchMessage(OscMessage message) {
        var addr = message.Address;

        // Use cached OscAddress to avoid repeated parsing
        if (!addressCache.TryGetValue(addr, out var address)) {
            try {
                address = new OscAddress(addr);
                // Limit cache size to prevent memory growth
                if (addressCache.Count < 100) {
                    addressCache[addr] = address;
                }
            } catch (ArgumentException) {
                return;
            }
        }

        // Direct literal match uses O(1) HashSet lookup
        if (address.IsLiteral) {
            // A literal address needs an exact key match in handlers, so a handler registered
            // under a pattern key is not reached this way.
            if (handlers.TryGetValue(addr, out var set)) {
                foreach (var h in set) {
                    // Handlers run while the set is being enumerated, so a handler must not add or
                    // remove handlers for this same address during the call.
                    h(message);
                }
            }

            return;
        }

        // Wildcard pattern - iterate all handlers (slower path, rarely used)
        foreach (var kvp in handlers) {
            // The incoming address is the pattern here, and each registered key is tested against
            // it.
            if (address.Match(kvp.Key)) {
                foreach (var h in kvp.Value) {
                    h(message);
                }
            }
        }
    }
    #endregion

    #region Blueprint

    /// <summary>
    /// Builds and adds a graph that applies the stream to a character each update: bone rotations,
    /// then positions, then the transform offset. Bone weights switch between maximum and minimum
    /// by the stream's initialized flag. Disabling the graph or changing character resets overrides
    /// on the previous character. Each call adds another graph with the same name.
    /// </summary>
    [Trigger]
    [Section("CALRIREN_PLUGIN_OSC_TEMPLATES")]
    [Label("CALRIREN_PLUGIN_CREATE_AVATAR_TEMPLATE")]
    public void CreateCalrirenAvatarTemplate() {
        const string GRAPH_NAME = "CalriRen Avatar Stream";
        var graph = new Graph {
            Name = GRAPH_NAME,
            Enabled = true
        };

        var CalrirenAvatarStreamNode = graph.AddNode<CalrirenAvatarStream>();
        CalrirenAvatarStreamNode.SetDataInput(nameof(CalrirenAvatarStream.oscInputAsset), this);

        var ResetOverrideCharacterBonesNode = graph.AddNode<Warudo.Plugins.Core.Nodes.ResetOverrideCharacterBonesNode>();

        var OnDisableGraphNode = graph.AddNode<OnDisableGraphNode>();
        var OnUpdateNode = graph.AddNode<OnUpdateNode>();
        var OverrideCharacterBonePositionsNode = graph.AddNode<Warudo.Plugins.Core.Nodes.OverrideCharacterBonePositionsNode>();
        var OverrideCharacterBoneRotationsNode = graph.AddNode<Warudo.Plugins.Core.Nodes.OverrideCharacterBoneRotationsNode>();
        var OffsetCharacterTransformNode = graph.AddNode<Warudo.Plugins.Core.Nodes.OffsetCharacterTransformNode>();

        var MaximumCharacterBoneWeightsNode = graph.AddNode<Warudo.Plugins.Core.Nodes.MaximumCharacterBoneWeightsNode>();
        var MinimumCharacterBoneWeightsNode = graph.AddNode<Warudo.Plugins.Core.Nodes.MinimumCharacterBoneWeightsNode>();
        var SwitchFloatListNode = graph.AddNode<Warudo.Plugins.Core.Nodes.SwitchFloatListNode>();

        // Maximum weights feed the true branch and minimum weights the false branch, so
        // GetIsInitialized selects which weights apply.
        graph.AddDataConnection(MaximumCharacterBoneWeightsNode, "Output", SwitchFloatListNode, nameof(SwitchFloatListNode.IfTrue));
        graph.AddDataConnection(MinimumCharacterBoneWeightsNode, "Output", SwitchFloatListNode, nameof(SwitchFloatListNode.IfFalse));

        graph.AddDataConnection(SwitchFloatListNode, "Output", OverrideCharacterBonePositionsNode, nameof(OverrideCharacterBonePositionsNode.BonePositionWeights));
        graph.AddDataConnection(SwitchFloatListNode, "Output", OverrideCharacterBoneRotationsNode, nameof(OverrideCharacterBoneRotationsNode.BoneRotationWeights));

        graph.AddDataConnection(CalrirenAvatarStreamNode, nameof(CalrirenAvatarStream.GetTargetCharacter), OverrideCharacterBonePositionsNode, nameof(OverrideCharacterBonePositionsNode.Character));
        graph.AddDataConnection(CalrirenAvatarStreamNode, nameof(CalrirenAvatarStream.GetTargetCharacter), OverrideCharacterBoneRotationsNode, nameof(OverrideCharacterBoneRotationsNode.Character));
        graph.AddDataConnection(CalrirenAvatarStreamNode, nameof(CalrirenAvatarStream.GetTargetCharacter), OffsetCharacterTransformNode, nameof(OffsetCharacterTransformNode.Character));
        // The reset node targets the previous character, so the character being left loses its
        // overrides.
        graph.AddDataConnection(CalrirenAvatarStreamNode, nameof(CalrirenAvatarStream.GetPreviousCharacter), ResetOverrideCharacterBonesNode, nameof(ResetOverrideCharacterBonesNode.Character));

        graph.AddDataConnection(CalrirenAvatarStreamNode, nameof(CalrirenAvatarStream.TargetBonePositions), OverrideCharacterBonePositionsNode, nameof(OverrideCharacterBonePositionsNode.BoneLocalPositions));
        graph.AddDataConnection(CalrirenAvatarStreamNode, nameof(CalrirenAvatarStream.TargetBoneRotations), OverrideCharacterBoneRotationsNode, nameof(OverrideCharacterBoneRotationsNode.BoneLocalRotations));
        graph.AddDataConnection(CalrirenAvatarStreamNode, nameof(CalrirenAvatarStream.GetIsInitialized), SwitchFloatListNode, nameof(SwitchFloatListNode.Condition));

        graph.AddFlowConnection(OnDisableGraphNode, "Exit", ResetOverrideCharacterBonesNode, "Enter");
        graph.AddFlowConnection(OnUpdateNode, "Exit", OverrideCharacterBoneRotationsNode, "Enter");
        graph.AddFlowConnection(OverrideCharacterBoneRotationsNode, "Exit", OverrideCharacterBonePositionsNode, "Enter");
        graph.AddFlowConnection(OverrideCharacterBonePositionsNode, "Exit", OffsetCharacterTransformNode, "Enter");

        graph.AddFlowConnection(
            CalrirenAvatarStreamNode,
            nameof(CalrirenAvatarStream.onCharacterChanged),
            ResetOverrideCharacterBonesNode,
            "Enter"
        );

        // Adds the graph to the opened scene, shows a confirmation, then broadcasts the updated
        // scene.
        Context.OpenedScene.AddGraph(graph);
        Context.Service.PromptMessage("CALRIREN_PLUGIN_BLUEPRINT_CREATED_TITLE", "CALRIREN_PLUGIN_BLUEPRINT_CREATED_MESSAGE");
        Context.Service.BroadcastOpenedScene();
    }

    /// <summary>
    /// Builds a graph that, each update, sets an asset's position and then its rotation from the
    /// prop stream. The stream's linkedAvatarScale is fed by a GetActorScaleNode bound to this
    /// asset.
    /// </summary>
    [Trigger]
    [Label("CALRIREN_PLUGIN_CREATE_PROP_TEMPLATE")]
    public void CreateCalrirenPropTemplate() {
        const string GRAPH_NAME = "CalriRen Prop Stream";
        var graph = new Graph {
            Name = GRAPH_NAME,
            Enabled = true
        };

        var CalrirenPropStream = graph.AddNode<CalriRenPropStream>();
        CalrirenPropStream.SetDataInput(nameof(CalrirenPropStream.oscInputAsset), this);

        var OnUpdateNode = graph.AddNode<OnUpdateNode>();
        var SetAssetPositionNode = graph.AddNode<Warudo.Plugins.Core.Nodes.SetAssetPositionNode>();
        var SetAssetRotationNode = graph.AddNode<Warudo.Plugins.Core.Nodes.SetAssetRotationNode>();
        var GetActorScaleNode = graph.AddNode<GetActorScaleNode>();
        GetActorScaleNode.SetDataInput(nameof(GetActorScaleNode.oscInputAsset), this);

        // モーションキャプチャデータをプロップアセットへ接続
        graph.AddDataConnection(CalrirenPropStream, nameof(CalrirenPropStream.GetPropPosition), SetAssetPositionNode, nameof(SetAssetPositionNode.Position));
        graph.AddDataConnection(CalrirenPropStream, nameof(CalrirenPropStream.GetPropRotation), SetAssetRotationNode, nameof(SetAssetRotationNode.Rotation));
        graph.AddDataConnection(GetActorScaleNode, nameof(GetActorScaleNode.GetActorScale), CalrirenPropStream, nameof(CalrirenPropStream.linkedAvatarScale));
        graph.AddDataConnection(CalrirenPropStream, nameof(CalrirenPropStream.GetAsset), SetAssetPositionNode, nameof(SetAssetPositionNode.Asset));
        graph.AddDataConnection(CalrirenPropStream, nameof(CalrirenPropStream.GetAsset), SetAssetRotationNode, nameof(SetAssetRotationNode.Asset));

        // ノードをつなぐ
        graph.AddFlowConnection(OnUpdateNode, "Exit", SetAssetPositionNode, nameof(SetAssetPositionNode.Enter));
        graph.AddFlowConnection(SetAssetPositionNode, "Exit", SetAssetRotationNode, nameof(SetAssetRotationNode.Enter));

        // Both nodes get DOTween's Ease.Unset as their transition easing.
        SetAssetPositionNode.TransitionEasing = Ease.Unset;
        SetAssetRotationNode.TransitionEasing = Ease.Unset;

        Context.OpenedScene.AddGraph(graph);
        Context.Service.PromptMessage("CALRIREN_PLUGIN_PROP_BLUEPRINT_CREATED_TITLE", "CALRIREN_PLUGIN_PROP_BLUEPRINT_CREATED_MESSAGE");
        Context.Service.BroadcastOpenedScene();
    }
    #endregion
}
