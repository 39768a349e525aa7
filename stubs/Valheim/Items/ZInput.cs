// Stand-in for the game's input layer ZInput (assembly_valheim), driven by the host and tests instead of a device.
// Buttons are plain names: "Attack", "SecondaryAttack", "Block", "Jump", "Use", "Inventory", "JoyAttack", "JoySecondaryAttack",
// "JoyButtonA", "JoyDPadUp/Down", "JoyLStickUp/Down", ... (Player.PlayerAttackInput and the plug-in read "Attack"/"SecondaryAttack").
// Set state between frames with ZInput.SetButton(name, down), SetKey(KeyCode, down), SetMouseButton(index, down), SetPointer(pos),
// SetGamepadActive(bool), Reset(). Held state (GetButton/GetKey) is immediate; a Down/Up edge is reported during the first frame that reads
// input after the change, and only in that frame.
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    private static ZInput s_instance;
    public static ZInput instance => s_instance ??= new ZInput();

    private readonly HashSet<string> m_held = new HashSet<string>();
    private HashSet<string> m_pendingDown = new HashSet<string>(), m_pendingUp = new HashSet<string>();
    private HashSet<string> m_down = new HashSet<string>(), m_up = new HashSet<string>();
    private int m_frame = -1;
    private bool m_gamepad;
    private Vector2 m_pointer;

    public static void SetButton(string name, bool down) => instance.Change(name, down);
    public static void SetKey(KeyCode key, bool down) => instance.Change(KeyName(key), down);
    public static void SetMouseButton(int button, bool down) => instance.Change(MouseName(button), down);
    public static void SetPointer(Vector2 position) => instance.m_pointer = position;
    public static void SetGamepadActive(bool active) => instance.m_gamepad = active;
    // Releases everything (e.g. between tests).
    public static void Reset() => s_instance = new ZInput();

    private void Change(string name, bool down)
    {
        if (down ? !m_held.Add(name) : !m_held.Remove(name)) return;
        (down ? m_pendingDown : m_pendingUp).Add(name);
    }

    // On the first read of a new frame, edges made since the last frame become current and old ones expire.
    private ZInput Sync()
    {
        if (m_frame == Time.frameCount) return this;
        m_frame = Time.frameCount;
        (m_down, m_pendingDown) = (m_pendingDown, new HashSet<string>());
        (m_up, m_pendingUp) = (m_pendingUp, new HashSet<string>());
        return this;
    }

    private static string KeyName(KeyCode key) => "key:" + key;
    private static string MouseName(int button) => "mouse:" + button;

    public static bool GetButton(string name) => instance.Sync().m_held.Contains(name);
    public static bool GetButtonDown(string name) => instance.Sync().m_down.Contains(name);
    public static bool GetButtonUp(string name) => instance.Sync().m_up.Contains(name);
    public static bool GetKey(KeyCode key) => GetButton(KeyName(key));
    public static bool GetKeyDown(KeyCode key) => GetButtonDown(KeyName(key));
    public static bool GetKeyUp(KeyCode key) => GetButtonUp(KeyName(key));
    public static bool GetMouseButton(int button) => GetButton(MouseName(button));
    public static bool GetMouseButtonDown(int button) => GetButtonDown(MouseName(button));
    public static bool GetMouseButtonUp(int button) => GetButtonUp(MouseName(button));

    // Consumes the button's edges for this frame.
    public static void ResetButtonStatus(string name)
    {
        instance.Sync().m_down.Remove(name);
        instance.m_up.Remove(name);
    }

    public static bool IsGamepadActive() => instance.m_gamepad;
    public static bool IsMouseActive() => !instance.m_gamepad;
    public static Vector2 pointerPosition => instance.m_pointer;
}
