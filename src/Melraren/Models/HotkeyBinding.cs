using System;
using System.Collections.Generic;
using System.Windows.Input;

namespace Melraren.Models;

/// <summary>
/// A keyboard combo used as a global hotkey: a required modifier
/// combination plus one main key, e.g. Ctrl+Shift+M.
/// Stored as human-editable text (see TryParse / Format).
/// </summary>
public sealed record HotkeyBinding(bool Ctrl, bool Shift, bool Alt, int VirtualKey, string KeyName)
{
    /// <summary>
    /// Parses "Ctrl+Shift+M" style text (case-insensitive). Returns false on
    /// anything it can't read instead of throwing.
    /// </summary>
    public static bool TryParse(string? text, out HotkeyBinding? binding)
    {
        binding = null;
        if (string.IsNullOrWhiteSpace(text))
            return false;

        bool ctrl = false, shift = false, alt = false;
        Key key = Key.None;

        // Splitting on '+' means the plus key itself can't be bound: "Ctrl++" yields an empty
        // token, which fails TryParseKey and rejects the whole text.
        foreach (string part in text.Split('+'))
        {
            string token = part.Trim();
            if (token.Equals("Ctrl", StringComparison.OrdinalIgnoreCase) ||
                token.Equals("Control", StringComparison.OrdinalIgnoreCase))
            {
                ctrl = true;
            }
            else if (token.Equals("Shift", StringComparison.OrdinalIgnoreCase))
            {
                shift = true;
            }
            else if (token.Equals("Alt", StringComparison.OrdinalIgnoreCase))
            {
                alt = true;
            }
            else if (!TryParseKey(token, out key))
            {
                // Any token that is neither a modifier nor a key rejects the whole text, e.g.
                // "Ctrl+Foo". A second key token overwrites the first, so "Ctrl+A+B" binds B.
                return false;
            }
        }

        // Needs a trigger key, and must use a modifier - a bare letter would
        // swallow normal typing the instant the app started.
        if (key == Key.None || (!ctrl && !shift && !alt))
            return false;

        // KeyName goes through FormatKey, so digits are stored as "5" rather than "D5", which
        // TryParseKey reads back.
        binding = new HotkeyBinding(ctrl, shift, alt, KeyInterop.VirtualKeyFromKey(key), FormatKey(key));
        return true;
    }

    /// <summary>Reads one key token: a single digit maps to D0-D9, anything else by Key name.</summary>
    private static bool TryParseKey(string token, out Key key)
    {
        if (token.Length == 1)
        {
            char c = token[0];
            if (c >= '0' && c <= '9')
            {
                // Relies on D0 through D9 being consecutive values in the Key enum.
                key = Key.D0 + (c - '0'); // "5" -> Key.D5
                return true;
            }
        }

        // Enum.TryParse also accepts numeric text of two or more digits, yielding the Key with
        // that value. Key.None is rejected so it can never be the trigger.
        return Enum.TryParse(token, ignoreCase: true, out key) && key != Key.None;
    }

    /// <summary>"D5" -> "5"; everything else (Key.M -> "M") reads the same either way.</summary>
    public static string FormatKey(Key key) =>
        key >= Key.D0 && key <= Key.D9
            ? ((char)('0' + (key - Key.D0))).ToString()
            : key.ToString();

    /// <summary>Canonical text: "Ctrl+Shift+Alt+M".</summary>
    public static string Format(bool ctrl, bool shift, bool alt, Key key)
    {
        // Capacity 4 covers the three modifiers plus the key.
        List<string> parts = new(4);
        if (ctrl) parts.Add("Ctrl");
        if (shift) parts.Add("Shift");
        if (alt) parts.Add("Alt");
        parts.Add(FormatKey(key));
        return string.Join("+", parts);
    }
}
