/*
 * Computes a per-axis scale that maps a motion-capture actor's leg proportions onto a target
 * character's skeleton and exposes it as a node output. Packets arrive through the OSC input's
 * onDataReceived event, which InitOSC subscribes to whenever that input changes. Each packet is
 * filtered by actor name, and the ratios are recomputed into actorScale when its leg lengths
 * change or the character was flagged as changed. The actor picker encodes Live or Animation as
 * trailing zero-width spaces, which OnActorNameChanged strips and turns into dataType, and
 * OnUpdate polls the character's Source to flag recalculation.
 */
using System.Linq;
using Cysharp.Threading.Tasks;
using CalriRen.Core;
using UnityEngine;
using Warudo.Core;
using Warudo.Core.Attributes;
using Warudo.Core.Data;
using Warudo.Core.Graphs;
using Warudo.Plugins.Core.Assets.Character;

[NodeType(
    Id = "calriren.plugin.actor.scale",
    Title = "CALRIREN_PLUGIN_ACTOR_SCALE_TITLE",
    Category = "CALRIREN_PLUGIN_CATEGORY_MOTION_CAPTURE"
)]
public class GetActorScaleNode : Node
{
    [DataInput(18)] [Label("CALRIREN_PLUGIN_OSC_INPUT")]
    public OscInputAsset oscInputAsset;

    [DataInput(26)] [Label("CALRIREN_PLUGIN_ACTOR_NAME")] [AutoComplete("GetAvailableActors", false, "Select Actor")]
    public string actorName = "";

    [DataInput(22)] [Label("CALRIREN_PLUGIN_CHARACTER")]
    public CharacterAsset targetCharacter;

    /// <summary>
    /// Set while OnActorNameChanged rewrites actorName and broadcasts, so a re-entry during that
    /// rewrite returns at once instead of decoding the name again.
    /// </summary>
    private bool _isUpdatingActorName = false;
    // 区切り用の非表示文字（ゼロ幅スペース）
    private const char ZWSP = '\u200B';

    // データタイプ選択（Live/Animation）
    [DataInput(37)] [Label("CALRIREN_PLUGIN_DATA_TYPE")]
    public MotionDataType dataType = MotionDataType.Live;

    public enum MotionDataType
    {
        Live,
        Animation
    }

    [DataOutput(46)] [Label("CALRIREN_PLUGIN_ACTOR_SCALE_NAME")]
    public Vector3 GetActorScale()
    {
        // Stays Vector3.one until a matching packet has been processed.
        return this.actorScale;
    }

    // アクター名一覧を返す（OSCから取得した情報をそのまま返す）
    public UniTask<AutoCompleteList> GetAvailableActors()
    {
        // OscInputAssetが未選択の場合
        if (oscInputAsset == null)
        {
            return UniTask.FromResult(AutoCompleteList.Message("Please select OSC Input first"));
        }

        var names = oscInputAsset.GetDetectedActorNames();

        if (names.Count == 0)
        {
            return UniTask.FromResult(AutoCompleteList.Message("No actors detected. Please start CalriRen streaming."));
        }

        // 辞書順に並び替えて、Warudo用リストに変換
        var autoCompleteEntries = names.OrderBy(name => name)
            .Select(internalName => new AutoCompleteEntry
        {
            label = GetDisplayName(internalName), // 表示名（例: Teacher (Animation)）
            value = internalName.EndsWith("_Ani") 
                ? internalName.Substring(0, internalName.Length - "_Ani".Length) + new string(ZWSP, 2) // タブ文字（Animation）を選んだ時
                : internalName + ZWSP // タブ文字（Live）を選んだ時
        });

        // Each value carries the mode as trailing zero-width spaces: "Teacher_Ani" gets label
        // "Teacher (Animation)" and value "Teacher" plus two ZWSP, while "Teacher" gets "Teacher
        // (Live)" and "Teacher" plus one; OnActorNameChanged decodes these after selection.
        return UniTask.FromResult(autoCompleteEntries.ToAutoCompleteList());
    }

    // 内部名を表示名に変換（例: Teacher_Ani -> Teacher (Animation)）
    private string GetDisplayName(string internalName)
    {
        if (string.IsNullOrEmpty(internalName)) return internalName;
        
        // _Aniサフィックスを"(Animation)"に変換
        if (internalName.EndsWith("_Ani"))
        {
            // Only the trailing suffix is removed, so "A_Ani_Ani" shows as "A_Ani (Animation)".
            return internalName.Substring(0, internalName.Length - "_Ani".Length) + " (Animation)";
        }
        
        // それ以外は"(Live)"を追加
        return internalName + " (Live)";
    }

    // 実際の内部アクター名を取得（Animation/Live切り替え対応）
    private string GetInternalActorName()
    {
        // Animation mode re-adds the suffix the picker removed, so "Teacher" matches packets named
        // "Teacher_Ani".
        if (string.IsNullOrEmpty(actorName)) return "";
        
        // dataTypeに応じて変換
        return dataType == MotionDataType.Animation ? actorName + "_Ani" : actorName;
    }

    protected override void OnCreate()
    {
        base.OnCreate();

        // Re-subscribing on input change keeps the handler on the current input, while a character
        // change only flags recalculation for the next packet.
        this.Watch(nameof(this.oscInputAsset), this.InitOSC);
        this.Watch(nameof(this.targetCharacter), this.ChageState);
        this.Watch(nameof(this.actorName), this.OnActorNameChanged);
    }

    // タブ文字（ZWSP）の数でLive/Animationを判定
    private void OnActorNameChanged()
    {
        if (_isUpdatingActorName) return;

        int zwspCount = 0;
        // Counts only the trailing run of ZWSP; two or more select Animation, one selects Live.
        for (int i = actorName.Length - 1; i >= 0 && actorName[i] == ZWSP; i--)
        {
            zwspCount++;
        }

        // A hand-typed name has no markers, so it stays as typed and dataType keeps its current
        // value.
        if (zwspCount > 0)
        {
            _isUpdatingActorName = true;
            actorName = actorName.TrimEnd(ZWSP);
            dataType = zwspCount >= 2 ? MotionDataType.Animation : MotionDataType.Live;
            BroadcastDataInput(nameof(actorName));
            BroadcastDataInput(nameof(dataType));
            _isUpdatingActorName = false;
        }
    }

    private string _previousCharacterSource = "";

    public override void OnUpdate()
    {
        //対象キャラクターが変わるかどうかを毎フレーム検知する処理
        if (targetCharacter != null)
        {                
            string currentSource = targetCharacter.Source;
                
            // Source is compared rather than the asset reference, so loading a different model
            // into the same asset also flags recalculation.
            if (_previousCharacterSource != currentSource)
            {
                _previousCharacterSource = currentSource;
                
                ChageState();
            }
        }
    }

    protected override void OnDestroy()
    {
        if (oscInputAsset != null)
        {
            oscInputAsset.onDataReceived -= this.ReciveDataEvent;
        }
        base.OnDestroy();
    }

    // The asset subscribed to, so that changing the input detaches the old one.
    private OscInputAsset _subscribedOscInput;

    public void InitOSC()
    {
        if (_subscribedOscInput != null)
        {
            // The old input is detached first so a replaced asset stops calling this node.
            _subscribedOscInput.onDataReceived -= this.ReciveDataEvent;
        }
        _subscribedOscInput = oscInputAsset;
        if (oscInputAsset != null)
        {
            // Removing before adding keeps one registration even if InitOSC runs again for the
            // same asset.
            oscInputAsset.onDataReceived -= this.ReciveDataEvent;
            oscInputAsset.onDataReceived += this.ReciveDataEvent;
        }
    }

    public void ChageState()
    {
        // ターゲットキャラクターが変わった場合はスケールを計算
        this._targetLegLengthChanged = true;
    }

    /// <summary>
    /// Lengths from the last packet that triggered a recalculation; starting at zero makes the
    /// first packet with non-zero lengths trigger one.
    /// </summary>
    private float _previousUpperLegLength = 0f;
    private float _previousLowerLegLength = 0f;
    private float _previousHipToUpperLegLength = 0f;
    private bool _targetLegLengthChanged = false;
    
    // Actor yScale ratio to target animator yScale
    private float xScaleRatio = 1.0f;
    private float yScaleRatio = 1.0f;
    private float zScaleRatio = 1.0f;
    
    public Vector3 actorScale = Vector3.one;
    
    
    public void ReciveDataEvent(MotionData motionData)
    {   
        if (targetCharacter == null || targetCharacter.Animator == null) return;

        // Filter by actor name (comparing internal name)
        if (GetInternalActorName() != motionData.targetActorName) return;
        
        var upperLegLength = motionData.upperLegLength;
        var lowerLegLength = motionData.lowerLegLength;
        var hipToUpperLegLength = motionData.hipToUpperLegLength;

        // Calculate if scale should be recalculated
        if (!Mathf.Approximately(_previousUpperLegLength, upperLegLength) ||
            !Mathf.Approximately(_previousLowerLegLength, lowerLegLength) ||
            !Mathf.Approximately(_previousHipToUpperLegLength, hipToUpperLegLength) ||
            _targetLegLengthChanged)
        {
            // The character flag is cleared only after a recalculation, so a character change
            // takes effect on the next matching packet.
            RecalculateHeightRatioWithLegData(upperLegLength, lowerLegLength, hipToUpperLegLength);
            
            _previousUpperLegLength = upperLegLength;
            _previousLowerLegLength = lowerLegLength;
            _previousHipToUpperLegLength = hipToUpperLegLength;
            
            actorScale = new Vector3(xScaleRatio, yScaleRatio, zScaleRatio);
            _targetLegLengthChanged = false;
        }
    }
    
    private void RecalculateHeightRatioWithLegData(float upperLegLength, float lowerLegLength, float hipToUpperLegLength)
    {
        if (targetCharacter == null || targetCharacter.Animator == null) return;
        
        var animator = targetCharacter.Animator;
        var animatorUpperLegLength = MotionCalculator.CalculateUpperLegLength(animator);
        var animatorLowerLegLength = MotionCalculator.CalculateLowerLegLength(animator);
        var animatorHipToUpperLegLength = MotionCalculator.CalculateHipToUpperLegLength(animator);
        
        // 腰からつま先までの垂直距離を計算
        // 腰から太もも付け根までの垂直距離 + 太ももの長さ + 下腿の長さ
        var animatorBodyLength = animatorHipToUpperLegLength 
                                 + animatorUpperLegLength 
                                 + animatorLowerLegLength; 
        var actorBodyLength = hipToUpperLegLength 
                              + upperLegLength 
                              + lowerLegLength;

        // Example: character segments 0.1, 0.4 and 0.4 sum to 0.9; actor segments 0.1, 0.5 and 0.4
        // sum to 1.0, so x and z become 0.9 while y, from thighs alone, is 0.4 / 0.5 = 0.8. A
        // non-positive actor total leaves the previous ratios in place.
        if (actorBodyLength > 0)
        {
            xScaleRatio = animatorBodyLength / actorBodyLength;
            yScaleRatio = animatorUpperLegLength / upperLegLength;
            zScaleRatio = animatorBodyLength / actorBodyLength;
        }
    }
}
