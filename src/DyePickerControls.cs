/*
 * Turns mouse input over a circular colour wheel into hue and saturation, and offers a clamped
 * brightness step. A left press inside the circle claims IMGUI's hot control, each drag then
 * updates the values, and mouse-up or Cancel releases the control.
 */
using UnityEngine;
namespace DyeYourGear; 

// IMGUI owns drag release outside or beyond the picker until the matching mouse-up arrives, so follow the active control.
sealed class DyePickerControls {
  int wheelControl;
  internal bool HandleWheel(Rect rect, bool rotating, ref float hue, ref float saturation) {
    var controlID = GUIUtility.GetControlID(784322, FocusType.Passive, rect);
    var e = Event.current;
    var offset = e.mousePosition - rect.center;
    var radius = rect.width * 0.5f;
    var eventType = e.GetTypeForControl(controlID);
    // A press is ignored when it falls outside the circle, when rotating is true, or when another
    // control is already hot.
    if (eventType == EventType.MouseDown && e.button == 0 && !rotating && GUIUtility.hotControl == 0 && offset.sqrMagnitude <= radius * radius) { GUIUtility.hotControl = wheelControl = controlID; }
    else if (eventType == EventType.MouseUp && GUIUtility.hotControl == controlID) { Cancel(); e.Use(); return false; }
    else if (eventType != EventType.MouseDrag || GUIUtility.hotControl != controlID) return false;
    saturation = Mathf.Clamp01(offset.magnitude / radius);
    // Near the centre the hue is left unchanged because the angle is meaningless there. The y
    // offset is negated because IMGUI y grows downward, so an offset straight up gives a hue of
    // 0.25.
    if (saturation > .001f) hue = Mathf.Repeat(Mathf.Atan2(-offset.y, offset.x) / (Mathf.PI * 2f), 1f);
    e.Use(); return true;
  }
  /// <summary>
  /// Hot control is released only if the wheel still holds it.
  /// </summary>
  internal void Cancel() { if (wheelControl != 0 && GUIUtility.hotControl == wheelControl) GUIUtility.hotControl = 0; wheelControl = 0; }
  internal static float AdjustBrightness(float value, float step) => Mathf.Clamp01(value + step);
}
