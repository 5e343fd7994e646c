/*
 * Drives a humanoid proxy skeleton from streamed motion packets and exposes the resulting bone
 * rotations and positions as node outputs for a target character. When the character input
 * changes, Init resets all per-character state, restores the character's rest pose, records each
 * bone's rotation relative to the root, and builds a proxy hierarchy with a generated humanoid
 * Avatar from the rest-pose bone positions. InitOSC subscribes ReciveDataEvent to the OSC input.
 * Each packet records its actor for the autocomplete list; when it matches the selected actor and
 * Init has completed, the hip position is scaled by leg-length ratios, bone rotations are applied
 * to the proxy (redistributing rotations of bones the proxy lacks), and the output arrays are
 * filled. OnUpdate reinitialises when the character's source changes and keeps the proxy root
 * aligned with the character's transform plus the streamed root offset.
 */
#pragma warning disable
using UnityEngine;
using CalriRen.Core;
using Warudo.Core.Attributes;
using Warudo.Core.Data;
using Warudo.Core.Graphs;
using Warudo.Plugins.Core.Assets.Character;
using Warudo.Plugins.Core.Assets;
using Cysharp.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;

/// <summary>
/// Registers the class as a graph node; the title and category are localisation keys rather than
/// display text.
/// </summary>
[NodeType(Id = "calriren.plugin.avatar.stream", Title = "CALRIREN_PLUGIN_AVATAR_STREAM_TITLE", Category = "CALRIREN_PLUGIN_CATEGORY_MOTION_CAPTURE")]
public class CalrirenAvatarStream : Node
{
    /// <summary>
    /// Container created with each node instance. The proxy avatar object is parented under it, and
    /// OnDestroy destroys it.
    /// </summary>
    private GameObject calrirenAvatarStream = new GameObject("CalrirenAvatarStream");

    /// <summary>
    /// Selects which stream of the chosen actor is followed. Animation makes GetInternalActorName
    /// append "_Ani" to the actor name; Live uses the name unchanged.
    /// </summary>
    public enum MotionDataType
    {
        Live,
        Animation
    }

    /// <summary>
    /// Chooses how RestoreOriginalTPose resets the character before its rest rotations and bone
    /// positions are captured.
    /// </summary>
    public enum TPoseInitMode
    {
        OriginalSkeleton, // Restore original skeleton T-pose
        AnimatorDefault   // Animator default T-pose initialization
    }

    /// <summary>
    /// Actor names seen in incoming packets, as sent (including any "_Ani" suffix). It is kept in
    /// step with _actorLastSeenTime, and both drop a name together when it times out.
    /// </summary>
    private HashSet<string> _availableActors = new HashSet<string>();
    /// <summary>
    /// Time.time of the last packet per actor, read by CleanupInactiveActors.
    /// </summary>
    private Dictionary<string, float> _actorLastSeenTime = new Dictionary<string, float>();
    /// <summary>
    /// An actor is listed only while its last packet is at most this many seconds old.
    /// </summary>
    private const float ACTOR_TIMEOUT_SECONDS = 5f;

    [DataInput]
    [Label("CALRIREN_PLUGIN_ACTOR_NAME")]
    [AutoComplete(nameof(GetAvailableActors), false, "Select Actor")]
    public string actorName = "";

    [DataInput]
    [Label("CALRIREN_PLUGIN_CHARACTER")]
    public CharacterAsset targetCharacter;

    [DataInput]
    [Label("CALRIREN_PLUGIN_OSC_INPUT")]
    public OscInputAsset oscInputAsset;

    [DataInput]
    [Label("CALRIREN_PLUGIN_USE_HIP_CORRECTION")]
    public bool useHipCorrection = true;

    [DataInput]
    [Label("CALRIREN_PLUGIN_DATA_TYPE")]
    public MotionDataType dataType;

    [DataInput]
    [Label("CALRIREN_PLUGIN_TPOSE_MODE")]
    public TPoseInitMode tPoseMode = TPoseInitMode.OriginalSkeleton;


    [DataInput]
    [Label("CALRIREN_PLUGIN_PRESERVE_ACTOR_DISTANCES")]
    public bool useRealWorldXZ = false;

    [DataInput]
    [Label("CALRIREN_PLUGIN_GROUND_HEIGHT")]
    public float groundHeight = 0f;

    /// <summary>
    /// Re-entrancy guard for OnActorNameChanged while it rewrites actorName and dataType itself.
    /// </summary>
    private bool _isUpdatingActorName = false;
    /// <summary>
    /// Marker appended to autocomplete values: one ZWSP means a Live actor, two mean an Animation
    /// actor. OnActorNameChanged strips the markers and sets dataType from their count.
    /// </summary>
    private const char ZWSP = '\u200B';

    [DataInput]
    [Label("CALRIREN_PLUGIN_GROUND_CLEARANCE")]
    [FloatSlider(0.0f, 0.3f, 0.01f)]
    public float groundClearance = 0.1f;

    [HideInInspector]
    public Animator _proxyAvatarAnimator;

    /// <summary>
    /// Both output arrays are indexed by the HumanBodyBones value. An entry never written keeps its
    /// default: a Quaternion with all components zero, not identity, and a zero vector.
    /// </summary>
    public Quaternion[] boneRotations = new Quaternion[(int)HumanBodyBones.LastBone];
    public Vector3[] bonePositions = new Vector3[(int)HumanBodyBones.LastBone];

    /// <summary>
    /// Each bone's world rotation relative to the character root at rest pose, captured in
    /// InitializeTargetBoneRotations and multiplied into the outputs in
    /// SetBoneRotationsAndPositions.
    /// </summary>
    public Dictionary<HumanBodyBones, Quaternion> _initialBoneRotations = new Dictionary<HumanBodyBones, Quaternion>();
    /// <summary>
    /// Latest streamed rotation per bone in BoneList order. Entries persist across packets, so a
    /// shorter packet leaves the tail bones at their earlier values until Init clears the
    /// dictionary.
    /// </summary>
    private Dictionary<HumanBodyBones, Quaternion> _originalBoneRotations = new Dictionary<HumanBodyBones, Quaternion>();
    private string _targetActorName = "Actor_0";

    // Hip ratios
    private float hipXRatio = 1f;
    /// <summary>
    /// Set by RecalculateHeightRatioWithLegData. Y scales streamed hip height by the upper-leg
    /// ratio; X and Z use the total-leg ratio unless useRealWorldXZ bypasses them.
    /// </summary>
    private float hipYRatio = 1f;
    private float hipZRatio = 1f;

    /// <summary>
    /// One proxy Transform per humanoid bone that the target character has, keyed by bone type.
    /// </summary>
    private Dictionary<HumanBodyBones, Transform> _proxyBones = new Dictionary<HumanBodyBones, Transform>();
    GameObject _proxyAvatarObject;

    /// <summary>
    /// Rest-pose bone positions in the character root's local space, used to place the proxy bones.
    /// </summary>
    private Dictionary<HumanBodyBones, Vector3> _tPosePositions = new Dictionary<HumanBodyBones, Vector3>();
    /// <summary>
    /// Compared every OnUpdate against targetCharacter.Source to detect that the character model
    /// was swapped.
    /// </summary>
    private string _previousCharacterSource;

    [FlowOutput]
    [Label("CALRIREN_PLUGIN_ON_CHARACTER_CHANGED")]
    public Continuation onCharacterChanged;

    // Performance optimization: cache transform references
    private Dictionary<string, Transform> _boneCache = new Dictionary<string, Transform>();

    // Performance optimization variables
    private byte[] _motionData = new byte[0];
    /// <summary>
    /// Root offset from the last matching packet, added to the character position when placing the
    /// proxy root.
    /// </summary>
    private Vector3 _rootPosition = Vector3.zero;
    /// <summary>
    /// Last values pushed to the proxy root, so SyncWithTargetAnimator writes the proxy transform
    /// only when something changed.
    /// </summary>
    private Quaternion _cachedTargetRotation = Quaternion.identity;
    private Vector3 _cachedTargetScale = Vector3.one;
    private Vector3 _cachedTargetPosition = Vector3.zero;

    [DataOutput]
    [Label("CALRIREN_PLUGIN_CHARACTER")]
    public CharacterAsset GetTargetCharacter() => targetCharacter;

    [DataOutput]
    [Label("CALRIREN_PLUGIN_PREVIOUS_CHARACTER")]
    public CharacterAsset GetPreviousCharacter() => previousCharacter;
    /// <summary>
    /// Extra hip height from MotionCalculator, added only when useHipCorrection is on. It is
    /// recomputed once after each leg-length change, or after Init.
    /// </summary>
    private float _hipHeightOffset = 0f;
    private bool _hipOffsetCalculated = false;
    /// <summary>
    /// Set at the end of Init, after onCharacterChanged has fired, so flows run by that output
    /// still read the previous character here.
    /// </summary>
    public CharacterAsset previousCharacter;

    public float CurrentHipXRatio => hipXRatio;
    public float CurrentHipYRatio => hipYRatio;
    public float CurrentHipZRatio => hipZRatio;
    public Animator targetAvatarAnimator;

    [DataOutput]
    [Label("CALRIREN_PLUGIN_TARGET_BONE_ROTATIONS")]
    public Quaternion[] TargetBoneRotations()
    {
        return boneRotations;
    }

    [DataOutput]
    [Label("CALRIREN_PLUGIN_TARGET_BONE_POSITIONS")]
    public Vector3[] TargetBonePositions()
    {
        return bonePositions;
    }

    [DataOutput]
    [Label("CALRIREN_PLUGIN_IS_INITIALIZED")]
    public bool GetIsInitialized()
    {
        return _isInitialized;
    }

    /// <summary>
    /// Lists the live actors for the actor-name dropdown. Timed-out actors are pruned first, and
    /// the list is sorted by name. Each value carries ZWSP markers instead of the "_Ani" suffix.
    /// For example, "Actor_0_Ani" becomes label "Actor_0 (Animation)" with value "Actor_0" plus two
    /// ZWSP, and "Actor_0" becomes label "Actor_0 (Live)" with value "Actor_0" plus one ZWSP.
    /// </summary>
    public UniTask<AutoCompleteList> GetAvailableActors()
    {
        CleanupInactiveActors();
        if (_availableActors.Count == 0)
        {
            return UniTask.FromResult(AutoCompleteList.Message("No actors detected. Please start CalriRen streaming."));
        }
        var sortedList = _availableActors.OrderBy(name => name);
        var autoCompleteList = sortedList.Select(internalName => new AutoCompleteEntry()
        {
            label = GetDisplayName(internalName),
            value = internalName.EndsWith("_Ani")
                ? internalName.Substring(0, internalName.Length - "_Ani".Length) + new string(ZWSP, 2)
                : internalName + ZWSP
        }).ToAutoCompleteList();

        return UniTask.FromResult(autoCompleteList);
    }

    /// <summary>
    /// Only the "_Ani" suffix is recognised; any other name is labelled Live. Null or empty is
    /// returned unchanged.
    /// </summary>
    private string GetDisplayName(string internalName)
    {
        if (string.IsNullOrEmpty(internalName)) return internalName;

        if (internalName.EndsWith("_Ani"))
        {
            return internalName.Substring(0, internalName.Length - "_Ani".Length) + " (Animation)";
        }
        else
        {
            return internalName + " (Live)";
        }
    }

    /// <summary>
    /// Removal happens in a second pass over a copied key list because the dictionary cannot be
    /// changed while it is being enumerated. Example: an actor last seen at 10.0 s is dropped at
    /// 15.5 s (5.5 &gt; 5) but still kept at exactly 15.0 s.
    /// </summary>
    private void CleanupInactiveActors()
    {
        float currentTime = Time.time;
        var timeoutActors = _actorLastSeenTime
            .Where(kvp => currentTime - kvp.Value > ACTOR_TIMEOUT_SECONDS)
            .Select(kvp => kvp.Key)
            .ToList();

        foreach (var actor in timeoutActors)
        {
            _availableActors.Remove(actor);
            _actorLastSeenTime.Remove(actor);
        }
    }

    /// <summary>
    /// Called for every packet, whether or not the node is initialised, so the dropdown fills
    /// before a character is assigned. A repeated name only refreshes its timestamp.
    /// </summary>
    private void UpdateAvailableActors(string receivedActorName)
    {
        if (string.IsNullOrEmpty(receivedActorName)) return;

        _availableActors.Add(receivedActorName);
        _actorLastSeenTime[receivedActorName] = Time.time;
    }

    /// <summary>
    /// Rebuilds the packet's actor name from the user-facing name and dataType; this is what
    /// incoming packets are matched against. An empty actorName returns "", which never matches
    /// because empty names are ignored when packets register actors.
    /// </summary>
    private string GetInternalActorName()
    {
        if (string.IsNullOrEmpty(actorName)) return "";

        return dataType == MotionDataType.Animation
            ? actorName + "_Ani"
            : actorName;
    }

    /// <summary>
    /// Changing the OSC input re-subscribes, changing the character rebuilds the proxy, and
    /// changing the actor name decodes the dropdown markers.
    /// </summary>
    protected override void OnCreate()
    {
        Watch(nameof(oscInputAsset), InitOSC);
        Watch(nameof(targetCharacter), Init);
        Watch(nameof(actorName), OnActorNameChanged);
    }

    /// <summary>
    /// Counts ZWSP characters only at the end of the name. A typed name without markers leaves
    /// dataType as it is.
    /// </summary>
    void OnActorNameChanged()
    {
        if (_isUpdatingActorName) return;

        int zwspCount = 0;
        // Stops at the first character that is not ZWSP, so markers inside the name are not
        // counted.
        for (int i = actorName.Length - 1; i >= 0 && actorName[i] == ZWSP; i--)
        {
            zwspCount++;
        }

        if (zwspCount > 0)
        {
            _isUpdatingActorName = true;

            // 除去
            actorName = actorName.TrimEnd(ZWSP);

            // DataTypeを自動設定
            dataType = zwspCount >= 2 ? MotionDataType.Animation : MotionDataType.Live;

            // Both edited fields are broadcast so the editor shows the cleaned name and the
            // inferred data type.
            BroadcastDataInput(nameof(actorName));
            BroadcastDataInput(nameof(dataType));

            _isUpdatingActorName = false;
        }
    }

    /// <summary>
    /// Detaches from the currently assigned OSC input and destroys the proxy avatar together with
    /// its container.
    /// </summary>
    protected override void OnDestroy()
    {
        if (oscInputAsset != null)
        {
            oscInputAsset.onDataReceived -= ReciveDataEvent;
        }

        if (_proxyAvatarAnimator != null)
        {
            Destroy(_proxyAvatarAnimator.gameObject);
        }
        Destroy(calrirenAvatarStream);
    }

    bool _isInitialized = false;
    bool _hasReceivedMotionData = false;
    float _externalHeightOffset = 0f;

    private float _previousUpperLegLength = 0f;
    private float _previousLowerLegLength = 0f;
    private float _previousHipToUpperLegLength = 0f;

    private float _upperLegLength = 0f;
    private float _lowerLegLength = 0f;
    private float _hipToUpperLegLength = 0f;

    // Bone cache initialization flag
    private bool _boneCacheInitialized = false;
    /// <summary>
    /// Resets every per-character cache and ratio first, so a failed or partial rebuild never mixes
    /// data from the previous character; _isInitialized stays false until the end, and packets are
    /// ignored meanwhile. Order matters after that: the rest pose must be restored before
    /// root-relative rotations and bone positions are read, because both sample the current pose.
    /// The proxy is built from those positions before onCharacterChanged fires.
    /// </summary>
    public void Init()
    {
        _isInitialized = false;
        _hasReceivedMotionData = false;
        _boneCacheInitialized = false;

        _boneCache = new Dictionary<string, Transform>();
        _hipHeightOffset = 0f;
        _hipOffsetCalculated = false;

        hipXRatio = 1f;
        hipYRatio = 1f;
        hipZRatio = 1f;

        _previousUpperLegLength = 0f;
        _previousLowerLegLength = 0f;
        _previousHipToUpperLegLength = 0f;

        _upperLegLength = 0f;
        _lowerLegLength = 0f;
        _hipToUpperLegLength = 0f;

        _rootPosition = Vector3.zero;
        _externalHeightOffset = 0f;

        _cachedTargetRotation = Quaternion.identity;
        _cachedTargetScale = Vector3.one;
        _cachedTargetPosition = Vector3.zero;
        _initialBoneRotations.Clear();
        _originalBoneRotations.Clear();
        _proxyBones.Clear();
        _tPosePositions.Clear();

        // Leaves the node uninitialised; packets are still used for actor discovery only.
        if (targetCharacter == null)
        {
            Debug.LogError("Target character is not assigned.");
            return;
        }

        targetAvatarAnimator = targetCharacter.Animator;

        _previousCharacterSource = targetCharacter.Source;

        InitializeBoneCache();
        RestoreOriginalTPose();

        InitializeTargetBoneRotations();

        CreateProxyBoneHierarchy();
        InvokeFlow(nameof(onCharacterChanged), false);

        previousCharacter = targetCharacter;
        _isInitialized = true;
    }

    // The asset subscribed to, so that changing or reassigning the input detaches it first.
    OscInputAsset _subscribedOscInput;

    /// <summary>
    /// Keeps a separate reference to the subscribed asset because, when this watcher runs,
    /// oscInputAsset already holds the new value, and the handler must be removed from the old one.
    /// </summary>
    public void InitOSC()
    {
        if (_subscribedOscInput != null)
        {
            _subscribedOscInput.onDataReceived -= ReciveDataEvent;
        }
        _subscribedOscInput = oscInputAsset;
        if (oscInputAsset != null)
        {
            oscInputAsset.onDataReceived += ReciveDataEvent;
        }
    }

    /// <summary>
    /// A change of the character's Source triggers a full rebuild, but only once an earlier Init
    /// has succeeded. The stored source is updated first so the change is handled once.
    /// </summary>
    public override void OnUpdate()
    {
        if (targetCharacter != null)
        {
            var currentSource = targetCharacter.Source;
            if (_previousCharacterSource != currentSource)
            {
                _previousCharacterSource = currentSource;

                if (_isInitialized)
                {
                    Init();
                }
            }
        }

        SyncWithTargetAnimator();
    }

    /// <summary>
    /// Builds a name-to-Transform lookup under the character root. FindBoneTransformCached also
    /// calls it lazily if Init has not done so.
    /// </summary>
    private void InitializeBoneCache()
    {
        if (targetAvatarAnimator == null) return;

        _boneCache = BoneUtility.CreateBoneCache(targetAvatarAnimator.transform);
        _boneCacheInitialized = true;
    }

    private Transform FindBoneTransformCached(string boneName)
    {
        if (string.IsNullOrEmpty(boneName) || targetAvatarAnimator == null) return null;

        if (!_boneCacheInitialized)
        {
            InitializeBoneCache();
        }

        return BoneUtility.FindBoneWithCache(targetAvatarAnimator.transform, boneName, _boneCache);
    }



    #region TPose Init
    /// <summary>
    /// Stores inverse(rootRotation) × boneRotation per bone, that is, the bone's world rotation
    /// expressed in the root's frame, so later outputs do not depend on where the character is
    /// turned.
    /// </summary>
    void InitializeTargetBoneRotations()
    {
        if (targetAvatarAnimator == null) return;

        Quaternion rootRotation = targetAvatarAnimator.transform.rotation;

        foreach (HumanBodyBones humanBone in BoneUtility.BoneList)
        {
            Transform boneTransform = targetAvatarAnimator.GetBoneTransform(humanBone);
            if (boneTransform != null)
            {
                Quaternion relativeRotation = Quaternion.Inverse(rootRotation) * boneTransform.rotation;
                _initialBoneRotations[humanBone] = relativeRotation;
            }
        }
    }

    void RestoreOriginalTPose()
    {
        switch (tPoseMode)
        {
            case TPoseInitMode.OriginalSkeleton:
                RestoreSkeletonTPose();
                break;
            case TPoseInitMode.AnimatorDefault:
                RestoreAnimatorDefaultTPose();
                break;
        }
    }

    /// <summary>
    /// Writes each skeleton entry of the character's humanoid Avatar back onto the matching
    /// Transform by name, resetting local rotation, position and scale. Names not found under the
    /// character are skipped.
    /// </summary>
    void RestoreSkeletonTPose()
    {
        if (targetAvatarAnimator == null || targetAvatarAnimator.avatar == null) return;

        var skeleton = targetAvatarAnimator.avatar.humanDescription.skeleton;

        foreach (var skeletonBone in skeleton)
        {
            Transform boneTransform = FindBoneTransformCached(skeletonBone.name);
            if (boneTransform != null)
            {
                boneTransform.localRotation = skeletonBone.rotation;
                boneTransform.localPosition = skeletonBone.position;
                boneTransform.localScale = skeletonBone.scale;
            }
        }
    }

    /// <summary>
    /// If WriteDefaultValues throws, the error is logged and the skeleton-based reset runs instead,
    /// so a rest pose is still applied.
    /// </summary>
    void RestoreAnimatorDefaultTPose()
    {
        if (targetAvatarAnimator == null) return;

        try
        {
            targetAvatarAnimator.WriteDefaultValues();
        }
        catch (System.Exception ex)
        {
            Debug.LogError("Animator default T-Pose initialization failed: " + ex.Message);
            RestoreSkeletonTPose();
        }
    }

    /// <summary>
    /// Rotation and scale follow the character's main transform exactly. Position adds the streamed
    /// root offset and is written only when it moves by more than 1 cm, since a squared distance of
    /// 0.0001 equals 0.01 m.
    /// </summary>
    private void SyncWithTargetAnimator()
    {
        if (targetAvatarAnimator == null || targetCharacter == null) return;

        Transform targetTransform = targetCharacter.MainTransform;
        Transform proxyTransform = _proxyAvatarAnimator.transform;

        if (_cachedTargetRotation != targetTransform.rotation)
        {
            _cachedTargetRotation = targetTransform.rotation;
            proxyTransform.rotation = _cachedTargetRotation;
        }

        if (_cachedTargetScale != targetTransform.localScale)
        {
            _cachedTargetScale = targetTransform.localScale;
            proxyTransform.localScale = _cachedTargetScale;
        }

        Vector3 newTargetPosition = targetTransform.position + _rootPosition;
        if (Vector3.SqrMagnitude(_cachedTargetPosition - newTargetPosition) > 0.0001f)
        {
            _cachedTargetPosition = newTargetPosition;
            proxyTransform.position = _cachedTargetPosition;
        }
    }
    #endregion

    /// <summary>
    /// Ratios compare the proxy's legs, as measured by MotionCalculator, with the streamed
    /// performer's legs. Example: proxy upper 0.4 and lower 0.4, streamed upper 0.5 and lower 0.5,
    /// gives X = Z = 0.8 / 1.0 = 0.8 and Y = 0.4 / 0.5 = 0.8.
    /// </summary>
    private void RecalculateHeightRatioWithLegData(float upperLegLength, float lowerLegLength)
    {
        if (_proxyAvatarAnimator == null) return;

        float targetUpperLegLength = MotionCalculator.CalculateUpperLegLength(_proxyAvatarAnimator);
        float targetLowerLegLength = MotionCalculator.CalculateLowerLegLength(_proxyAvatarAnimator);
        float targetTotalLegLength = targetUpperLegLength + targetLowerLegLength;


        float originalTotalLegLength = upperLegLength + lowerLegLength;
        hipXRatio = targetTotalLegLength / originalTotalLegLength;
        hipYRatio = targetUpperLegLength / upperLegLength;
        hipZRatio = targetTotalLegLength / originalTotalLegLength;
    }

    #region SetTransform
    /// <summary>
    /// 受信したモーションデータを処理し、アバターに適用します。
    /// </summary>
    /// <param name="motionData">受信したモーションデータ</param>
    public void ReciveDataEvent(MotionData motionData)
    {
        // Exceptions are logged rather than rethrown, so they do not escape into the OSC asset's
        // event call.
        try
        {
            UpdateAvailableActors(motionData.targetActorName);
            if (!_isInitialized || _proxyAvatarAnimator == null) return;

            // Only an exact match with the internal name is applied. Packets for other actors only
            // refresh the actor list.
            if (GetInternalActorName() == motionData.targetActorName)
            {
                _hasReceivedMotionData = true;

                _motionData = motionData.data;
                _upperLegLength = motionData.upperLegLength;
                _lowerLegLength = motionData.lowerLegLength;
                _hipToUpperLegLength = motionData.hipToUpperLegLength;

                _rootPosition = motionData.rootPosition;
                _externalHeightOffset = motionData.heightOffset;

                // Hip placement and rotations go onto the proxy first; the output arrays are then
                // read back from the posed proxy.
                SetTransform(_motionData, _upperLegLength, _lowerLegLength, _hipToUpperLegLength);

                SetBoneRotationsAndPositions();
            }
        }
        catch (System.Exception e)
        {
            Debug.LogException(e);
        }
    }

    /// <summary>
    /// モーションデータから骨格の回転情報を読み取り、プロキシアバターに適用します。
    /// </summary>
    /// <param name="data">モーションデータのバイト配列</param>
    /// <param name="upperLegLength">上脚の長さ</param>
    /// <param name="lowerLegLength">下脚の長さ</param>
    /// <param name="hipToUpperLegLength">腰から上脚の距離</param>
    public void SetTransform(byte[] data, float upperLegLength, float lowerLegLength, float hipToUpperLegLength)
    {
        if (_proxyAvatarAnimator == null) return;

        // The hip-to-upper-leg length only triggers recalculation and is not used in the ratios.
        // The previous lengths start at zero after Init, so the first matching packet with real
        // lengths always recomputes, and the hip offset is scheduled for recomputation.
        if (!Mathf.Approximately(_previousUpperLegLength, upperLegLength) ||
            !Mathf.Approximately(_previousLowerLegLength, lowerLegLength) ||
            !Mathf.Approximately(_previousHipToUpperLegLength, hipToUpperLegLength))
        {
            RecalculateHeightRatioWithLegData(upperLegLength, lowerLegLength);

            _previousUpperLegLength = upperLegLength;
            _previousLowerLegLength = lowerLegLength;
            _previousHipToUpperLegLength = hipToUpperLegLength;

            _hipOffsetCalculated = false;
        }

        // The packet starts with the hip position; the offset then advances past it to the bone
        // rotations.
        int offset = 0;
        var originalHipPosition = MotionDataParser.ReadHipPosition(data, ref offset);

        // With useRealWorldXZ the horizontal hip movement stays at the performer's scale, so
        // spacing between several streamed actors is kept; height is always ratio-scaled.
        float useHipX = useRealWorldXZ ? 1f : hipXRatio;
        float useHipZ = useRealWorldXZ ? 1f : hipZRatio;

        var scaledHipPosition = new Vector3(
            originalHipPosition.x * useHipX * targetAvatarAnimator.transform.localScale.x,
            originalHipPosition.y * hipYRatio * targetAvatarAnimator.transform.localScale.y,
            originalHipPosition.z * useHipZ * targetAvatarAnimator.transform.localScale.z
        );

        // The hip is placed before rotations are applied and uses the offset from earlier packets.
        // A newly computed hip offset therefore first affects the next packet.
        SetHipsPosition(scaledHipPosition);
        ProcessBoneRotations(data, ref offset);

        // Runs after rotations so MotionCalculator measures the posed proxy. The ground height is
        // read only at that moment; later edits take effect on the next leg-length change or Init.
        if (useHipCorrection && !_hipOffsetCalculated)
        {
            CalculateHipHeightOffset();
            _hipOffsetCalculated = true;
        }

    }

    /// <summary>
    /// Final local hip height = scaled y + streamed height offset, plus hip offset and ground
    /// clearance when correction is on. Example: 0.9 + 0 − 0.05 + 0.1 = 0.95.
    /// </summary>
    void SetHipsPosition(Vector3 scaledHipPosition)
    {
        Transform hipsTransform = _proxyAvatarAnimator.GetBoneTransform(HumanBodyBones.Hips);
        if (hipsTransform == null) return;

        Vector3 finalPosition = scaledHipPosition;
        finalPosition.y += _externalHeightOffset;

        if (useHipCorrection)
        {
            finalPosition.y += _hipHeightOffset;
            finalPosition.y += groundClearance;
        }

        hipsTransform.localPosition = finalPosition;
    }

    void CalculateHipHeightOffset()
    {
        if (!_hasReceivedMotionData) return;

        _hipHeightOffset = MotionCalculator.CalculateHipHeightOffset(_proxyAvatarAnimator, groundHeight);
    }

    /// <summary>
    /// Each read is checked to have 16 bytes left, so a truncated packet fills the dictionary only
    /// for the bones it fully contains, in BoneList order.
    /// </summary>
    void ProcessBoneRotations(byte[] data, ref int offset)
    {
        for (int i = 0; i < BoneUtility.BoneList.Length; i++)
        {
            if (offset + 16 > data.Length) break;

            Quaternion originalRotation = MotionDataParser.ReadBoneRotation(data, ref offset);
            HumanBodyBones boneType = BoneUtility.BoneList[i];
            _originalBoneRotations[boneType] = originalRotation;
        }

        ProcessBoneRotationsWithDistribution();
    }

    /// <summary>
    /// Two passes. The first collects, for each streamed bone the proxy lacks, a share of its
    /// rotation for nearby bones that exist. The second applies each existing bone's own rotation,
    /// pre-multiplied by any share it received. A share only takes effect on a bone that has a
    /// proxy and also has its own streamed rotation.
    /// </summary>
    void ProcessBoneRotationsWithDistribution()
    {
        var tempRotations = new Dictionary<HumanBodyBones, Quaternion>();

        // Distribute rotations for missing bones
        foreach (var kvp in _originalBoneRotations)
        {
            HumanBodyBones boneType = kvp.Key;
            Quaternion originalRotation = kvp.Value;

            if (_proxyAvatarAnimator?.GetBoneTransform(boneType) != null || _proxyBones.ContainsKey(boneType))
                continue;

            var targetBones = GetDistributionTargets(boneType);
            if (targetBones.Count > 0)
            {
                // Splits the angle evenly. Example: Chest missing with Spine and UpperChest
                // present gives each half of the Chest rotation. Several missing bones feeding one
                // target are multiplied together.
                var distributedRotation = Quaternion.Slerp(Quaternion.identity, originalRotation, 1f / targetBones.Count);

                foreach (var targetBone in targetBones)
                {
                    if (!tempRotations.ContainsKey(targetBone))
                        tempRotations[targetBone] = distributedRotation;
                    else
                        tempRotations[targetBone] = tempRotations[targetBone] * distributedRotation;
                }
            }
        }

        // Apply rotations to exist bones
        foreach (var kvp in _originalBoneRotations)
        {
            HumanBodyBones boneType = kvp.Key;
            Quaternion originalRotation = kvp.Value;

            bool hasProxyBone = _proxyAvatarAnimator?.GetBoneTransform(boneType) != null || _proxyBones.ContainsKey(boneType);
            if (hasProxyBone)
            {
                var finalRotation = originalRotation;

                if (tempRotations.ContainsKey(boneType))
                    finalRotation = tempRotations[boneType] * originalRotation;

                SetBoneTransform(boneType, finalRotation);
            }
        }
    }

    /// <summary>
    /// Spine, Chest and UpperChest share rotation with whichever of the other two exist. Other
    /// bones go to their parent when it exists. If nothing qualified, the direct parent is used
    /// even if the proxy lacks it, and the second pass then ignores that share. Bones with no
    /// parent mapping get an empty list, and their rotation is dropped.
    /// </summary>
    List<HumanBodyBones> GetDistributionTargets(HumanBodyBones missingBone)
    {
        var targets = new List<HumanBodyBones>();

        // Special distribution rules for problem bones
        switch (missingBone)
        {
            case HumanBodyBones.Chest:
                if (HasBoneInProxy(HumanBodyBones.Spine))
                    targets.Add(HumanBodyBones.Spine);
                if (HasBoneInProxy(HumanBodyBones.UpperChest))
                {
                    targets.Add(HumanBodyBones.UpperChest);
                }
                break;

            case HumanBodyBones.Spine:
                if (HasBoneInProxy(HumanBodyBones.Chest))
                    targets.Add(HumanBodyBones.Chest);
                if (HasBoneInProxy(HumanBodyBones.UpperChest))
                {
                    targets.Add(HumanBodyBones.UpperChest);
                }
                break;

            case HumanBodyBones.UpperChest:
                if (HasBoneInProxy(HumanBodyBones.Chest))
                    targets.Add(HumanBodyBones.Chest);
                if (HasBoneInProxy(HumanBodyBones.Spine))
                    targets.Add(HumanBodyBones.Spine);
                break;

            default:
                // General distribution rule: distribute to parent bone
                var parentBone = GetParentBone(missingBone);
                if (parentBone != HumanBodyBones.LastBone && HasBoneInProxy(parentBone))
                {
                    targets.Add(parentBone);
                }
                break;
        }

        // Fallback: if no targets found, distribute to direct parent
        if (targets.Count == 0)
        {
            var parentBone = GetParentBone(missingBone);
            if (parentBone != HumanBodyBones.LastBone)
            {
                targets.Add(parentBone);
            }
        }

        return targets;
    }

    /// <summary>
    /// A bone counts as present if the proxy Animator maps it or it was generated in _proxyBones.
    /// </summary>
    bool HasBoneInProxy(HumanBodyBones boneType)
    {
        return _proxyAvatarAnimator?.GetBoneTransform(boneType) != null || _proxyBones.ContainsKey(boneType);
    }

    /// <summary>
    /// The Animator mapping is tried first; the generated bone dictionary is the fallback when the
    /// Avatar did not map that bone.
    /// </summary>
    void SetBoneTransform(HumanBodyBones boneType, Quaternion rotation)
    {
        Transform boneTransform = _proxyAvatarAnimator?.GetBoneTransform(boneType);
        if (boneTransform == null)
        {
            _proxyBones.TryGetValue(boneType, out boneTransform);
        }

        if (boneTransform != null)
        {
            boneTransform.localRotation = rotation;
        }
    }

    /// <summary>
    /// The arrays are indexed by the HumanBodyBones value, and LastBone is their length. Hips are
    /// exported in world space and all other bones in local space. Each rotation is multiplied by
    /// the bone's initial rotation relative to the root. Bones without a proxy or an initial
    /// rotation keep their previous values.
    /// </summary>
    void SetBoneRotationsAndPositions()
    {
        for (int i = 0; i < (int)HumanBodyBones.LastBone; i++)
        {
            HumanBodyBones boneType = (HumanBodyBones)i;
            if (boneType == HumanBodyBones.LastBone) continue;

            if (_proxyBones.TryGetValue(boneType, out Transform boneTransform) && boneTransform != null)
            {
                if (_initialBoneRotations.ContainsKey(boneType))
                {
                    if (boneType == HumanBodyBones.Hips)
                    {
                        boneRotations[i] = boneTransform.rotation * _initialBoneRotations[boneType];
                        bonePositions[i] = boneTransform.position;
                    }
                    else
                    {
                        boneRotations[i] = boneTransform.localRotation * _initialBoneRotations[boneType];
                        bonePositions[i] = boneTransform.localPosition;
                    }
                }
            }

        }
    }

    /// <summary>
    /// Fixed humanoid parent table. LastBone means no parent, which is returned for Hips and any
    /// bone not listed. Neck and both shoulders always map to UpperChest, even on characters
    /// without one.
    /// </summary>
    HumanBodyBones GetParentBone(HumanBodyBones bone)
    {
        switch (bone)
        {
            case HumanBodyBones.LeftUpperLeg: return HumanBodyBones.Hips;
            case HumanBodyBones.LeftLowerLeg: return HumanBodyBones.LeftUpperLeg;
            case HumanBodyBones.LeftFoot: return HumanBodyBones.LeftLowerLeg;
            case HumanBodyBones.LeftToes: return HumanBodyBones.LeftFoot;

            case HumanBodyBones.RightUpperLeg: return HumanBodyBones.Hips;
            case HumanBodyBones.RightLowerLeg: return HumanBodyBones.RightUpperLeg;
            case HumanBodyBones.RightFoot: return HumanBodyBones.RightLowerLeg;
            case HumanBodyBones.RightToes: return HumanBodyBones.RightFoot;

            case HumanBodyBones.Spine: return HumanBodyBones.Hips;
            case HumanBodyBones.Chest: return HumanBodyBones.Spine;
            case HumanBodyBones.UpperChest: return HumanBodyBones.Chest;

            case HumanBodyBones.Neck: return HumanBodyBones.UpperChest;
            case HumanBodyBones.Head: return HumanBodyBones.Neck;
            case HumanBodyBones.Jaw: return HumanBodyBones.Head;

            case HumanBodyBones.LeftShoulder: return HumanBodyBones.UpperChest;
            case HumanBodyBones.LeftUpperArm: return HumanBodyBones.LeftShoulder;
            case HumanBodyBones.LeftLowerArm: return HumanBodyBones.LeftUpperArm;
            case HumanBodyBones.LeftHand: return HumanBodyBones.LeftLowerArm;

            case HumanBodyBones.RightShoulder: return HumanBodyBones.UpperChest;
            case HumanBodyBones.RightUpperArm: return HumanBodyBones.RightShoulder;
            case HumanBodyBones.RightLowerArm: return HumanBodyBones.RightUpperArm;
            case HumanBodyBones.RightHand: return HumanBodyBones.RightLowerArm;

            case HumanBodyBones.LeftThumbProximal: return HumanBodyBones.LeftHand;
            case HumanBodyBones.LeftThumbIntermediate: return HumanBodyBones.LeftThumbProximal;
            case HumanBodyBones.LeftThumbDistal: return HumanBodyBones.LeftThumbIntermediate;

            case HumanBodyBones.LeftIndexProximal: return HumanBodyBones.LeftHand;
            case HumanBodyBones.LeftIndexIntermediate: return HumanBodyBones.LeftIndexProximal;
            case HumanBodyBones.LeftIndexDistal: return HumanBodyBones.LeftIndexIntermediate;

            case HumanBodyBones.LeftMiddleProximal: return HumanBodyBones.LeftHand;
            case HumanBodyBones.LeftMiddleIntermediate: return HumanBodyBones.LeftMiddleProximal;
            case HumanBodyBones.LeftMiddleDistal: return HumanBodyBones.LeftMiddleIntermediate;

            case HumanBodyBones.LeftRingProximal: return HumanBodyBones.LeftHand;
            case HumanBodyBones.LeftRingIntermediate: return HumanBodyBones.LeftRingProximal;
            case HumanBodyBones.LeftRingDistal: return HumanBodyBones.LeftRingIntermediate;

            case HumanBodyBones.LeftLittleProximal: return HumanBodyBones.LeftHand;
            case HumanBodyBones.LeftLittleIntermediate: return HumanBodyBones.LeftLittleProximal;
            case HumanBodyBones.LeftLittleDistal: return HumanBodyBones.LeftLittleIntermediate;

            case HumanBodyBones.RightThumbProximal: return HumanBodyBones.RightHand;
            case HumanBodyBones.RightThumbIntermediate: return HumanBodyBones.RightThumbProximal;
            case HumanBodyBones.RightThumbDistal: return HumanBodyBones.RightThumbIntermediate;

            case HumanBodyBones.RightIndexProximal: return HumanBodyBones.RightHand;
            case HumanBodyBones.RightIndexIntermediate: return HumanBodyBones.RightIndexProximal;
            case HumanBodyBones.RightIndexDistal: return HumanBodyBones.RightIndexIntermediate;

            case HumanBodyBones.RightMiddleProximal: return HumanBodyBones.RightHand;
            case HumanBodyBones.RightMiddleIntermediate: return HumanBodyBones.RightMiddleProximal;
            case HumanBodyBones.RightMiddleDistal: return HumanBodyBones.RightMiddleIntermediate;

            case HumanBodyBones.RightRingProximal: return HumanBodyBones.RightHand;
            case HumanBodyBones.RightRingIntermediate: return HumanBodyBones.RightRingProximal;
            case HumanBodyBones.RightRingDistal: return HumanBodyBones.RightRingIntermediate;

            case HumanBodyBones.RightLittleProximal: return HumanBodyBones.RightHand;
            case HumanBodyBones.RightLittleIntermediate: return HumanBodyBones.RightLittleProximal;
            case HumanBodyBones.RightLittleDistal: return HumanBodyBones.RightLittleIntermediate;

            case HumanBodyBones.LeftEye: return HumanBodyBones.Head;
            case HumanBodyBones.RightEye: return HumanBodyBones.Head;

            default: return HumanBodyBones.LastBone;
        }
    }
    #endregion


    #region Setup ProxyBone
    /// <summary>
    /// アバターのプロキシボーン階層を作成します。
    /// </summary>
    private void CreateProxyBoneHierarchy()
    {
        // Positions must be sampled from the character before the proxy is built from them.
        if (targetAvatarAnimator == null) return;

        ExtractTPosePositions();
        CreateProxyBones();
    }

    /// <summary>
    /// Positions are stored in root-local space via InverseTransformPoint, so the character's
    /// placement, rotation and root scale do not enter the proxy layout. Validation problems are
    /// only logged; building continues with whatever bones were found.
    /// </summary>
    void ExtractTPosePositions()
    {
        int foundBones = 0;
        Transform avatarRoot = targetAvatarAnimator.transform;

        var existingBones = new Dictionary<HumanBodyBones, Transform>();

        foreach (HumanBodyBones humanBone in BoneUtility.BoneList)
        {
            Transform boneTransform = targetAvatarAnimator.GetBoneTransform(humanBone);
            if (boneTransform != null)
            {
                Vector3 relativePos = avatarRoot.InverseTransformPoint(boneTransform.position);
                _tPosePositions[humanBone] = relativePos;
                existingBones[humanBone] = boneTransform;
                foundBones++;
            }
        }

        var (isValid, missingCount) = BoneUtility.ValidateRequiredBones(existingBones);
        if (!isValid)
        {
            Debug.LogError($"{missingCount} required bones missing.");
        }

        if (foundBones < 5)
        {
            Debug.LogError("Too few bones found.");
        }
    }

    /// <summary>
    /// Order matters: bones are created flat, then parented, and only then is the Avatar built,
    /// because it reads each bone's parent-relative transform.
    /// </summary>
    void CreateProxyBones()
    {
        DestroyExistingProxyAvatar();
        CreateProxyAvatarObject();
        GenerateProxyBones();
        SetupBoneHierarchy();
        AssignGeneratedAvatar();
    }

    /// <summary>
    /// Destroy is deferred by Unity, so the old object may exist until the end of the frame while
    /// the new one is created.
    /// </summary>
    void DestroyExistingProxyAvatar()
    {
        if (_proxyAvatarObject != null)
        {
            Destroy(_proxyAvatarObject);
        }
    }

    /// <summary>
    /// The root sits at identity under the container, so rest-pose positions map into it unchanged;
    /// SyncWithTargetAnimator then moves the container's child to follow the character.
    /// </summary>
    void CreateProxyAvatarObject()
    {
        string avatarName = targetAvatarAnimator != null ? "ProxyAvatar_" + targetAvatarAnimator.name : "ProxyAvatar";
        _proxyAvatarObject = new GameObject(avatarName);

        _proxyAvatarObject.transform.parent = calrirenAvatarStream.transform;
        _proxyAvatarObject.transform.localPosition = Vector3.zero;
        _proxyAvatarObject.transform.localRotation = Quaternion.identity;
        _proxyAvatarObject.transform.localScale = Vector3.one;

        _proxyAvatarAnimator = _proxyAvatarObject.AddComponent<Animator>();
    }

    /// <summary>
    /// Bones start as direct children of the root with identity rotation, named "Proxy_" plus the
    /// bone type. Only bones the character has get a proxy bone.
    /// </summary>
    void GenerateProxyBones()
    {
        foreach (HumanBodyBones humanBone in BoneUtility.BoneList)
        {
            if (_tPosePositions.ContainsKey(humanBone))
            {
                GameObject proxyBone = new GameObject($"Proxy_{humanBone}");
                proxyBone.transform.parent = _proxyAvatarObject.transform;

                Vector3 worldPosition = _proxyAvatarObject.transform.TransformPoint(_tPosePositions[humanBone]);
                proxyBone.transform.position = worldPosition;
                proxyBone.transform.rotation = Quaternion.identity;

                _proxyBones[humanBone] = proxyBone.transform;
            }
        }
    }

    /// <summary>
    /// If building fails, the proxy Animator keeps no Avatar, and lookups then fall back to
    /// _proxyBones.
    /// </summary>
    void AssignGeneratedAvatar()
    {
        Avatar proxyAvatar = CreateAvatarFromProxyBones();
        if (proxyAvatar != null && _proxyAvatarAnimator != null)
        {
            _proxyAvatarAnimator.avatar = proxyAvatar;
        }
    }

    void SetupBoneHierarchy()
    {
        BoneUtility.SetupBoneHierarchy(_proxyBones);
    }

    /// <summary>
    /// Returns null when validation or AvatarBuilder fails. The human list pairs each bone type
    /// with its proxy GameObject name, and the skeleton list supplies the rest transforms of the
    /// same objects.
    /// </summary>
    public Avatar CreateAvatarFromProxyBones()
    {
        if (!ValidateProxyBonesForAvatarCreation())
            return null;

        var humanBones = CreateHumanBoneList();
        var skeletonBones = CreateSkeletonBoneList();
        var humanDescription = CreateHumanDescription(humanBones, skeletonBones);

        return BuildAvatar(humanDescription);
    }

    bool ValidateProxyBonesForAvatarCreation()
    {
        if (_proxyBones.Count == 0 || _proxyAvatarObject == null)
        {
            Debug.LogError("Proxy bones not created. Call CreateProxyBoneHierarchy() first.");
            return false;
        }

        var (isValid, missingCount) = BoneUtility.ValidateRequiredBones(_proxyBones);
        if (!isValid)
        {
            Debug.LogError($"{missingCount} required bones missing. Avatar creation aborted.");
            return false;
        }

        return true;
    }

    /// <summary>
    /// The GameObject name is used as boneName so AvatarBuilder can locate each proxy bone under
    /// the root.
    /// </summary>
    List<HumanBone> CreateHumanBoneList()
    {
        var humanBones = new List<HumanBone>();

        foreach (var kvp in _proxyBones)
        {
            HumanBodyBones humanBoneType = kvp.Key;
            Transform proxyTransform = kvp.Value;

            if (proxyTransform != null)
            {
                HumanBone humanBone = new HumanBone();
                humanBone.humanName = humanBoneType.ToString();
                humanBone.boneName = proxyTransform.name;
                humanBone.limit.useDefaultValues = true;

                humanBones.Add(humanBone);
            }
        }

        return humanBones;
    }

    List<SkeletonBone> CreateSkeletonBoneList()
    {
        var skeletonBones = new List<SkeletonBone>();
        AddSkeletonBoneRecursive(_proxyAvatarObject.transform, skeletonBones);
        return skeletonBones;
    }

    HumanDescription CreateHumanDescription(List<HumanBone> humanBones, List<SkeletonBone> skeletonBones)
    {
        // Twist and stretch are Unity's humanoid muscle settings; translation DoF lets the
        // humanoid carry bone translations as well as rotations.
        return new HumanDescription
        {
            human = humanBones.ToArray(),
            skeleton = skeletonBones.ToArray(),

            upperArmTwist = 0.5f,
            lowerArmTwist = 0.5f,
            upperLegTwist = 0.5f,
            lowerLegTwist = 0.5f,
            armStretch = 0.05f,
            legStretch = 0.05f,
            feetSpacing = 0.0f,
            hasTranslationDoF = true
        };
    }

    Avatar BuildAvatar(HumanDescription humanDesc)
    {
        Avatar proxyHumanoidAvatar = AvatarBuilder.BuildHumanAvatar(_proxyAvatarObject, humanDesc);

        if (proxyHumanoidAvatar != null)
        {
            proxyHumanoidAvatar.name = "GeneratedProxyAvatar_" + _proxyAvatarObject.name;
        }
        else
        {
            Debug.LogError("Avatar creation failed.");
        }

        return proxyHumanoidAvatar;
    }

    /// <summary>
    /// Depth-first, parent before children, starting with the proxy root itself, recording each
    /// Transform's current local pose as its rest pose.
    /// </summary>
    void AddSkeletonBoneRecursive(Transform bone, List<SkeletonBone> skeletonBones)
    {
        SkeletonBone skeletonBone = new SkeletonBone();
        skeletonBone.name = bone.name;
        skeletonBone.position = bone.localPosition;
        skeletonBone.rotation = bone.localRotation;
        skeletonBone.scale = bone.localScale;
        skeletonBones.Add(skeletonBone);

        for (int i = 0; i < bone.childCount; i++)
        {
            AddSkeletonBoneRecursive(bone.GetChild(i), skeletonBones);
        }
    }

    #endregion
}
