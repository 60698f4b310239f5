/*
 * Declares the camcorder's rebindable input actions with their default bindings. Left mouse
 * toggles recording, Q and R zoom out and in, and F flips the camera. T toggles night vision, X
 * ejects the cassette, and C and V focus near and far. The LcInputActions base class reads the
 * attributes that set these bindings.
 */
using LethalCompanyInputUtils.Api;
using UnityEngine.InputSystem;

namespace Operator.Input;

internal sealed class OperatorInputs : LcInputActions
{
    [InputAction("<Mouse>/leftButton", Name = "Toggle Recording")]
    public InputAction ToggleRecording { get; set; }

    [InputAction("<Keyboard>/q", Name = "Zoom Out")]
    public InputAction ZoomOut { get; set; }

    [InputAction("<Keyboard>/r", Name = "Zoom In")]
    public InputAction ZoomIn { get; set; }

    [InputAction("<Keyboard>/f", Name = "Flip Camera")]
    public InputAction FlipCamera { get; set; }

    [InputAction("<Keyboard>/t", Name = "Toggle Night Vision")]
    public InputAction ToggleNightVision { get; set; }

    [InputAction("<Keyboard>/x", Name = "Eject Cassette")]
    public InputAction EjectCassette { get; set; }

    [InputAction("<Keyboard>/c", Name = "Focus Near")]
    public InputAction FocusNear { get; set; }

    [InputAction("<Keyboard>/v", Name = "Focus Far")]
    public InputAction FocusFar { get; set; }
}
