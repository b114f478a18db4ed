/*
 * Pairs one gamepad button with one keyboard key and turns both into display names. It looks the
 * names up in the shared dictionaries in Configurations.Default.
 */
using System.Linq;
using PriviFen.Engine;

namespace PriviFen.App
{
	public class GamepadKeyboardMapping
	{
		public OEGamepadButtons Button
		{
			get;
			set;
		}
		
		public OEKeyboardKeys KeyboardKey
		{
			get;
			set;
		}

		/// <summary>
		/// A new array is built on each read, in the dictionary's order.
		/// </summary>
		public string[] AvailableKeys
		{
			get
			{
				return Configurations.Default.CustomizableKeyboardKeyNames.Values.ToArray();
			}
		}

		public string ButtonName
		{
			get
			{
				if (Configurations.Default.CustomizableGamepadButtonNames.ContainsKey(Button))
					return Configurations.Default.CustomizableGamepadButtonNames[Button];

				// A button that has no entry in the dictionary shows as an empty name.
				return string.Empty;
			}
		}

		public string KeyboardKeyName
		{
			get
			{
				if (Configurations.Default.CustomizableKeyboardKeyNames.ContainsKey(KeyboardKey))
					return Configurations.Default.CustomizableKeyboardKeyNames[KeyboardKey];

				return string.Empty;
			}
			set
			{
				// This searches the dictionary by display name. If no name matches, KeyboardKey
				// stays the same. If two keys share a name, the last match wins.
				foreach (var item in Configurations.Default.CustomizableKeyboardKeyNames)
				{
					if (value == item.Value)
						KeyboardKey = item.Key;				
				}
			}
		}
	}
}
