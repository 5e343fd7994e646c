/*
 * Sizes and places one of several child objects as a prop shape, picking it by the int value of
 * PropType. Awake hides them all. Calibrate scales and offsets the Cube or Sphere object, using
 * depth as the sphere's diameter, hides every object, then shows the chosen one when showProp is
 * true.
 */
using System.Collections.Generic;
using UnityEngine;

public class SetPropProperty : MonoBehaviour {
    public List<GameObject> ProbObjects = new();
    public PropType propType;

    void Awake() {
        foreach (var f in ProbObjects) {
            f.SetActive(false);
        }
    }

    public bool Calibrate(PropType propType, float width, float height, float depth, bool showProp) {
        this.propType = propType;

        switch (propType) {
            case PropType.Cube:
                ProbObjects[(int)propType].transform.localScale = new Vector3(width, height, depth);
                // Each axis is offset by half the size; width 0.2 gives x = 0.1 − 0.0375 = 0.0625.
                ProbObjects[(int)propType].transform.localPosition = new Vector3(width / 2 - 0.0375f, height / 2 * -1 - 0.02f, depth / 2 - 0.03f);
                break;
            case PropType.Sphere:
                ProbObjects[(int)propType].transform.localScale = new Vector3(depth, depth, depth);
                ProbObjects[(int)propType].transform.localPosition = new Vector3(0, depth / 2 * -1 - 0.02f, 0);
                break;
        }

        foreach (var f in ProbObjects) {
            f.SetActive(false);
        }
        if (showProp) {
            ProbObjects[(int)propType].gameObject.SetActive(showProp);
        }
        return true;
    }
}
