namespace TelviVia.Experience.UITheme
{
	/// <summary>
	/// Prefab-based renderer for the clock HUD element.
	/// </summary>
	public sealed class HudClockPrefabRenderer : HudPrefabRenderer
	{
		public HudClockPrefabRenderer(IHudPrefabSource source, System.Func<UnityEngine.Transform> parent)
			: base("Clock", source, parent)
		{
		}

		internal override HudPrefabAttachment CreateAttachment(HudPrefabBinding binding)
		{
			return new HudClockPrefabAttachment(binding);
		}
	}
}
