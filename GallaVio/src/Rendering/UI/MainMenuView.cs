/*
 * Builds the main menu each frame: it reads keyboard input, lays out a glass side panel with
 * brand, profile, mode tabs, two selector rows and action buttons, and reports what the player
 * chose through flags and settings on the shared UiFrameResult. Displayed values come from the
 * incoming MatchSettings, while every change is written to res.UpdatedSettings through
 * ApplyMenuDelta or a record copy. The only state kept between frames is which selector row has
 * keyboard focus. The update bar is added under the footer only for the four update states that
 * show it.
 */
using System;
using Alvavel.PaperUI;
using Alvavel.PaperUI.LayoutEngine;
using Raylib_cs;
using GallaVio.Core;

namespace GallaVio.Rendering.UI;

/// <summary>
/// Paper UI main menu — dark glass overlay, brand row, mode segmented tabs,
/// AI Level / Points selector rows, Play Match + Online Multiplayer CTAs,
/// Locker / Settings / Quit footer, and the update banner (Available / Downloading / Applying / Failed).
/// </summary>
public sealed class MainMenuView
{
	/// <summary>
	/// Keyboard focus between frames, 0 for AI Level and 1 for Points; clicking a selector row also
	/// moves it there.
	/// </summary>
	int _focusRow;

	public void Build(PaperUiHost host, MatchSettings current, PlayerProfile profile, UpdateSnapshot updateInfo, UiFrameResult res)
	{
		Paper p = host.UI;
		bool updateShown = updateInfo.Status is UpdateStatus.Available or UpdateStatus.Downloading or UpdateStatus.Applying or UpdateStatus.Failed;

		// Keyboard: Up/Down move the focused selector row (0=AI Level, 1=Points);
		// Left/Right adjust the focused row.
		if (Raylib.IsKeyPressed(KeyboardKey.Down) || Raylib.IsKeyPressed(KeyboardKey.S)) _focusRow = (_focusRow + 1) % 2;
		// With only two rows, Up and Down both toggle focus, so they land on the same row.
		if (Raylib.IsKeyPressed(KeyboardKey.Up) || Raylib.IsKeyPressed(KeyboardKey.W)) _focusRow = (_focusRow + 1) % 2;
		int menuDelta = 0;
		if (Raylib.IsKeyPressed(KeyboardKey.Right) || Raylib.IsKeyPressed(KeyboardKey.D)) menuDelta = +1;
		if (Raylib.IsKeyPressed(KeyboardKey.Left) || Raylib.IsKeyPressed(KeyboardKey.A)) menuDelta = -1;
		// Focus row is shifted by one because ApplyMenuDelta numbers rows with 0 as mode, so focus
		// 0 edits difficulty (1) and focus 1 edits points (2).
		if (menuDelta != 0)
			res.UpdatedSettings = ApplyMenuDelta(res.UpdatedSettings, _focusRow + 1, menuDelta);
		// Enter or Space starts the match whichever row has focus.
		if (Raylib.IsKeyPressed(KeyboardKey.Enter) || Raylib.IsKeyPressed(KeyboardKey.Space)) res.StartMatch = true;

		// Left-edge darkening gradient over 44% of the width, fading from alpha 148 to 0 left to
		// right; marked non-interactable and given no children.
		using (p.Box("MainScrim")
			.Width(UnitValue.Percentage(44f)).Height(UnitValue.Percentage(100f))
			.BackgroundLinearGradient(0f, 0f, 1f, 0f,
				PaperStyle.Rgba(6, 12, 22, 148), PaperStyle.Rgba(6, 12, 22, 0))
			.IsNotInteractable().Enter()) { }

		// Estimated panel height, 46 px taller when the update bar is present, used only to centre
		// the dock vertically.
		float panelH = updateShown ? 508f : 462f;

		// Top is max(20, (height − panelH) / 2), so a 720 px window with no banner gives 129 px;
		// Left is max(32, 4.5% of width), 57.6 px at 1280.
		using (p.Column("MainDock")
			.PositionType(PositionType.ParentDirected)
			.Left(UnitValue.Pixels(MathF.Max(32f, p.Width * 0.045f)))
			.Top(UnitValue.Pixels(MathF.Max(20f, (p.Height - panelH) * 0.5f)))
			.Width(364f).Height(UnitValue.Auto)
			.Padding(24, 22)
			.Gap(12f)
			.ApplyGlassPanel(radius: 18f)
			.Enter())
		{
			// Brand logo row ------------------------------------------------
			using (p.Row("BrandRow")
				.Height(UnitValue.Pixels(50))
				.Gap(14)
				.AlignItems(LayoutAlignment.Center)
				.Enter())
			{
				// Without a loaded logo texture the row holds only the stretching text column.
				if (host.LogoTextureObj != null)
				{
					p.Box("LogoImg")
						.Size(UnitValue.Pixels(48))
						.Image(host.LogoTextureObj, default, 0f, default, ImageScaleMode.Fit);
				}

				using (p.Column("BrandText")
					.Width(UnitValue.Stretch(1f)).Height(UnitValue.Auto)
					.Gap(2f)
					.Enter())
				{
					p.Box("Title")
						.Height(UnitValue.Pixels(30))
						.Text("volli", host.FontBold)
						.FontSize(34)
						.TextColor(PaperStyle.TextLight)
						.Alignment(TextAlignment.MiddleLeft);

					p.Box("Sub")
						.Height(UnitValue.Pixels(16))
						.Text($"beach volleyball · v{GameConfig.AppVersion}", host.FontRegular)
						.FontSize(13.5f)
						.TextColor(PaperStyle.TextMuted)
						.Alignment(TextAlignment.MiddleLeft);
				}
			}

			// Profile badge row: username + level, right-aligned coin balance.
			using (p.Row("ProfileRow")
				.Height(UnitValue.Pixels(24))
				.Padding(2, 0)
				.AlignItems(LayoutAlignment.Center)
				.Enter())
			{
				p.Box("NameLv")
					.Width(UnitValue.Stretch(1f))
					.Height(UnitValue.Pixels(24))
					.Text($"{profile.Username} · Lv.{profile.Level}", host.FontBold)
					.FontSize(13.5f)
					.TextColor(PaperStyle.Cyan)
					.Alignment(TextAlignment.MiddleLeft);

				p.Box("Coins")
					.Width(UnitValue.Auto)
					.Height(UnitValue.Pixels(24))
					.Text($"{profile.AeroCoins} Coins", host.FontBold)
					.FontSize(13.5f)
					.TextColor(PaperStyle.Gold)
					.Alignment(TextAlignment.MiddleRight);
			}

			// Mode segmented tabs (1v1 / 2v2 / Cup / Train) ------------------
			string[] modes = { "1v1", "2v2", "Cup", "Train" };
			// The tab index is the GameMode cast to int, so the modes array order must match the
			// enum order.
			PaperStyle.SegmentedTabs(host, "ModeTabs", modes, (int)current.Mode,
				idx => {
					// UpdatedSettings is owned by *this* view for the selector
					// rows — mode tabs read from `current` directly, so we
					// must mutate via the result that app-level state consumes.
					res.UpdatedSettings = res.UpdatedSettings with
					{
						Mode = (GameMode)idx
					};
				},
				height: 36f);

			// Difficulty + points selector rows ------------------------------
			using (p.Column("ConfigRows")
				.Height(UnitValue.Auto)
				.Gap(8f)
				.Enter())
			{
				string[] diffStrings = { "Casual", "Pro", "Ace" };
				// In Tournament mode the AI row shows "Cup" instead of a difficulty; otherwise
				// Difficulty indexes diffStrings and must stay within 0–2.
				string diffVal = current.Mode == GameMode.Tournament ? "Cup" : diffStrings[(int)current.Difficulty];
				PaperStyle.SelectorRow(host, "AiRow", "AI Level", diffVal,
					d => { _focusRow = 0; res.UpdatedSettings = ApplyMenuDelta(res.UpdatedSettings, 1, d); },
					_focusRow == 0);

				string pointsVal = current.Mode switch
				{
					GameMode.Tournament => "Cup Rules",
					GameMode.Practice => "Endless",
					_ => $"{current.PointsToWin} pts"
				};
				// The label reflects the mode, but a change still cycles PointsToWin through
				// ApplyMenuDelta row 2.
				PaperStyle.SelectorRow(host, "PtsRow", "Points", pointsVal,
					d => { _focusRow = 1; res.UpdatedSettings = ApplyMenuDelta(res.UpdatedSettings, 2, d); },
					_focusRow == 1);
			}

			// Hero CTAs -------------------------------------------------------
			string startLabel = current.Mode switch
			{
				GameMode.Tournament => "Enter Beach Cup",
				GameMode.Practice => "Start Training",
				_ => "Play Match"
			};
			PaperStyle.PrimaryButton(host, "PlayBtn", startLabel,
				() => res.StartMatch = true, height: 46f, fontSize: 16.5f,
				drawIcon: PaperStyle.DrawPlayIcon);

			PaperStyle.SecondaryButton(host, "OnlineBtn", "Online Multiplayer",
				() => res.OpenOnlineLobby = true, height: 40f, fontSize: 15f,
				drawIcon: PaperStyle.DrawGlobeIcon);

			// Footer secondary row --------------------------------------------
			using (p.Row("FooterBtns")
				.Height(UnitValue.Pixels(34))
				.Gap(8f).Enter())
			{
				using (p.Box("LockerWrap").Width(UnitValue.Stretch(1f)).Enter())
					PaperStyle.SecondaryButton(host, "LockerBtn", "Locker",
						() => res.OpenLocker = true, height: 34f, fontSize: 14f);
				using (p.Box("SettingsWrap").Width(UnitValue.Stretch(1f)).Enter())
					PaperStyle.SecondaryButton(host, "SettingsBtn", "Settings",
						() => res.OpenSettings = true, height: 34f, fontSize: 14f);
				using (p.Box("QuitWrap").Width(UnitValue.Stretch(1f)).Enter())
					PaperStyle.SecondaryButton(host, "QuitBtn", "Quit",
						() => res.QuitApp = true, height: 34f, fontSize: 14f);
			}

			if (updateShown)
				BuildUpdateBar(host, updateInfo, res);
		}
	}

	/// <summary>
	/// Every state reuses the id "UpdateBtn"; Downloading and Applying get a no-op click, while
	/// Available and Failed both set TriggerUpdate.
	/// </summary>
	private static void BuildUpdateBar(PaperUiHost host, UpdateSnapshot updateInfo, UiFrameResult res)
	{
		switch (updateInfo.Status)
		{
			case UpdateStatus.Available:
				PaperStyle.SecondaryButton(host, "UpdateBtn",
					"Update v" + updateInfo.AvailableVersion + " Ready · Install",
					() => res.TriggerUpdate = true, height: 34f, fontSize: 13.5f);
				break;
			case UpdateStatus.Downloading:
			{
				// Progress is a 0–1 fraction: 0.456 becomes 45.6, rounds to 46, and the clamp
				// keeps the shown value within 0–100.
				int pct = Math.Clamp((int)MathF.Round(updateInfo.Progress * 100f), 0, 100);
				PaperStyle.SecondaryButton(host, "UpdateBtn",
					$"Downloading update · {pct}%",
					() => { }, height: 34f, fontSize: 13.5f);
				break;
			}
			case UpdateStatus.Applying:
				PaperStyle.SecondaryButton(host, "UpdateBtn",
					"Restarting to apply update...",
					() => { }, height: 34f, fontSize: 13.5f);
				break;
			case UpdateStatus.Failed:
			{
				// An empty or blank error message falls back to a generic label, and " · Retry" is
				// appended either way.
				string label = string.IsNullOrWhiteSpace(updateInfo.ErrorMessage)
					? "Update failed" : updateInfo.ErrorMessage!;
				PaperStyle.SecondaryButton(host, "UpdateBtn",
					label + " · Retry",
					() => res.TriggerUpdate = true, height: 34f, fontSize: 13f);
				break;
			}
		}
	}

	/// <summary>
	/// Cycles one menu row by <paramref name="delta"/>: 0 = mode, 1 = AI level,
	/// 2 = points to win (7 / 15 / 25). Other rows return the settings unchanged.
	/// </summary>
	public static MatchSettings ApplyMenuDelta(MatchSettings s, int row, int delta) => row switch
	{
		0 => s with { Mode = (GameMode)(((int)s.Mode + delta + 4) % 4) },
		1 => s with { Difficulty = (Difficulty)(((int)s.Difficulty + delta + 3) % 3) },
		2 => s with { PointsToWin = s.PointsToWin switch
		{
			7  => delta > 0 ? 15 : 25,
			15 => delta > 0 ? 25 : 7,
			_  => delta > 0 ? 7 : 15,
		} },
		_ => s
	};
}
