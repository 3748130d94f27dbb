using HarmonyLib;
using UnityEngine;

namespace TrueFinalAscent;

/// <summary>One mod badge, shown through a customization option of type 50.</summary>
internal sealed class FinalAscentBadge
{
	internal string Key;                  // catalog id, e.g. "cryocataclysm" -> localization key TFA_CRYOCATACLYSM
	internal int Number;                  // achievement slot: ACHIEVEMENTTYPE 7300+n
	internal string Icon;                 // used when there is no Image
	internal string Image;                // embedded picture filename; wins over Icon
	internal bool Popup;
	internal bool Special;
	internal bool Test;                   // a test entry: the badge test run marks only these
	internal float Goal;

	private BadgeData _data;
	private CustomizationOption _window;

	/// <summary>A customization option standing in for the badge, tied to its achievement.</summary>
	internal CustomizationOption Window
	{
		get
		{
			if (_window == null)
			{
				_window = ScriptableObject.CreateInstance<CustomizationOption>();
				_window.name = "FA_BadgeWindow_" + Key;
				// Kept loaded so unused-asset cleanup does not destroy the cached instance.
				_window.hideFlags = HideFlags.DontUnloadUnusedAsset;
				_window.type = (Customization.Type)50;
				_window.texture = Data.icon;
				// The option is shown only with the badge's own achievement.
				_window.requiredAchievement = Type;
			}
			return _window;
		}
	}

	/// <summary>
	/// Slot numbers start at 7300, e.g. Number 4 gives 7304.
	/// </summary>
	internal ACHIEVEMENTTYPE Type => (ACHIEVEMENTTYPE)(7300 + Number);
	/// <summary>
	/// Key "abc" gives "TFA_ABC".
	/// </summary>
	internal string DisplayName => "TFA_" + Key.ToUpperInvariant();

	internal BadgeData Data
	{
		get
		{
			if (_data == null)
			{
				_data = ScriptableObject.CreateInstance<BadgeData>();
				_data.name = "FA_Badge_" + Key;
				_data.hideFlags = HideFlags.DontUnloadUnusedAsset;
				_data.displayName = DisplayName;
				_data.linkedAchievement = Type;
				_data.secret = false;
				_data.visualID = -1;
				// A picture brings its own drawing; no picture means the drawn icon.
				Texture2D picture = Image != null ? FinalAscentBadges.Picture(Image) : null;
				// An image that fails to load falls back to the drawn icon.
				if (picture != null) _data.icon = picture;
				else
				{
					Sprite icon = FinalAscentIcons.Badge(Icon, 1f, 0f);
					_data.icon = icon != null ? icon.texture : null;
				}
			}
			return _data;
		}
	}
}
