/*
 * Draws a thrust heatmap over altitude and Mach for an engine design while the editor is loaded.
 * Bind keeps a clone of the design, derives its design constants and calls Invalidate. Update then
 * solves up to 400 grid cells per frame through OffDesign.Solve, storing each cell's thrust and
 * validity. After the last cell, Finish maps thrust to a colour texture and builds the stats text,
 * which DrawWindow and DrawMap show with axis labels and a hover readout. Changing throttle,
 * afterburner, altitude cap or Mach cap calls Invalidate, which restarts the sweep; the static
 * Compute and Stats run a similar sweep synchronously without a window.
 */
using System;
using GaldeRo.Core;
using GaldeRo.KSP;
using UnityEngine;

namespace GaldeRo.UI
{
	public class GaldeRoHeatmapWindow : MonoBehaviour
	{
		/// <summary>
		/// Set by Awake and reused by Open, so later Open calls rebind the existing window instead
		/// of creating another one.
		/// </summary>
		private static GaldeRoHeatmapWindow _instance;
		/// <summary>
		/// Screen-pixel window rectangle; OnGUI clamps x and y every frame so that at least 300 by
		/// 200 pixels stay on screen.
		/// </summary>
		private Rect _rect = new Rect(250f, 80f, 780f, 640f);
		private bool _visible;
		private ModuleGaldeRoEngine _target;
		private EngineDesignData _design;
		private DesignConstants _consts;
		/// <summary>
		/// When true, cells are solved with abFrac 1.0; when false, with 0.0.
		/// </summary>
		private bool _ab = false;
		private float _throttle = 1f;
		/// <summary>
		/// Top of the altitude axis in metres; both axes start at 0 and include their cap as the
		/// last node.
		/// </summary>
		private double _altMax = 25000.0;
		private double _machMax = 2.5;

		/// <summary>
		/// Columns run along Mach and rows along altitude, giving 72 × 56 = 4032 cells.
		/// </summary>
		private const int Nx = 72;

		private const int Ny = 56;

		/// <summary>
		/// Flat row-major buffers indexed by k = row * Nx + col, where row is the altitude index
		/// and col the Mach index.
		/// </summary>
		private double[] _thrust;
		private bool[] _ok;
		private Texture2D _tex;
		/// <summary>
		/// Count of cells solved in the current sweep; reaching Nx * Ny means the map is finished.
		/// </summary>
		private int _done = 0;
		/// <summary>
		/// At 400 cells per frame, 4032 cells take 11 frames: ten full frames and a last one with
		/// 32 cells.
		/// </summary>
		private const int BudgetPerFrame = 400;

		/// <summary>
		/// Colour-scale bounds in newtons, set by Finish.
		/// </summary>
		private double _lo;
		private double _hi;
		private string _note = "";
		private string _stats = "";
		private DateTime _buildStart = DateTime.UtcNow;
		private double _buildMs;

		private double _builtThr = -1.0;

		/// <summary>
		/// The legend reads this value rather than _ab, so it labels the finished map even after
		/// the toggle has moved.
		/// </summary>
		private bool _builtAb;

		private string _builtSig = "";
		/// <summary>
		/// Slider positions kept between GUI passes; -1 means unseeded, and SliderRange seeds them
		/// from the current cap. The altitude slider holds kilometres.
		/// </summary>
		private double _altSlider = -1.0;

		private double _machSlider = -1.0;

		/// <summary>
		/// Ignores a null design, builds the host GameObject only once, then binds and shows the
		/// window.
		/// </summary>
		public static void Open(ModuleGaldeRoEngine target, EngineDesignData design)
		{
			if (design == null)
			{
				return;
			}
			if (_instance == null)
			{
				GameObject gameObject = new GameObject("GaldeRoHeatmap");
				// Keeps the window across scene loads; OnGUI hides it whenever the editor is not
				// loaded.
				UnityEngine.Object.DontDestroyOnLoad(gameObject);
				_instance = gameObject.AddComponent<GaldeRoHeatmapWindow>();
			}
			_instance.Bind(target, design);
			Debug.Log("[GaldeRo] 热力图窗口：打开（油门 " + _instance._throttle.ToString("P0") + "，高度上限 " + (_instance._altMax / 1000.0).ToString("F0") + " km）");
		}

		private void Awake()
		{
			_instance = this;
		}

		/// <summary>
		/// The heat texture is a Unity object that this component creates, so it is destroyed here
		/// together with the window.
		/// </summary>
		private void OnDestroy()
		{
			if (_tex != null)
			{
				Destroy(_tex);
			}
		}

		/// <summary>
		/// Works on a clone of the design. If deriving constants throws, _consts stays null and is
		/// passed to Solve as it is. Afterburner defaults to on whenever the design has an enabled
		/// afterburner.
		/// </summary>
		public void Bind(ModuleGaldeRoEngine target, EngineDesignData design)
		{
			_target = target;
			_design = ((design != null) ? design.Clone() : null);
			_consts = null;
			if (_design != null)
			{
				try
				{
					_consts = OffDesign.DeriveDesignConstants(_design, (target != null) ? target.Install : null);
				}
				catch
				{
					_consts = null;
				}
			}
			_visible = true;
			_ab = (_design != null && _design.Afterburner != null && _design.Afterburner.Enabled);
			Invalidate();
		}

		/// <summary>
		/// Nulling the buffers and zeroing _done makes Update reallocate and restart from cell 0,
		/// and resets the timer used for the build time.
		/// </summary>
		private void Invalidate()
		{
			_buildStart = DateTime.UtcNow;
			_thrust = null;
			_ok = null;
			_done = 0;
			_builtThr = -1.0;
			_stats = "";
			_note = "";
		}

		/// <summary>
		/// Time-sliced sweep. Cell k maps to altitude row k / Nx and Mach column k % Nx, so k = 100
		/// gives row 1, column 28.
		/// </summary>
		private void Update()
		{
			if (!_visible || _design == null)
			{
				return;
			}
			EnsureBuffers();

			// A finished map costs nothing per frame until it is invalidated.
			if (_done >= Nx * Ny)
			{
				return;
			}
			double[] altN = AltNodes();
			double[] machN = MachNodes();
			int end = Math.Min(_done + BudgetPerFrame, Nx * Ny);
			for (int k = _done; k < end; k++)
			{
				int i = k / Nx;
				int j = k % Nx;
				Sample(altN[i], machN[j], k);
			}
			_done = end;
			if (_done >= Nx * Ny)
			{
				Finish();
			}
		}

		private void EnsureBuffers()
		{
			if (_thrust == null)
			{
				_thrust = new double[Nx * Ny];
			}
			if (_ok == null)
			{
				_ok = new bool[Nx * Ny];
			}
		}

		/// <summary>
		/// A cell counts only when the solve returns Ok and more than 1 N of net thrust; otherwise,
		/// including when the solve throws, it is marked invalid with thrust 0, and the sweep
		/// continues.
		/// </summary>
		private void Sample(double alt, double mach, int k)
		{
			try
			{
				double abFrac = (_ab ? 1.0 : 0.0);
				IntakeInstall install = ((_target != null) ? _target.Install : null);
				OffDesignResult r = OffDesign.Solve(_design, alt, mach, _throttle, abFrac, _consts, 24, -1.0, 0.0, 1.0, 0, install, -1.0);
				bool valid = r != null && r.Ok && r.NetThrust > 1.0;
				_ok[k] = valid;
				_thrust[k] = (valid ? r.NetThrust : 0.0);
			}
			catch
			{
				_ok[k] = false;
				_thrust[k] = 0.0;
			}
		}

		/// <summary>
		/// Scans the valid cells for minimum and maximum thrust. Because the comparison is strict,
		/// the first cell that reaches the maximum is the one recorded.
		/// </summary>
		private void Finish()
		{
			double lo = double.MaxValue;
			double hi = double.MinValue;
			int validCount = 0;
			int maxAt = -1;
			for (int k = 0; k < Nx * Ny; k++)
			{
				if (_ok[k])
				{
					validCount++;
					if (_thrust[k] < lo)
					{
						lo = _thrust[k];
					}
					if (_thrust[k] > hi)
					{
						hi = _thrust[k];
						maxAt = k;
					}
				}
			}
			// With no valid cell, an existing texture is painted the invalid colour, but no new
			// texture is created.
			if (validCount == 0)
			{
				_note = Loc.T("这张图一个格都没算出来：设计点不成立或这个油门烧不出推力。", "Not a single cell came out: the design point does not hold, or this throttle makes no thrust.");
				_done = Nx * Ny;
				_lo = 0.0;
				_hi = 0.0;
				if (_tex != null)
				{
					for (int i = 0; i < Ny; i++)
					{
						for (int j = 0; j < Nx; j++)
						{
							_tex.SetPixel(j, i, new Color32(48, 30, 30, byte.MaxValue));
						}
					}
					_tex.Apply();
				}
				_stats = string.Format(Loc.T("有效格 0/{0}：这台设计在这个油门下整片都烧不出推力。", "Valid cells 0/{0}: this design makes no thrust anywhere at this throttle."), Nx * Ny);
				Debug.Log("[GaldeRo] 热力图：" + _stats);
				return;
			}
			// If every valid cell has the same thrust, _hi becomes lo + 1 so the normalisation
			// never divides by zero: lo = hi = 5000 gives _hi = 5001, and every cell maps to t =
			// 0.
			_lo = Math.Max(0.0, lo);
			_hi = ((hi > lo) ? hi : (lo + 1.0));
			if (_tex != null)
			{
				Destroy(_tex);
			}
			// A fresh texture is made on each finish. Point filtering keeps each cell as a sharp
			// block, and texture row i is altitude row i, so altitude 0 sits at the bottom.
			_tex = new Texture2D(Nx, Ny, TextureFormat.RGBA32, false);
			_tex.filterMode = FilterMode.Point;
			_tex.wrapMode = TextureWrapMode.Clamp;
			for (int i = 0; i < Ny; i++)
			{
				for (int j = 0; j < Nx; j++)
				{
					int k = i * Nx + j;
					// For example, with _lo 2000 N and _hi 10000 N, a 6000 N cell gives t = 0.5.
					Color32 c = (_ok[k] ? Heat((_thrust[k] - _lo) / (_hi - _lo)) : new Color32(48, 30, 30, byte.MaxValue));
					_tex.SetPixel(j, i, c);
				}
			}
			_tex.Apply();
			double[] altN = AltNodes();
			double[] machN = MachNodes();
			int mi = maxAt / Nx;
			int mj = maxAt % Nx;
			// Measured from the last Invalidate, so it covers every frame of the sweep, not just
			// the solving time.
			_buildMs = (DateTime.UtcNow - _buildStart).TotalMilliseconds;
			_stats = string.Format(Loc.T("最大 {0:F2} kN（{1:F1} km / Ma {2:F2}）｜有效格 {3}/{4}\n算完用了 {5:F0} ms", "Max {0:F2} kN ({1:F1} km / Ma {2:F2}) | valid cells {3}/{4}\ncomputed in {5:F0} ms"), _thrust[maxAt] / 1000.0, altN[mi] / 1000.0, machN[mj], validCount, Nx * Ny, _buildMs);
			_builtThr = _throttle;
			_builtAb = _ab;
			_builtSig = Sig();
			Debug.Log("[GaldeRo] 热力图：" + _stats);
		}

		/// <summary>
		/// Combines the design signature with the intake install signature; if signing the design
		/// throws, the design part is empty.
		/// </summary>
		private string Sig()
		{
			if (_design == null)
			{
				return "";
			}
			string s = "";
			try
			{
				s = DesignSignature.Of(_design);
			}
			catch
			{
				s = "";
			}
			IntakeInstall install = ((_target != null) ? _target.Install : null);
			if (install != null)
			{
				s = s + "|I" + install.Signature;
			}
			return s;
		}

		/// <summary>
		/// Evenly spaced nodes: with Ny = 56 and a 25000 m cap, the step is 25000 / 55 ≈ 454.5 m.
		/// </summary>
		private double[] AltNodes()
		{
			double[] a = new double[Ny];
			for (int i = 0; i < Ny; i++)
			{
				a[i] = (double)i / (Ny - 1) * _altMax;
			}
			return a;
		}

		/// <summary>
		/// With Nx = 72 and a Mach cap of 2.5, the step is 2.5 / 71 ≈ 0.035.
		/// </summary>
		private double[] MachNodes()
		{
			double[] a = new double[Nx];
			for (int j = 0; j < Nx; j++)
			{
				a[j] = (double)j / (Nx - 1) * _machMax;
			}
			return a;
		}


		/// <summary>
		/// Leaving the editor hides the window, which also stops Update from sweeping.
		/// </summary>
		private void OnGUI()
		{
			if (!_visible || _design == null)
			{
				return;
			}
			if (!HighLogic.LoadedSceneIsEditor)
			{
				_visible = false;
				return;
			}
			GUI.skin = HighLogic.Skin;
			_rect.x = Mathf.Clamp(_rect.x, 0f, Mathf.Max(0f, Screen.width - 300f));
			_rect.y = Mathf.Clamp(_rect.y, 0f, Mathf.Max(0f, Screen.height - 200f));
			_rect = GUILayout.Window(19015, _rect, DrawWindow, Loc.T("GaldeRo · 推力热力图", "GaldeRo - Thrust heatmap"));
		}

		/// <summary>
		/// Each changed control calls Invalidate. Throttle moves of 0.005 or less are ignored, so
		/// small slider motion does not restart the sweep.
		/// </summary>
		private void DrawWindow(int id)
		{
			GUILayout.BeginHorizontal();
			GUILayout.Label(Loc.T("油门", "Thr"), GUILayout.Width(40f));
			float thr = GUILayout.HorizontalSlider(_throttle, 0f, 1f, GUILayout.Width(220f));
			GUILayout.Label(_throttle.ToString("P0"), GUILayout.Width(48f));
			if (Math.Abs(thr - _throttle) > 0.005f)
			{
				_throttle = thr;
				Invalidate();
			}
			// The afterburner toggle appears only for designs with an enabled afterburner.
			if (_design.Afterburner != null && _design.Afterburner.Enabled)
			{
				bool ab = GUILayout.Toggle(_ab, Loc.T("开加力", "Afterburn"), GUILayout.Width(72f));
				if (ab != _ab)
				{
					_ab = ab;
					Invalidate();
				}
			}
			GUILayout.Label(Loc.T("高度上限", "Alt cap"), GUILayout.Width(60f));
			// The slider works in kilometres from 5 to 40, while the cap is stored in metres.
			double alt = SliderRange("alt", _altMax / 1000.0, 5.0, 40.0);
			if (Math.Abs(alt - _altMax / 1000.0) > 1E-06)
			{
				_altMax = alt * 1000.0;
				Invalidate();
			}
			GUILayout.Label((_altMax / 1000.0).ToString("F0") + " km", GUILayout.Width(52f));
			GUILayout.Label(Loc.T("速度上限", "Spd cap"), GUILayout.Width(60f));
			double mach = SliderRange("mach", _machMax, 0.8, 5.0);
			if (Math.Abs(mach - _machMax) > 1E-06)
			{
				_machMax = mach;
				Invalidate();
			}
			GUILayout.Label("Ma " + _machMax.ToString("F1"), GUILayout.Width(54f));
			if (GUILayout.Button(Loc.T("重算", "Redo"), GUILayout.Width(56f)))
			{
				Invalidate();
			}
			GUILayout.FlexibleSpace();
			if (GUILayout.Button(Loc.T("关闭", "Close"), GUILayout.Width(56f)))
			{
				_visible = false;
			}
			GUILayout.EndHorizontal();
			// Until the sweep finishes, only the progress count and a Start button are shown;
			// Start restarts the sweep from cell 0.
			if (_thrust == null || _done < Nx * Ny)
			{
				GUILayout.Label(string.Format(Loc.T("正在算：{0}/{1} 格（每格一次真实解算）", "Computing {0}/{1} cells (one real solve per cell)"), _done, Nx * Ny));
				if (GUILayout.Button(Loc.T("开始算", "Start")))
				{
					Invalidate();
				}
				GUI.DragWindow(new Rect(0f, 0f, _rect.width, 22f));
				return;
			}
			GUILayout.Label(_stats);
			if (!string.IsNullOrEmpty(_note))
			{
				GUILayout.Label(_note);
			}
			DrawMap();
			GUILayout.BeginHorizontal();
			GUILayout.Label(Loc.T("颜色：", "Colour"), GUILayout.Width(42f));
			GUILayout.Label(string.Format(Loc.T("0 kN（蓝）→ {0:F1} kN（红）", "0 kN (blue) -> {0:F1} kN (red)"), _hi / 1000.0));
			GUILayout.FlexibleSpace();
			GUILayout.Label(_builtAb ? Loc.T("加力档", "Afterburner") : Loc.T("干态", "Dry"));
			GUILayout.EndHorizontal();
			GUI.DragWindow(new Rect(0f, 0f, _rect.width, 22f));
		}

		/// <summary>
		/// The "alt" key uses the altitude state, and any other key uses the Mach state. The value
		/// argument only seeds the first call; after that, the stored slider position is returned.
		/// </summary>
		private double SliderRange(string key, double value, double lo, double hi)
		{
			if (key == "alt")
			{
				if (_altSlider < 0.0)
				{
					_altSlider = value;
				}
				_altSlider = GUILayout.HorizontalSlider((float)_altSlider, (float)lo, (float)hi, GUILayout.Width(90f));
				return _altSlider;
			}
			if (_machSlider < 0.0)
			{
				_machSlider = value;
			}
			_machSlider = GUILayout.HorizontalSlider((float)_machSlider, (float)lo, (float)hi, GUILayout.Width(90f));
			return _machSlider;
		}

		/// <summary>
		/// Reserves the map area, leaving 46 px on the left for altitude labels and 22 px below for
		/// Mach labels. The border lines are the heat texture stretched into 1 px strips at 25%
		/// alpha.
		/// </summary>
		private void DrawMap()
		{
			Rect arena = GUILayoutUtility.GetRect(600f, 460f, GUILayout.ExpandWidth(true));
			Rect left = new Rect(arena.x + 46f, arena.y, arena.width - 46f - 8f, arena.height - 22f);
			if (_tex != null)
			{
				GUI.DrawTexture(left, _tex);
			}
			GUI.color = new Color(1f, 1f, 1f, 0.25f);
			GUI.DrawTexture(new Rect(left.x, left.y, left.width, 1f), _tex);
			GUI.DrawTexture(new Rect(left.x, left.yMax, left.width, 1f), _tex);
			GUI.DrawTexture(new Rect(left.x, left.y, 1f, left.height), _tex);
			GUI.DrawTexture(new Rect(left.xMax, left.y, 1f, left.height), _tex);
			GUI.color = Color.white;
			// Six tick labels on each axis, at 0%, 20% and so on up to 100% of the cap.
			for (int i = 0; i <= 5; i++)
			{
				float t = i / 5f;
				float y = left.yMax - t * left.height;
				GUI.Label(new Rect(arena.x, y - 8f, 40f, 18f), string.Format("{0:F0}k", t * _altMax / 1000.0));
			}
			for (int j = 0; j <= 5; j++)
			{
				float t = j / 5f;
				float x = left.x + t * left.width;
				GUI.Label(new Rect(x - 12f, left.yMax + 2f, 44f, 18f), string.Format("{0:F1}", t * _machMax));
			}
			// Maps the mouse to a cell, inverting y because GUI y grows downward while row 0 is
			// altitude 0. The centre of the map gives column 36 and row 28.
			Event e = Event.current;
			if (e != null && left.Contains(e.mousePosition) && _thrust != null)
			{
				int col = Mathf.Clamp((int)((e.mousePosition.x - left.x) / left.width * Nx), 0, Nx - 1);
				int row = Mathf.Clamp((int)((left.yMax - e.mousePosition.y) / left.height * Ny), 0, Ny - 1);
				int k = row * Nx + col;
				double[] altN = AltNodes();
				double[] machN = MachNodes();
				float cx = left.x + (col + 0.5f) / Nx * left.width;
				float cy = left.yMax - (row + 0.5f) / Ny * left.height;
				GUI.color = new Color(1f, 1f, 1f, 0.55f);
				GUI.DrawTexture(new Rect(cx, left.y, 1f, left.height), _tex);
				GUI.DrawTexture(new Rect(left.x, cy, left.width, 1f), _tex);
				GUI.color = Color.white;
				string tip = (_ok[k] ? string.Format(Loc.T("推力 {0:F2} kN\n{1:F1} km / Ma {2:F2}", "Thrust {0:F2} kN\n{1:F1} km / Ma {2:F2}"), _thrust[k] / 1000.0, altN[row] / 1000.0, machN[col]) : string.Format(Loc.T("这一格烧不出推力\n{0:F1} km / Ma {1:F2}", "No thrust in this cell\n{0:F1} km / Ma {1:F2}"), altN[row] / 1000.0, machN[col]));
				float bw = 190f;
				float bh = 40f;
				// The tooltip flips to the left of the cursor if it would cross the right edge,
				// and is held above the bottom edge.
				float bx = e.mousePosition.x + 14f;
				if (bx + bw > left.xMax)
				{
					bx = e.mousePosition.x - bw - 14f;
				}
				float by = Mathf.Min(e.mousePosition.y + 12f, left.yMax - bh - 2f);
				GUI.Box(new Rect(bx, by, bw, bh), "");
				GUI.Label(new Rect(bx + 6f, by + 4f, bw - 12f, bh - 8f), tip);
			}
		}

		/// <summary>
		/// Piecewise-linear ramp in four bands: t = 0 gives blue (0, 0, 200), 0.5 gives green (20,
		/// 220, 80) and 1 gives red (240, 20, 20).
		/// </summary>
		private static Color32 Heat(double t)
		{
			t = Mathf.Clamp01((float)t);
			if (t < 0.25)
			{
				return new Color32((byte)(20.0 * t / 0.25), (byte)(120.0 * t / 0.25), 200, byte.MaxValue);
			}
			if (t < 0.5)
			{
				return new Color32(20, (byte)(120.0 + 100.0 * (t - 0.25) / 0.25), (byte)(200.0 - 120.0 * (t - 0.25) / 0.25), byte.MaxValue);
			}
			if (t < 0.75)
			{
				return new Color32((byte)(20.0 + 220.0 * (t - 0.5) / 0.25), 220, (byte)(80.0 - 80.0 * (t - 0.5) / 0.25), byte.MaxValue);
			}
			return new Color32(240, (byte)(220.0 - 200.0 * (t - 0.75) / 0.25), 20, byte.MaxValue);
		}

		/// <summary>
		/// LoThrust is the smallest valid thrust, or 0 when no cell is valid; MaxAlt and MaxMach
		/// locate the maximum.
		/// </summary>
		public struct StatsResult
		{
			public bool Ok;

			public double MaxThrust;

			public double LoThrust;

			public double MaxAlt;

			public double MaxMach;

			public int Valid;

			public int Total;
		}

		/// <summary>
		/// Synchronous sweep without an intake install. Grids need at least 2 nodes per axis
		/// because node spacing divides by n - 1. If constants cannot be derived, it returns with
		/// only Total set. Cells whose solve throws, is not Ok, or gives net thrust at or below 1 N
		/// are not counted.
		/// </summary>
		public static StatsResult Compute(EngineDesignData d, double throttle, double abFrac, double altMax, double machMax, int nx, int ny, DesignConstants consts = null)
		{
			StatsResult r = default(StatsResult);
			r.Total = nx * ny;
			r.LoThrust = double.MaxValue;
			if (d == null || nx < 2 || ny < 2)
			{
				return r;
			}
			if (consts == null)
			{
				try
				{
					consts = OffDesign.DeriveDesignConstants(d, null);
				}
				catch
				{
					return r;
				}
			}
			int bi = -1;
			int bj = -1;
			for (int i = 0; i < ny; i++)
			{
				double alt = (double)i / (double)(ny - 1) * altMax;
				for (int j = 0; j < nx; j++)
				{
					double mach = (double)j / (double)(nx - 1) * machMax;
					OffDesignResult s;
					try
					{
						s = OffDesign.Solve(d, alt, mach, throttle, abFrac, consts, 40, -1.0, 0.0, 1.0, 0, null, -1.0);
					}
					catch
					{
						continue;
					}
					if (s != null && s.Ok && !(s.NetThrust <= 1.0))
					{
						r.Valid++;
						if (s.NetThrust > r.MaxThrust)
						{
							r.MaxThrust = s.NetThrust;
							bi = i;
							bj = j;
						}
						if (s.NetThrust < r.LoThrust)
						{
							r.LoThrust = s.NetThrust;
						}
					}
				}
			}
			r.Ok = r.Valid > 0;
			if (r.Ok)
			{
				r.MaxAlt = (double)bi / (double)(ny - 1) * altMax;
				r.MaxMach = (double)bj / (double)(nx - 1) * machMax;
			}
			// Replaces the MaxValue sentinel when no cell was valid.
			if (r.LoThrust == double.MaxValue)
			{
				r.LoThrust = 0.0;
			}
			return r;
		}

		/// <summary>
		/// Returns the "Not one cell" text when Compute finds no valid cell; otherwise the maximum,
		/// its location and the valid count.
		/// </summary>
		public static string Stats(EngineDesignData d, double throttle, double abFrac, double altMax, double machMax, int nx, int ny)
		{
			StatsResult r = Compute(d, throttle, abFrac, altMax, machMax, nx, ny);
			if (!r.Ok)
			{
				return Loc.T("一格都没有", "Not one cell");
			}
			return string.Format(Loc.T("最大 {0:F2} kN @ {1:F1} km / Ma {2:F2}｜有效 {3}/{4}", "Max {0:F2} kN @ {1:F1} km / Ma {2:F2} | valid {3}/{4}"), r.MaxThrust / 1000.0, r.MaxAlt / 1000.0, r.MaxMach, r.Valid, r.Total);
		}
	}
}
