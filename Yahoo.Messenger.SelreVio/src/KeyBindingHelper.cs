/*
 * Turns a skin resource key into a keyboard shortcut. The resource text, such as "Ctrl+Shift+S",
 * is split on the skin's delimiter. Modifier words are ORed into a ModifierKeys value. The
 * remaining token can be renamed through a "<token>KeyMapping" resource and is then converted to a
 * Key. Setting the KeyGestureResource attached property on a KeyBinding writes the result into its
 * Key and Modifiers, and GenerateKeyGesture wraps the same result in a KeyGesture.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

using Yahoo.SharedWPF;
using Yahoo.Shared;
using Yahoo.Messenger.SelreVio;

namespace Yahoo.Messenger.SelreVio
{
    public class KeyBindingHelper
    {
        #region KeyGestureResource 

        /// <summary>
        /// The change callback acts only on KeyBinding targets; on other objects the value is
        /// stored with no effect. When the resource is missing or empty the parser returns null and
        /// the binding keeps its current key and modifiers.
        /// </summary>
        public static readonly DependencyProperty KeyGestureResourceProperty =
           DependencyProperty.RegisterAttached(
               "KeyGestureResource", typeof(string), typeof(KeyBindingHelper), new UIPropertyMetadata(null, (DependencyObject obj, DependencyPropertyChangedEventArgs args) =>
               {
                   if (obj is KeyBinding)
                   {
                       KeyBinding binding = obj as KeyBinding;
                       object[] results = DetermineKeyAndModifiers(args.NewValue.ToString());
                       if (results != null)
                       {
                           binding.Key = (Key)results[0];
                           binding.Modifiers = (ModifierKeys)results[1];
                       }
                   }
               }));

        public static string GetKeyGestureResource(DependencyObject obj)
        {
            return (string)obj.GetValue(KeyGestureResourceProperty);
        }

        public static void SetKeyGestureResource(DependencyObject obj, string value)
        {
            obj.SetValue(KeyGestureResourceProperty, value);
        }

        /// <summary>
        /// Falls back to KeyGesture(Key.None) when the resource is missing or empty, so callers
        /// always get a gesture object.
        /// </summary>
        public static KeyGesture GenerateKeyGesture(string ResourceKeyForShortcut)
        {
            object[] result = DetermineKeyAndModifiers(ResourceKeyForShortcut);
            if (result == null)
            {
                return new KeyGesture(Key.None);
            }
            return new KeyGesture((Key)result[0], (ModifierKeys)result[1]);
        }

        /// <summary>
        /// Returns a two-element array {Key, ModifierKeys}, or null when the looked-up shortcut
        /// text is missing or empty. Example: "Ctrl+Shift+S" with delimiter "+" splits into Ctrl,
        /// Shift and S, giving Control|Shift and Key.S.
        /// </summary>
        public static object[] DetermineKeyAndModifiers(string ResourceKeyForShortcut)
        {
            string delimiter = SkinManager.loadStringFromSkinResourceDictionary("ShortcutDelimiter", "+");
            string shortcut = SkinManager.loadStringFromSkinResourceDictionary(ResourceKeyForShortcut, "");

            if (shortcut != null && shortcut.Length > 0)
            {
                // Only the first character of the delimiter resource is used to split.
                string[] bits = shortcut.Split(delimiter.ToCharArray()[0]);

                string keyString = "";
                List<ModifierKeys> modifiers = new List<ModifierKeys>();
                // Word matching ignores case; if several non-modifier tokens appear, the last one
                // becomes the key.
                foreach (string bit in bits)
                {
                    switch (bit.ToLower())
                    {
                        case "ctrl":
                        case "control":
                            modifiers.Add(ModifierKeys.Control);
                            break;

                        case "shift":
                            modifiers.Add(ModifierKeys.Shift);
                            break;

                        case "alt":
                            modifiers.Add(ModifierKeys.Alt);
                            break;

                        case "windows":
                        case "win":
                            modifiers.Add(ModifierKeys.Windows);
                            break;

                        default:
                            keyString = bit;
                            break;
                    }
                }

                Key key = Key.None;

                // When a non-empty "<token>KeyMapping" resource exists, its text replaces the
                // token before conversion.
                string map = SkinManager.loadStringFromSkinResourceDictionary(keyString + "KeyMapping", "");
                if (map != null && map.Length > 0)
                {
                    keyString = map;
                }

                // A name KeyConverter cannot parse makes it throw; the catch turns that into
                // Key.None, so the modifiers are still returned.
                try
                {
                    KeyConverter converter = new KeyConverter();
                    key = (Key)converter.ConvertFromString(keyString);
                }
                catch (Exception)
                {
                    key = Key.None;
                }

                // ORing makes a repeated modifier word harmless, and no modifier words leave
                // ModifierKeys.None.
                ModifierKeys modkeys = ModifierKeys.None;
                foreach (ModifierKeys mod in modifiers)
                {
                    modkeys |= mod;
                }

                return new object[] { key, modkeys };
            }

            return null;
        }
        #endregion
    }
}
