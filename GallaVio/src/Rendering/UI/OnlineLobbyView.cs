/*
 * Declares the online lobby modal's element tree each time Build is called, reading the current
 * NetworkSession, PlayerProfile and lobby settings to decide what to show. Controls are given
 * callbacks that run when the user activates them. Those callbacks change the profile or the lobby
 * settings, call session methods such as HostLobby, JoinLobby, RequestSwitchSlot and Stop, or set
 * flags on the UiFrameResult that the caller reads afterwards. The typed join code is the only
 * state kept between calls. BuildSlotCard draws each of the four team slots, and CleanCodeInput
 * normalises anything typed or pasted into the code field.
 */
using Alvavel.PaperUI;
using Alvavel.PaperUI.Events;
using Alvavel.PaperUI.LayoutEngine;
using Alvavel.Quill;
using Alvavel.Vector;
using Raylib_cs;
using GallaVio.Audio;
using GallaVio.Core;
using GallaVio.Networking;
using Color = Alvavel.Vector.Color;

namespace GallaVio.Rendering.UI;

/// <summary>
/// Apart from the join code field, everything this view shows is read from the arguments passed to
/// Build on each call, so one instance can serve across frames and sessions.
/// </summary>
public sealed class OnlineLobbyView
{
    /// <summary>
    /// Holds the code-field text between calls because the TextField is redrawn from this value
    /// each time. Every write goes through CleanCodeInput, so it holds at most eight upper-case
    /// letters or digits.
    /// </summary>
    private string _joinCodeInput = string.Empty;

    /// <summary>
    /// Returns nothing. Start and close requests reach the caller only through res.HostStartMatch
    /// and res.CloseModal, and session changes go straight through the NetworkSession calls in the
    /// callbacks.
    /// </summary>
    public void Build(PaperUiHost host, PlayerProfile profile, NetworkSession net, SoundSynth audio, UiFrameResult res)
    {
        Paper ui = host.UI;

        // A full-size scrim that centres the fixed-size modal on both axes and covers whatever is
        // drawn beneath it.
        using (ui.Box("OnlineBackdrop")
            .Size(UnitValue.Percentage(100), UnitValue.Percentage(100))
            .BackgroundColor(PaperStyle.Scrim)
            .AlignItems(LayoutAlignment.Center)
            .JustifyContent(LayoutJustification.Center)
            .Enter())
        {
            using (PaperStyle.ApplyGlassPanel(ui.Column("OnlineModal")
                .Width(UnitValue.Pixels(710))
                .Height(UnitValue.Pixels(516))
                .Padding(UnitValue.Pixels(26), UnitValue.Pixels(22))
                .Gap(14), 18f, 20f)
                .Enter())
            {
                // Header Title & Friendly Status Message
                using (ui.Row("Header").Height(UnitValue.Pixels(32)).AlignItems(LayoutAlignment.Center).Enter())
                {
                    ui.Box("Title")
                        .Width(UnitValue.Stretch())
                        .Height(UnitValue.Pixels(32))
                        .Text("Online Lobby", host.FontBold)
                        .FontSize(24f)
                        .TextColor(PaperStyle.TextLight)
                        .Alignment(TextAlignment.MiddleLeft);

                    // With no active session the header shows a prompt instead of the session's
                    // status text. Once a session is active, net.StatusText is shown as given.
                    string statusText = net.IsActive ? net.StatusText : "Host a room or enter a 6-character code";
                    // Mint when connected, gold while the session is active but not yet connected,
                    // and muted when there is no session.
                    Color statusColor = net.IsConnected ? PaperStyle.Mint : net.IsActive ? PaperStyle.Gold : PaperStyle.TextMuted;
                    ui.Box("Status")
                        .Width(UnitValue.Auto)
                        .Height(UnitValue.Pixels(24))
                        .Text(statusText, host.FontBold)
                        .FontSize(13.5f)
                        .TextColor(statusColor)
                        .Alignment(TextAlignment.MiddleRight);
                }

                // Settings can be changed offline or by the host. A joined client still sees the
                // three settings buttons, but each click handler returns before changing anything
                // when this is false.
                bool canEdit = !net.IsActive || net.IsHost;

                // Unified configuration row
                using (ui.Row("TopRow").Height(UnitValue.Pixels(36)).Gap(10).AlignItems(LayoutAlignment.Center).Enter())
                {
                    ui.Box("NameLbl")
                        .Width(UnitValue.Pixels(44))
                        .Height(UnitValue.Pixels(36))
                        .Text("Name", host.FontRegular)
                        .FontSize(14f)
                        .TextColor(PaperStyle.TextMuted)
                        .Alignment(TextAlignment.MiddleLeft);

                    // MaxLength limits typing to 14 characters. The stored name is whatever
                    // NetProtocol.SanitizeName returns, and because the field is redrawn from
                    // profile.Username, the user sees the sanitised text on the next frame.
                    var nameSettings = new ElementBuilder.TextInputSettings
                    {
                        Font = host.FontBold,
                        TextColor = PaperStyle.TextLight,
                        Placeholder = "Username...",
                        PlaceholderColor = PaperStyle.TextMuted,
                        MaxLength = 14
                    };

                    ui.Box("NameInput")
                        .Width(UnitValue.Pixels(190))
                        .Height(UnitValue.Pixels(36))
                        .Rounded(9f)
                        .Padding(UnitValue.Pixels(10), UnitValue.Pixels(0))
                        .BackgroundColor(PaperStyle.CardBg)
                        .BorderWidth(1f)
                        .BorderColor(PaperStyle.BorderSoft)
                        .Cursor(PaperCursor.Text)
                        .FontSize(14.5f)
                        .Focused.BorderColor(PaperStyle.Gold).BackgroundColor(PaperStyle.Rgba(255, 255, 255, 22)).End()
                        .TextField(profile.Username, nameSettings, newVal =>
                        {
                            string sanitized = NetProtocol.SanitizeName(newVal);
                            // Saving and notifying the lobby only when the sanitised name actually
                            // differs means an edit that sanitises to the current name causes no
                            // disk write and no network update.
                            if (sanitized != profile.Username)
                            {
                                profile.Username = sanitized;
                                profile.Save();
                                net.UpdateProfileInLobby(profile);
                            }
                        });

                    using (ui.Box("ModeBtn").Width(UnitValue.Stretch()).Enter())
                    {
                        PaperStyle.SecondaryButton(host, "BMode", net.LobbySettings.Mode == GameMode.Team2v2 ? "2v2 Team" : "1v1 Duel", () =>
                        {
                            if (!canEdit) return;
                            // Toggles between the two modes. Any mode other than Team2v2 becomes
                            // Team2v2. A new settings value is built with `with` and assigned back
                            // before the state is broadcast, so peers get the changed value.
                            net.LobbySettings = net.LobbySettings with { Mode = net.LobbySettings.Mode == GameMode.Team2v2 ? GameMode.Duel1v1 : GameMode.Team2v2 };
                            net.BroadcastLobbyState();
                            audio.Play(SoundEvent.UiClick, 0.7f);
                        }, height: 36f, fontSize: 14f);
                    }

                    using (ui.Box("PtsBtn").Width(UnitValue.Stretch(0.85f)).Enter())
                    {
                        PaperStyle.SecondaryButton(host, "BPts", $"{net.LobbySettings.PointsToWin} pts", () =>
                        {
                            if (!canEdit) return;
                            // Cycles the target 7 → 15 → 25 → 7. Any other stored value, such as
                            // 10, falls to the default arm and becomes 7.
                            int nextTarget = net.LobbySettings.PointsToWin switch { 7 => 15, 15 => 25, _ => 7 };
                            net.LobbySettings = net.LobbySettings with { PointsToWin = nextTarget };
                            net.BroadcastLobbyState();
                            audio.Play(SoundEvent.UiClick, 0.7f);
                        }, height: 36f, fontSize: 14f);
                    }

                    using (ui.Box("AiBtn").Width(UnitValue.Stretch(0.9f)).Enter())
                    {
                        PaperStyle.SecondaryButton(host, "BAi", $"AI: {net.LobbySettings.Difficulty}", () =>
                        {
                            if (!canEdit) return;
                            // Steps through the first three Difficulty values by their integer
                            // value modulo 3. For example, value 2 plus 1 is 3, and 3 % 3 gives 0.
                            var nextDiff = (Difficulty)(((int)net.LobbySettings.Difficulty + 1) % 3);
                            net.LobbySettings = net.LobbySettings with { Difficulty = nextDiff };
                            net.BroadcastLobbyState();
                            audio.Play(SoundEvent.UiClick, 0.7f);
                        }, height: 36f, fontSize: 14f);
                    }
                }

                // Host & Join Controls Card Row
                using (ui.Row("ConnectRow").Height(UnitValue.Pixels(84)).Gap(14).Enter())
                {
                    // Host Card
                    using (ui.Column("HostCard").Width(UnitValue.Stretch()).Height(UnitValue.Pixels(84)).Padding(UnitValue.Pixels(14), UnitValue.Pixels(10)).Gap(8).Rounded(12f).BackgroundColor(PaperStyle.CardBg).BorderWidth(1f).BorderColor(net.IsHost ? PaperStyle.Cyan : PaperStyle.BorderSoft).Enter())
                    {
                        ui.Box("HostLbl").Height(UnitValue.Pixels(16)).Text("Host", host.FontBold).FontSize(13f).TextColor(PaperStyle.TextMuted);
                        
                        // Until this peer hosts, the card offers Create Lobby. After that it shows
                        // the room's join code with a Copy button instead.
                        if (!net.IsHost)
                        {
                            PaperStyle.PrimaryButton(host, "HostBtn", "Create Lobby", () =>
                            {
                                // Passes the current settings, so mode, points and AI level chosen
                                // before hosting are carried into the new lobby.
                                net.HostLobby(profile, net.LobbySettings);
                                audio.Play(SoundEvent.PointWin, 0.8f);
                            }, height: 38f, fontSize: 15f);
                        }
                        else
                        {
                            using (ui.Row("CodeRow").Height(UnitValue.Pixels(38)).Gap(8).Enter())
                            {
                                ui.Box("CodePill").Width(UnitValue.Stretch()).Height(UnitValue.Pixels(38)).Rounded(9f).BackgroundColor(PaperStyle.Rgba(255, 192, 54, 28)).BorderWidth(1.2f).BorderColor(PaperStyle.Gold).Text(net.JoinCode, host.FontMono).FontSize(20f).TextColor(PaperStyle.Gold).Alignment(TextAlignment.MiddleCenter);
                                using (ui.Box("CopyWrap").Width(UnitValue.Pixels(80)).Enter())
                                {
                                    PaperStyle.SecondaryButton(host, "CopyBtn", "Copy", () =>
                                    {
                                        // Puts the join code on the system clipboard through
                                        // Raylib so it can be shared outside the game.
                                        Raylib.SetClipboardText(net.JoinCode);
                                        audio.Play(SoundEvent.UiClick, 0.75f);
                                    }, height: 38f, fontSize: 14f);
                                }
                            }
                        }
                    }

                    // Join Card
                    using (ui.Column("JoinCard").Width(UnitValue.Stretch()).Height(UnitValue.Pixels(84)).Padding(UnitValue.Pixels(14), UnitValue.Pixels(10)).Gap(8).Rounded(12f).BackgroundColor(PaperStyle.CardBg).BorderWidth(1f).BorderColor(net.IsActive && !net.IsHost ? PaperStyle.Gold : PaperStyle.BorderSoft).Enter())
                    {
                        ui.Box("JoinLbl")
                            .Height(UnitValue.Pixels(16))
                            .Text("Join", host.FontBold)
                            .FontSize(13f)
                            .TextColor(PaperStyle.TextMuted);
                        using (ui.Row("JoinControls").Height(UnitValue.Pixels(38)).Gap(8).Enter())
                        {
                            // The field allows eight characters, which matches the buffer size in
                            // CleanCodeInput, so nothing typed within the limit is cut off there.
                            var codeSettings = new ElementBuilder.TextInputSettings { Font = host.FontMono, TextColor = PaperStyle.TextLight, Placeholder = "CODE", PlaceholderColor = PaperStyle.TextMuted, MaxLength = 8 };
                            
                            // Each edit is cleaned before it is stored. Typing "ab-12c" leaves
                            // "AB12C" in the field on the next draw.
                            ui.Box("CodeInput")
                              .Width(UnitValue.Stretch())
                              .Height(UnitValue.Pixels(38))
                              .Rounded(9f)
                              .Padding(UnitValue.Pixels(10), UnitValue.Pixels(0))
                              .BackgroundColor(PaperStyle.CardBg)
                              .BorderWidth(1f)
                              .BorderColor(PaperStyle.BorderSoft)
                              .Cursor(PaperCursor.Text)
                              .FontSize(16f)
                              .Focused.BorderColor(PaperStyle.Gold).BackgroundColor(PaperStyle.Rgba(255, 255, 255, 22)).End()
                              .TextField(_joinCodeInput, codeSettings, newCode => _joinCodeInput = CleanCodeInput(newCode));

                            using (ui.Box("PasteWrap").Width(UnitValue.Pixels(64)).Enter())
                            {
                                PaperStyle.SecondaryButton(host, "PasteBtn", "Paste", () =>
                                {
                                    // A null clipboard result becomes an empty string, which
                                    // cleans to an empty code rather than failing.
                                    _joinCodeInput = CleanCodeInput(Raylib.GetClipboardText_() ?? string.Empty);
                                    audio.Play(SoundEvent.UiClick, 0.65f);
                                }, height: 38f, fontSize: 13.5f);
                            }

                            using (ui.Box("JoinBtnWrap").Width(UnitValue.Pixels(72)).Enter())
                            {
                                PaperStyle.PrimaryButton(host, "JoinBtn", "Join", () =>
                                {
                                    // Sends whatever code is currently stored, which may be empty
                                    // or short. Nothing here checks the length first.
                                    net.JoinLobby(_joinCodeInput, profile);
                                    audio.Play(SoundEvent.UiClick, 0.85f);
                                }, height: 38f, fontSize: 14.5f);
                            }
                        }
                    }
                }

                // Headers mapping Team Home / Team Away
                bool show2v2Partner = net.LobbySettings.Mode == GameMode.Team2v2;
                // The headers are fixed. The left column below holds slots 0 and 1 and the right
                // column holds slots 2 and 3, while each card takes its tint from its own
                // slot.Team.
                using (ui.Row("TeamHeaders").Height(UnitValue.Pixels(18)).Gap(14).Enter())
                {
                    ui.Box("H").Width(UnitValue.Stretch()).Height(UnitValue.Pixels(18)).Text("Home", host.FontBold).FontSize(14f).TextColor(PaperStyle.Cyan);
                    ui.Box("A").Width(UnitValue.Stretch()).Height(UnitValue.Pixels(18)).Text("Away", host.FontBold).FontSize(14f).TextColor(PaperStyle.Coral);
                }

                // 4-Slot Teams Arrangement
                using (ui.Column("SlotsCol").Height(UnitValue.Stretch()).Gap(10).Enter())
                {
                    // Slots 0 and 2 are always drawn as active. Slots 1 and 3 are active only in
                    // 2v2 and otherwise show the disabled placeholder.
                    using (ui.Row("SlotsRow1").Height(UnitValue.Pixels(62)).Gap(14).Enter())
                    {
                        BuildSlotCard(host, "slot0", net.Slots[0], "Slot 1", true, profile, net, audio);
                        BuildSlotCard(host, "slot2", net.Slots[2], "Slot 1", true, profile, net, audio);
                    }
                    using (ui.Row("SlotsRow2").Height(UnitValue.Pixels(62)).Gap(14).Enter())
                    {
                        BuildSlotCard(host, "slot1", net.Slots[1], "Partner", show2v2Partner, profile, net, audio);
                        BuildSlotCard(host, "slot3", net.Slots[3], "Partner", show2v2Partner, profile, net, audio);
                    }
                }

                // Bottom Buttons Footer
                using (ui.Row("Footer").Height(UnitValue.Pixels(38)).AlignItems(LayoutAlignment.Center).Enter())
                {
                    // Leave is offered only while a session exists. It calls Stop and leaves the
                    // modal open.
                    if (net.IsActive)
                    {
                        using (ui.Box("LeaveWrap").Width(UnitValue.Pixels(118)).Enter())
                        {
                            PaperStyle.SecondaryButton(host, "LeaveBtn", "Leave", () =>
                            {
                                net.Stop();
                                audio.Play(SoundEvent.UiClick, 0.7f);
                            }, height: 38f, fontSize: 14.5f);
                        }
                    }

                    // Two stretch spacers surround the middle element so it stays centred between
                    // Leave and Back. When no middle element is drawn, the spacers split the free
                    // width.
                    ui.Box("SpacerL").Width(UnitValue.Stretch());

                    if (net.IsHost)
                    {
                        using (ui.Box("StartWrap").Width(UnitValue.Pixels(220)).Enter())
                        {
                            // The label shows ConnectedHumanCount. The click only sets
                            // res.HostStartMatch, and starting the match is left to the caller.
                            PaperStyle.PrimaryButton(host, "StartOnlineBtn", $"Start Match ({net.ConnectedHumanCount}P)", () =>
                            {
                                res.HostStartMatch = true;
                                audio.Play(SoundEvent.MatchWin, 0.85f);
                            }, height: 38f, fontSize: 15f, drawIcon: PaperStyle.DrawPlayIcon);
                        }
                    }
                    else if (net.IsActive)
                    {
                        // A client sees a status pill instead of Start, with the text chosen by
                        // whether the connection is up yet.
                        ui.Box("WaitPill")
                            .Width(UnitValue.Pixels(220))
                            .Height(UnitValue.Pixels(38))
                            .Rounded(10f)
                            .BackgroundColor(PaperStyle.CardBg)
                            .Text(net.IsConnected ? "Waiting for Host..." : "Connecting...", host.FontBold)
                            .FontSize(14f)
                            .TextColor(PaperStyle.Gold)
                            .Alignment(TextAlignment.MiddleCenter);
                    }

                    ui.Box("SpacerR").Width(UnitValue.Stretch());

                    using (ui.Box("BackWrap").Width(UnitValue.Pixels(110)).Enter())
                    {
                        PaperStyle.SecondaryButton(host, "BackBtn", "Back", () =>
                        {
                            // Only sets a flag. It does not stop the session, so an active lobby
                            // stays active after the modal is closed.
                            res.CloseModal = true;
                        }, height: 38f, fontSize: 14.5f);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Draws one slot as a clickable card or a disabled placeholder. Only empty slots in an active
    /// session take clicks, and those clicks request a move to that slot.
    /// </summary>
    private static void BuildSlotCard(
        PaperUiHost host,
        string id,
        LobbySlotInfo slot,
        string slotLabel,
        bool activeSlot,
        PlayerProfile profile,
        NetworkSession net,
        SoundSynth audio)
    {
        Paper ui = host.UI;
        // Inactive slots get a plain box with no click handler and return before any slot data is
        // read.
        if (!activeSlot)
        {
            ui.Box(id)
              .Width(UnitValue.Stretch())
              .Height(UnitValue.Pixels(62))
              .Rounded(11f)
              .BackgroundColor(PaperStyle.Rgba(255, 255, 255, 6))
              .Text("1v1 Disabled", host.FontRegular)
              .FontSize(13f)
              .TextColor(PaperStyle.Rgba(164, 180, 206, 95))
              .Alignment(TextAlignment.MiddleCenter);
            return;
        }

        // A slot counts as yours only when a session is active, a human holds it and its PeerId
        // matches this peer. Outside a session, no slot is marked as yours.
        bool isYourSlot = net.IsActive && slot.IsHumanOccupied && slot.PeerId == net.LocalPeerId;
        // Any slot not held by a human in an active session is open to switch into, and it is
        // shown as a bot below.
        bool isEmptyOpen = net.IsActive && !slot.IsHumanOccupied;
        Color teamTint = slot.Team == Team.Home ? PaperStyle.Cyan : PaperStyle.Coral;

        var bodyColor = isYourSlot ? PaperStyle.WithAlpha(teamTint, 0.11f) : PaperStyle.CardBg;
        // Your own slot uses the team tint, other humans get a translucent gold border and bot
        // slots get a faint white one.
        var borderColor = isYourSlot ? teamTint : slot.IsHumanOccupied ? PaperStyle.Rgba(255, 192, 54, 125) : PaperStyle.Rgba(255, 255, 255, 18);

        var skin = PlayerProfile.GetSkin(slot.SkinId);
        // Unoccupied slots show the lobby's AI difficulty. A human named "Player1" in your own
        // slot is shown as "Player1 (You)".
        string nameDisplay = !slot.IsHumanOccupied ? $"Bot ({net.LobbySettings.Difficulty})" : (isYourSlot ? $"{slot.Username} (You)" : slot.Username);

        // The row is configured but not yet entered, so the cursor, hover style and click handler
        // can still be added before its children are declared.
        var row = ui.Row(id).Width(UnitValue.Stretch()).Height(UnitValue.Pixels(62)).Padding(UnitValue.Pixels(14), UnitValue.Pixels(0)).Gap(12).AlignItems(LayoutAlignment.Center)
            .Rounded(11f)
            .BackgroundColor(bodyColor)
            .BorderWidth(isYourSlot ? 1.5f : 1f)
            .BorderColor(borderColor)
            .Transition(GuiProp.BackgroundColor, 0.14f, PaperStyle.EaseOutCubic);

        if (isEmptyOpen)
        {
            row.Cursor(PaperCursor.Pointer)
               .Hovered.BackgroundColor(PaperStyle.CardHover).BorderColor(PaperStyle.Gold).End()
               .OnClick(_ =>
               {
                   // Sends the slot's own SlotIndex rather than its position in the grid, together
                   // with the profile to place there.
                   net.RequestSwitchSlot(slot.SlotIndex, profile);
                   audio.Play(SoundEvent.UiClick, 0.7f);
               });
        }

        // The child boxes below are marked IsNotInteractable, which leaves the row as the element
        // carrying the click handler.
        using (row.Enter())
        {
            // Orb
            ui.Box("Orb")
              .Size(UnitValue.Pixels(24))
              .Rounded(12f)
              .BackgroundColor(Color.FromBytes(skin.BodyColor.R, skin.BodyColor.G, skin.BodyColor.B, 255))
              .BorderWidth(1f)
              .BorderColor(PaperStyle.Rgba(255, 255, 255, 120))
              .HookToParent()
              .IsNotInteractable();

            using (ui.Column("Info").Width(UnitValue.Stretch()).Height(UnitValue.Auto).Gap(2)
                .HookToParent().IsNotInteractable().Enter())
            {
                ui.Box("Role").Height(UnitValue.Pixels(14)).Text(slotLabel, host.FontBold).FontSize(12f).TextColor(PaperStyle.TextMuted).HookToParent();
                ui.Box("Name").Height(UnitValue.Pixels(18)).Text(nameDisplay, host.FontBold).FontSize(15f).TextColor(slot.IsHumanOccupied ? PaperStyle.TextLight : PaperStyle.TextMuted).HookToParent();
            }

            if (isEmptyOpen)
            {
                ui.Box("Switch")
                  .Width(UnitValue.Auto)
                  .Height(UnitValue.Pixels(24))
                  .Text("Click to Join", host.FontBold)
                  .FontSize(12.5f)
                  .TextColor(PaperStyle.Gold)
                  .Alignment(TextAlignment.MiddleRight)
                  .HookToParent()
                  .IsNotInteractable();
            }
        }
    }

    /// <summary>
    /// Keeps letters and digits, upper-cases them with invariant rules and keeps the first eight.
    /// For example, "x7-k2 q9zz11" becomes "X7K2Q9ZZ". Empty input or input with no letters or
    /// digits returns an empty string. The buffer is on the stack, so only the result string is
    /// allocated.
    /// </summary>
    private static string CleanCodeInput(string raw)
    {
        Span<char> buf = stackalloc char[8];
        int len = 0;
        foreach (char c in raw)
        {
            // The len < 8 test protects the buffer. Later characters are read but dropped once
            // eight are kept.
            if (char.IsLetterOrDigit(c) && len < 8) buf[len++] = char.ToUpperInvariant(c);
        }
        // Only the filled part of the buffer is copied, so unused slots never reach the result.
        return new string(buf[..len]);
    }
}
