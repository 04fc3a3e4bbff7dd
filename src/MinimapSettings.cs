using Newtonsoft.Json;
using UnityEngine;

namespace Uncover
{
	/// <summary>
	/// Player preferences for the minimap, shared by the configuration window and by
	/// <see cref="MinimapWidget"/>. Persisted as a JSON file in the game's user data folder.
	/// </summary>
	public static class MinimapSettings
	{
		public enum MapShape { Square, Round }

		/// <summary>
		/// Where the minimap sits on screen:
		/// <c>BottomRight</c> — bottom-right corner;
		/// <c>TopLeft</c>     — top-left corner;
		/// <c>TopCenter</c>   — top center;
		/// <c>TopRight</c>    — top-right corner.
		/// </summary>
		public enum MapPosition { BottomRight, TopLeft, TopCenter, TopRight }

		// Minimap sizes in pixels, selected by SizeIndex.
		public static readonly int[] SizePresets = { 200, 260, 340 };

		/// <summary>
		/// Extra bottom margin in pixels for <see cref="MapPosition.BottomRight"/>, reserved by other
		/// code along the bottom of the screen. Not persisted.
		/// </summary>
		public static float ExternalBottomReservePx = 0f;

		public static bool Enabled = true;
		// Default view span (world meters across the short axis).
		public static float ViewSpan = 240f;
		// Smallest view span the zoom can reach.
		public const float MinViewSpan = 48f;
		// Hard ceiling regardless of world size.
		public const float AbsoluteMaxViewSpan = 10000f;

		/// <summary>
		/// The largest view span allowed right now — the larger of the loaded world's X and Z extents
		/// (via <c>World.GetWorldExtent()</c>), clamped additionally to <see cref="AbsoluteMaxViewSpan"/>.
		/// Falls back to <see cref="AbsoluteMaxViewSpan"/> when no world is loaded.
		/// </summary>
		public static float MaxViewSpanNow()
		{
			float max = AbsoluteMaxViewSpan;
			World world = GameManager.Instance != null ? GameManager.Instance.World : null;
			if (world != null && world.GetWorldExtent(out Vector3i worldMin, out Vector3i worldMax))
			{
				float worldSpan = Mathf.Max(worldMax.x - worldMin.x, worldMax.z - worldMin.z);
				// A 5% margin past the world's extent, so the whole world fits with a little
				// border. Example: an 8192 m extent gives 8601.6, below the 10000 ceiling.
				max = Mathf.Min(max, worldSpan * 1.05f);
			}
			// Keeps the result at least MinViewSpan, so the Clamp calls in ZoomIn, ZoomOut and
			// Load never get a minimum above their maximum, even for a tiny world.
			return Mathf.Max(MinViewSpan, max);
		}
		public static float Opacity = 1f;
		public const float MinOpacity = 0.2f;
		public const float MaxOpacity = 1f;
		public static int SizeIndex = 1;
		/// <summary>Pixel width/height for the current <see cref="SizeIndex"/>, clamped to a valid preset.</summary>
		public static int SizePixels => SizePresets[Mathf.Clamp(SizeIndex, 0, SizePresets.Length - 1)];
		public static bool Rotate = false;
		public static MapShape Shape = MapShape.Square;
		public static MapPosition Position = MapPosition.BottomRight;
		/// <summary>
		/// Hide the minimap's cardinal-direction compass.
		/// </summary>
		public static bool HideCompass = false;
		/// <summary>
		/// Whether the info readout is placed near the minimap.
		/// </summary>
		public static bool InfoNearMap = false;
		public static KeyCode ZoomInKey  = KeyCode.KeypadPlus;
		public static KeyCode ZoomOutKey = KeyCode.KeypadMinus;

		/// <summary>Whether to draw the numeric coordinate readout at all.</summary>
		public static bool CoordsShow = true;
		/// <summary>
		/// Font size of the coordinate readout. Persisted (<c>coordsFontSize</c> in the save file).
		/// </summary>
		public static int CoordsFontSize = 26;
		public const int MinCoordsFontSize = 12;
		public const int MaxCoordsFontSize = 48;
		/// <summary>
		/// Whether the coordinate readout is drawn inside the minimap.
		/// Persisted (<c>coordsInside</c> in the save file).
		/// </summary>
		public static bool CoordsInside = false;

		/// <summary>Bumped whenever a setting changes so the view can redraw its cache.</summary>
		public static int Version { get; private set; } = 1;

		/// <summary>Marks the settings as changed.</summary>
		public static void Touch() => Version++;

		/// <summary>Zoom in (map magnified) by one step.</summary>
		public static void ZoomIn()  { ViewSpan = Mathf.Clamp(ViewSpan / ZoomStepFactor, MinViewSpan, MaxViewSpanNow()); Touch(); }
		/// <summary>Zoom out (map shrinks) by one step.</summary>
		public static void ZoomOut() { ViewSpan = Mathf.Clamp(ViewSpan * ZoomStepFactor, MinViewSpan, MaxViewSpanNow()); Touch(); }

		/// <summary>
		/// Example from 240: zooming in gives 192, then 153.6; zooming out gives 300. Each step is
		/// clamped to the range MinViewSpan to MaxViewSpanNow().
		/// </summary>
		public const float ZoomStepFactor = 1.25f;

		/// <summary>
		/// Must match the field initializers and the Dto defaults. The reset is saved right away.
		/// </summary>
		public static void ResetDefaults()
		{
			Enabled = true;
			ViewSpan = 240f;
			Opacity = 1f;
			Rotate = false;
			SizeIndex = 1;
			Shape = MapShape.Square;
			Position = MapPosition.BottomRight;
			HideCompass = false;
			InfoNearMap = false;
			ZoomInKey   = KeyCode.KeypadPlus;
			ZoomOutKey  = KeyCode.KeypadMinus;
			CoordsShow = true;
			CoordsFontSize = 26;
			CoordsInside = false;
			Touch();
			Save();
		}

		/// <summary>
		/// Newtonsoft.Json keeps these initializer values for keys missing from the file, so they
		/// act as load defaults. Keep them in step with the static fields and ResetDefaults.
		/// </summary>
		private sealed class Dto
		{
			public bool enabled = true;
			public float viewSpan = 240f;
			public float opacity = 1f;
			public bool rotate;
			public int sizeIndex = 1;
			public int shape;
			public int position;
			public bool hideCompass;
			public bool infoNearMap;
			public int zoomInKey = (int)KeyCode.KeypadPlus;
			public int zoomOutKey = (int)KeyCode.KeypadMinus;
			public bool coordsShow = true;
			public int coordsFontSize = 26;
			public bool coordsInside;
		}

		private static string SettingsPath()
		{
			// Falls back to Unity's persistent data folder when the game reports no data dir.
			string dataDir = GameIO.GetUserGameDataDir();
			if (string.IsNullOrEmpty(dataDir))
				dataDir = Application.persistentDataPath;
			return System.IO.Path.Combine(dataDir, "Uncover.minimap.json");
		}

		public static void Load()
		{
			try
			{
				string path = SettingsPath();
				// With no file, the current values stay and Version is not bumped.
				if (!System.IO.File.Exists(path))
					return;
				Dto dto = JsonConvert.DeserializeObject<Dto>(System.IO.File.ReadAllText(path));
				// A file holding only JSON null deserializes to null.
				if (dto == null)
					return;
				Enabled = dto.enabled;
				// Clamped against the world loaded at this moment. With no world loaded, only the
				// 10000 ceiling applies.
				ViewSpan = Mathf.Clamp(dto.viewSpan, MinViewSpan, MaxViewSpanNow());
				Opacity = Mathf.Clamp(dto.opacity, MinOpacity, MaxOpacity);
				Rotate = dto.rotate;
				SizeIndex = Mathf.Clamp(dto.sizeIndex, 0, SizePresets.Length - 1);
				// Any stored value other than Round's falls back to Square.
				Shape = dto.shape == (int)MapShape.Round ? MapShape.Round : MapShape.Square;
				// The upper bound is the last MapPosition member and must change if members are
				// added.
				Position = (MapPosition)Mathf.Clamp(dto.position, 0, (int)MapPosition.TopRight);
				HideCompass = dto.hideCompass;
				InfoNearMap = dto.infoNearMap;
				// Key codes are cast without checking, so an unknown number is kept as is.
				ZoomInKey = (KeyCode)dto.zoomInKey;
				ZoomOutKey = (KeyCode)dto.zoomOutKey;
				CoordsShow = dto.coordsShow;
				CoordsFontSize = Mathf.Clamp(dto.coordsFontSize, MinCoordsFontSize, MaxCoordsFontSize);
				CoordsInside = dto.coordsInside;
				Touch();
			}
			catch (System.Exception ex)
			{
				// Errors are logged, not thrown. Fields assigned before the failure keep their new
				// values.
				Log.Warning("[Uncover] Failed to load minimap settings: " + ex.Message);
			}
		}

		public static void Save()
		{
			try
			{
				Dto dto = new Dto
				{
					enabled = Enabled,
					viewSpan = ViewSpan,
					opacity = Opacity,
					rotate = Rotate,
					sizeIndex = SizeIndex,
					shape = (int)Shape,
					position = (int)Position,
					hideCompass = HideCompass,
					infoNearMap = InfoNearMap,
					zoomInKey = (int)ZoomInKey,
					zoomOutKey = (int)ZoomOutKey,
					coordsShow = CoordsShow,
					coordsFontSize = CoordsFontSize,
					coordsInside = CoordsInside,
				};
				// Overwrites the whole file. Save does not bump Version.
				System.IO.File.WriteAllText(SettingsPath(), JsonConvert.SerializeObject(dto, Formatting.Indented));
			}
			catch (System.Exception ex)
			{
				Log.Warning("[Uncover] Failed to save minimap settings: " + ex.Message);
			}
		}
	}
}
