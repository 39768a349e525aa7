// Stand-in for the game's text and message display (assembly_valheim): Localization and MessageHud, recording shown messages.
using System.Collections.Generic;
using UnityEngine;

public class Localization
{
    private static Localization s_instance;
    public static Localization instance => s_instance ??= new Localization();

    // No translation tables here: $tokens stay as they are.
    public string Localize(string text) => text;
}

public class MessageHud : MonoBehaviour
{
    public enum MessageType { TopLeft = 1, Center = 2 }

    public static MessageHud instance;
    // Every message shown, oldest first, for tests to read.
    public static readonly List<(MessageType Type, string Text)> Shown = new List<(MessageType, string)>();

    private void Awake() => instance = this;

    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        Shown.Add((type, amount > 0 ? text + " x" + amount : text));
        System.Console.WriteLine("[" + type + "] " + text);
    }
}
