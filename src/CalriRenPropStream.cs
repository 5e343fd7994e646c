/*
 * Places a prop prefab in the Warudo scene and moves it with prop data that arrives through an OSC
 * input asset. OnCreate loads and instantiates the prefab, attaches a SetPropProperty component
 * that lists the "Cube" and "Sphere" children, and sets up watchers for the input asset and the
 * show flag. Each PropData whose name matches propName sets the rotation first and then the
 * position, whose offset is turned by that rotation and may be scaled by the linked avatar scale.
 * It then calls Calibrate, and that result decides whether SetPropState may toggle visibility.
 */
using Cysharp.Threading.Tasks;
using UnityEngine;
using Warudo.Core;
using Warudo.Core.Attributes;
using Warudo.Core.Data;
using Warudo.Core.Graphs;
using System.Collections.Generic;
using System.Linq;
using Warudo.Plugins.Core.Assets;
using System;
using Object = UnityEngine.Object;

[NodeType(
    Id = "calriren.plugin.prop.stream",
    Title = "CALRIREN_PLUGIN_PROP_STREAM_TITLE",
    Category = "CALRIREN_PLUGIN_CATEGORY_MOTION_CAPTURE"
)]
public class CalriRenPropStream : Node
{
    [DataInput]
    [Label("CALRIREN_PLUGIN_OSC_INPUT")]
    public OscInputAsset oscInputAsset;
    [DataInput]
    [Label("CALRIREN_PLUGIN_PROP_NAME")]
    [AutoComplete(nameof(GetAvailableProps), false, "Select Prop")]
    public string propName = "";
    [DataInput]
    [Label("CALRIREN_PLUGIN_PROP_ASSET")]
    public GameObjectAsset asset;
    public GameObject propPrefab;


    [DataInput]
    [Label("CALRIREN_PLUGIN_LINKED_AVATAR_STREAM")]
    public Vector3 linkedAvatarScale = Vector3.one;

    [DataInput]
    [Label("CALRIREN_PLUGIN_ENABLE_SCALE_SYNC")]
    public bool enableScaleSync = false;

    [DataInput]
    [Label("CALRIREN_PLUGIN_ENABLE_SHOW_PROP")]
    public bool showProp = false;
    [DataInput]
    [Label("CALRIREN_PLUGIN_PROP_POSITION_OFFSET")]
    public Vector3 positionOffset = Vector3.zero;
    [DataInput]
    [Label("CALRIREN_PLUGIN_PROP_ROTATION_OFFSET")]
    public Vector3 rotationOffset = Vector3.zero;

    /// <summary>
    /// Scene instance created in OnCreate and destroyed in OnDestroy; the position and rotation
    /// outputs read its transform.
    /// </summary>
    GameObject instancedPropObj;
    SetPropProperty setPropProperty;
    /// <summary>
    /// Asset that currently holds ReciveDataEvent, kept apart from oscInputAsset so InitOSC can
    /// still detach from the old asset after the input has changed.
    /// </summary>
    OscInputAsset subscribedOscInput;


    /// <summary>
    /// Result of the latest Calibrate call; while false, SetPropState changes nothing.
    /// </summary>
    bool isCalibrated = false;

    // node dataoutput ----------------------------------------------
    [DataOutput]
    [Label("CALRIREN_PLUGIN_PROP_POSITION")]
    public Vector3 GetPropPosition() => instancedPropObj.transform.position;
    [DataOutput]
    [Label("CALRIREN_PLUGIN_PROP_ROTATION")]
    public Vector3 GetPropRotation() => instancedPropObj.transform.localEulerAngles;
    [DataOutput]
    [Label("CALRIREN_PLUGIN_PROP_ASSET")]
    public GameObjectAsset GetAsset() => asset;
    [DataOutput]
    [Label("CALRIREN_PLUGIN_SET_PROP_PROPERTY")]
    public SetPropProperty GetSetPropProperty() => setPropProperty;

    // node methods  ----------------------------------------------

    public UniTask<AutoCompleteList> GetAvailableProps()
    {
        // With no input or no detected props, a message entry is returned instead of choices;
        // otherwise each detected name serves as both label and value.
        if (oscInputAsset == null)
        {
            return UniTask.FromResult(AutoCompleteList.Message("Please select OSC Input first"));
        }

        List<string> propNames = oscInputAsset.GetDetectedPropNames();
        if (propNames.Count == 0)
        {
            return UniTask.FromResult(AutoCompleteList.Message("No props detected. Please start CalriRen streaming."));
        }

        return UniTask.FromResult(propNames.Select(name => new AutoCompleteEntry()
        {
            label = name,
            value = name
        }).ToAutoCompleteList());
    }
    // startup ----------------------------------------------
    protected override void OnCreate()
    {
        base.OnCreate();

        // init osc port
        Watch(nameof(oscInputAsset), InitOSC, true);
        // instantiate prop prefab object in scene
        propPrefab = Plugin.ModHost.Assets.Load<GameObject>(@"Assets/CalriRenPlugin/PropPrefab.prefab");
        instancedPropObj = Object.Instantiate(propPrefab, Vector3.zero, Quaternion.identity);

        // init setpropproperty script on instantiated ref object
        setPropProperty = instancedPropObj.AddComponent<SetPropProperty>();
        // Add order sets the indices: SetPropState indexes this list by the int value of propType,
        // so 0 picks Cube and 1 picks Sphere.
        setPropProperty.ProbObjects.Add(instancedPropObj.gameObject.transform.Find("Cube").gameObject);
        setPropProperty.ProbObjects.Add(instancedPropObj.gameObject.transform.Find("Sphere").gameObject);

        // variable to detect change showprop node value
        Watch(nameof(showProp), SetPropState, true);
    }
    protected override void OnDestroy()
    {
        if (oscInputAsset != null)
        {
            oscInputAsset.onPropDataReceived -= ReciveDataEvent;
        }
        Object.Destroy(instancedPropObj);
    }

    // datas necessary node run ----------------------------------------------

    public void SetPropState()
    {
        if (isCalibrated)
        {
            // Only the child for the calibrated prop type is shown or hidden.
            setPropProperty.ProbObjects[(int)setPropProperty.propType].gameObject.SetActive(showProp);
        }
    }

    public void InitOSC()
    {
        // Detaching before attaching keeps one handler on one asset when the input is switched.
        if (subscribedOscInput != null)
        {
            subscribedOscInput.onPropDataReceived -= ReciveDataEvent;
            subscribedOscInput = null;
        }
        if (oscInputAsset != null)
        {
            oscInputAsset.onPropDataReceived += ReciveDataEvent;
            subscribedOscInput = oscInputAsset;
        }
    }

    public void ReciveDataEvent(PropData propData)
    {
        try
        {
            // Data for other prop names is ignored, so each node follows one named prop.
            if (propName == propData.propName)
            {
                // transform data
                instancedPropObj.transform.rotation = propData.propRotation * Quaternion.Euler(rotationOffset);
                // The offset is turned by the final rotation; for example, (0,0,1) under a 90° yaw
                // becomes (1,0,0).
                Vector3 pos = propData.propPosition + instancedPropObj.transform.rotation * positionOffset;
                Vector3 scale = propData.propScale;
                if (enableScaleSync)
                {
                    // Scaling covers the whole position, offset included, axis by axis; (1,2,3)
                    // with scale (2,1,1) gives (2,2,3).
                    pos = ApplyAvatarScale(pos);
                }

                instancedPropObj.transform.position = pos;

                isCalibrated = setPropProperty.Calibrate((PropType)propData.propType, scale.x, scale.y, scale.z, showProp);
            }
        }
        catch (Exception ex)
        {
            // The exception is logged and does not pass back to the code that raised the event.
            Debug.LogException(ex);
        }
    }
    private Vector3 ApplyAvatarScale(Vector3 value)
    {
        // An identity scale returns the value unchanged.
        if (linkedAvatarScale == Vector3.one)
        {
            return value;
        }
        return Vector3.Scale(value, linkedAvatarScale);
    }
}
