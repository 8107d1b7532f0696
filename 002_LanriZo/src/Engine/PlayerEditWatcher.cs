/*
 * Polls ScreensManager.CurrentScreen on each Tick to detect entering, leaving or switching between
 * PlayerScreen instances, and notices when one open screen starts editing a different PlayerData.
 * On enter it remembers the edited PlayerData and snapshots every local player's profile. On exit
 * it can first write the name box and skin preview values into that PlayerData, then takes a
 * second snapshot, logs the difference and passes both snapshots to the exit callback, with
 * callback exceptions caught. Counter text is logged only when it changes, subject to the
 * counters' own rate check. Each warning key is logged at most once per 10 seconds.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Game;
using GameEntitySystem;
using SuAPI;
using LanriZo.Players;

namespace LanriZo.Engine
{
  /// Watches the edit-player screen lifecycle (enter/exit), writes the screen's final name/skin
  /// values back into the edited PlayerData and hands the enter/exit snapshots to the exit callback.
  public sealed class PlayerEditWatcher
  {
    private readonly NetworkAvatarSpawner m_spawner;
    private readonly IModParentField m_parentField;
    private readonly PlayerEditCounters m_counters;
    private readonly Action<PlayerEditSnapshot, PlayerEditSnapshot> m_onExited;
    private readonly Action<string> m_info;
    private readonly Action<string> m_warn;
    private readonly Action<string> m_error;
    private Screen m_observedScreen;
    /// <summary>
    /// The enter snapshot is null outside an edit screen and after each exit.
    /// </summary>
    private PlayerEditSnapshot m_enterSnapshot;
    private PlayerData m_editedPlayer;
    /// <summary>
    /// Set on the first reflection failure so that this warning is logged only once for the
    /// watcher's lifetime.
    /// </summary>
    private bool m_playerDataLookupFailed;
    private string m_lastCounterText = string.Empty;
    /// <summary>
    /// Holds the last warning time per key in Environment.TickCount64 milliseconds, used by
    /// LogReasonRateLimited.
    /// </summary>
    private readonly Dictionary<string, long> m_lastReasonLogMs = new Dictionary<string, long>(StringComparer.Ordinal);

    public PlayerEditWatcher(
      NetworkAvatarSpawner spawner,
      IModParentField parentField,
      PlayerEditCounters counters,
      Action<PlayerEditSnapshot, PlayerEditSnapshot> onExited,
      Action<string> info = null,
      Action<string> warn = null,
      Action<string> error = null)
    {
      m_spawner = spawner ?? throw new ArgumentNullException(nameof(spawner));
      m_parentField = parentField;
      m_counters = counters ?? throw new ArgumentNullException(nameof(counters));
      m_onExited = onExited;
      m_info = info;
      m_warn = warn;
      m_error = error;
      // Seeding with the current screen means a PlayerScreen already open at construction is never
      // treated as entered. The first Tick only fills m_editedPlayer, so its later exit compares
      // against a null enter snapshot.
      m_observedScreen = ScreensManager.CurrentScreen;
    }

    public PlayerEditCounters Counters => m_counters;

    public void Tick()
    {
      Screen current = ScreensManager.CurrentScreen;
      // On the same screen there is no transition; the only check is whether the edit target has
      // changed.
      if (ReferenceEquals(current, m_observedScreen))
      {
        var edit = m_observedScreen as PlayerScreen;
        if (edit != null)
        {
          PlayerData editedPlayer = TryGetEditedPlayer(edit);
          // When the open screen now edits another PlayerData, the watcher treats this as an exit
          // followed by an enter. The exit passes commitUiValues false, so the widget contents are
          // not written into the previous PlayerData.
          if (m_editedPlayer != null && editedPlayer != null && !ReferenceEquals(editedPlayer, m_editedPlayer))
          {
            HandleExit(edit, false);
            HandleEnter(edit);
            LogCountersIfDue();
            return;
          }

          // This fills in the PlayerData when the enter step could not read it or the watcher
          // started on an edit screen.
          if (m_editedPlayer == null)
          {
            m_editedPlayer = editedPlayer;
          }
        }

        LogCountersIfDue();
        return;
      }

      // From here on the screen has changed, which gives four cases: edit to edit, non-edit to
      // non-edit, entering an edit screen, or leaving one.
      Screen observedScreen = m_observedScreen;
      m_observedScreen = current;
      bool wasEditScreen = observedScreen is PlayerScreen;
      bool isEditScreen = current is PlayerScreen;

      // A direct switch between two PlayerScreens exits the old one, committing its UI values,
      // before entering the new one.
      if (wasEditScreen && isEditScreen)
      {
        HandleExit((PlayerScreen)observedScreen);
        HandleEnter((PlayerScreen)current);
        LogCountersIfDue();
        return;
      }

      if (!wasEditScreen && !isEditScreen)
      {
        LogCountersIfDue();
        return;
      }

      if (isEditScreen)
      {
        HandleEnter((PlayerScreen)current);
      }
      else
      {
        HandleExit((PlayerScreen)observedScreen);
      }

      LogCountersIfDue();
    }

    public string DescribeCounters()
    {
      return m_counters.Describe();
    }

    private void HandleEnter(PlayerScreen screen)
    {
      m_counters.OnEditScreenEntered();
      // The PlayerData is read before the snapshot is taken, so a later exit has a target for its
      // UI commit.
      m_editedPlayer = TryGetEditedPlayer(screen);
      m_enterSnapshot = CaptureSnapshot("edit-screen-enter");
      string snapshotText = m_enterSnapshot == null
        ? "（快照为空）"
        : "slots=" + m_enterSnapshot.Slots.Count.ToString(
            System.Globalization.CultureInfo.InvariantCulture)
          + " 身份=" + PlayerIdentity.Shorten(m_enterSnapshot.Identity);
      string slotsText = DescribeSlots(m_enterSnapshot);
      if (slotsText.Length > 0)
      {
        snapshotText = snapshotText + " · " + slotsText;
      }

      Info("编辑玩家屏已进入（" + snapshotText + "）→ 退出时比较并同步名字/皮肤");
    }

    private void HandleExit(PlayerScreen screen, bool commitUiValues = true)
    {
      m_counters.OnEditScreenExited();
      // Falls back to reading the PlayerData now if it could not be read on enter.
      if (m_editedPlayer == null)
      {
        m_editedPlayer = TryGetEditedPlayer(screen);
      }
      // UI values are committed before the exit snapshot is taken. Profiles are captured from the
      // local players' PlayerData, so the committed name or skin can appear in the snapshot and
      // the diff.
      if (commitUiValues)
      {
        CommitScreenValuesToPlayerData(screen, m_editedPlayer);
      }

      PlayerEditSnapshot exit = CaptureSnapshot("edit-screen-exit");
      PlayerEditSnapshot enter = m_enterSnapshot;
      // State is cleared before the comparison and callback, so a throwing callback still leaves
      // the next enter starting clean.
      m_enterSnapshot = null;
      m_editedPlayer = null;

      // enter may be null, for example when the watcher started on an edit screen.
      PlayerEditDiff diff = PlayerEditSync.Compare(enter, exit);
      if (diff.AnyChanged)
      {
        Info("编辑玩家屏退出：检测到资料变化 → " + diff.Describe());
      }
      else
      {
        Info("编辑玩家屏退出：没有资料变化（仍会做一次本机角色对齐，不发资料更新）");
      }

      // Callback exceptions are caught and sent to the error action, so Tick goes on to log the
      // counters.
      try
      {
        m_onExited?.Invoke(enter, exit);
      }
      catch (Exception ex)
      {
        m_error?.Invoke("编辑玩家屏退出处理异常（已隔离）："
          + ex.GetType().Name + " " + ex.Message);
      }
    }

    private PlayerEditSnapshot CaptureSnapshot(string source)
    {
      Project project = GameManager.Project;
      // With no Project loaded, an empty snapshot is returned with its flag false.
      if (project == null)
      {
        LogReasonRateLimited(
          "edit-no-world",
          "编辑玩家屏切换时没有加载中的 Project（主菜单 / 世界还没装好）→ 本次不产生资料更新（不伪造槽位）");
        return PlayerEditSnapshot.Empty(source, false, "没有加载中的 Project");
      }

      var localPlayers = new List<PlayerData>(4);
      bool tooMany;
      string emptyReason;
      // When local players cannot be collected, an empty snapshot is returned with the flag true
      // and the reason from TryCollectLocalPlayers.
      if (!m_spawner.TryCollectLocalPlayers(project, localPlayers, out tooMany, out emptyReason))
      {
        LogReasonRateLimited(
          "edit-no-local:" + emptyReason,
          "编辑玩家屏切换时取不到本机角色（" + (emptyReason ?? "原因未知") + "）→ 本次不产生资料更新（不伪造槽位）");
        return PlayerEditSnapshot.Empty(source, true, emptyReason);
      }

      var profiles = new List<PlayerProfileSnapshot>(localPlayers.Count);
      for (int i = 0; i < localPlayers.Count; i++)
      {
        string captureReason;
        PlayerProfileSnapshot captured = m_spawner.CaptureProfile(localPlayers[i], out captureReason);
        if (captured == null)
        {
          LogReasonRateLimited(
            "edit-profile:" + i.ToString(),
            "编辑玩家屏切换时槽位 " + i.ToString()
              + " 的资料取不到（" + captureReason + "）→ 该槽位不参与本次同步（不伪造名字/皮肤）");
        }
        // Null profiles are still added, so the index in profiles stays aligned with the index in
        // localPlayers.
        profiles.Add(captured);
      }

      // tooMany only produces a warning here; the collected list is used as returned.
      if (tooMany)
      {
        LogReasonRateLimited(
          "edit-too-many-slots",
          "本机角色数超过引擎上限 " + 4.ToString()
            + "，只同步 PlayerIndex 最小的 " + 4.ToString() + " 个槽位");
      }

      return PlayerEditSync.Capture(PlayerIdentity.LocalIdentity(), profiles, source, true, emptyReason);
    }

    private PlayerData TryGetEditedPlayer(PlayerScreen screen)
    {
      if (m_parentField == null || screen == null)
      {
        return null;
      }

      try
      {
        // The private m_playerData field is read through the parent-field helper; a result that is
        // not a PlayerData becomes null through `as`.
        return m_parentField.GetParentField(screen, "m_playerData", null) as PlayerData;
      }
      catch (Exception ex)
      {
        if (!m_playerDataLookupFailed)
        {
          m_playerDataLookupFailed = true;
          m_warn?.Invoke("读不到 PlayerScreen.m_playerData（" + ex.GetType().Name + " " + ex.Message
            + "）→ 退出时不会补写 UI 值；仍按本机槽位快照比较（名字已在 PlayerData 里时不受影响）");
        }
        return null;
      }
    }

    private void CommitScreenValuesToPlayerData(PlayerScreen screen, PlayerData playerData)
    {
      if (screen == null || playerData == null)
      {
        // A missing screen or PlayerData counts as one commit failure, and nothing is written.
        m_counters.OnUiCommitFailure();
        LogReasonRateLimited(
          "edit-commit-no-player",
          "编辑玩家屏退出：拿不到被编辑的那条 PlayerData → 名字/皮肤的最终值无法补写（只按 PlayerData 里已有的值比较；请检查 Screen 切换时序 / m_playerData 反射）");
        return;
      }

      Widget nameWidget = screen.Children.Find<Widget>("Name", false);
      if (nameWidget != null && m_parentField != null)
      {
        string rawText = null;
        try
        {
          rawText = m_parentField.GetParentField(nameWidget, "Text", null) as string;
        }
        catch (Exception ex)
        {
          m_counters.OnUiCommitFailure();
          LogReasonRateLimited(
            "edit-namebox-read",
            "读 PlayerScreen 名字文本框失败（" + ex.GetType().Name + " " + ex.Message
              + "）→ 只同步 PlayerData 里已有的名字");
        }

        // The name is written only when it is non-empty after Trim, differs ordinally from the
        // current name and passes PlayerData.VerifyName.
        string text = (rawText ?? string.Empty).Trim();
        if (text.Length > 0 && !string.Equals(text, playerData.Name, StringComparison.Ordinal))
        {
          if (PlayerData.VerifyName(text))
          {
            playerData.Name = text;
            m_counters.OnUiNameCommitted();
            Info("编辑玩家屏：名字文本框的最终值已写回 PlayerData（\"" + text
              + "\"，引擎 FocusLost 可能来不及触发）");
          }
          else
          {
            m_counters.OnUiCommitFailure();
            // The key includes the rejected text, so each distinct invalid name gets its own
            // 10-second window.
            LogReasonRateLimited(
              "edit-invalid-name:" + text,
              "编辑玩家屏：名字文本框的最终值 \"" + text
                + "\" 未通过 PlayerData.VerifyName → 保持原名字 \"" + (playerData.Name ?? string.Empty)
                + "\"（不写非法名字）");
          }
        }
      }

      PlayerModelWidget model = screen.Children.Find<PlayerModelWidget>("Model", false);
      if (model != null)
      {
        // The skin is written whenever it is non-empty after Trim and differs; unlike the name, it
        // is not validated.
        string skin = (model.CharacterSkinName ?? string.Empty).Trim();
        if (skin.Length > 0
          && !string.Equals(skin, playerData.CharacterSkinName, StringComparison.Ordinal))
        {
          playerData.CharacterSkinName = skin;
          m_counters.OnUiSkinCommitted();
          Info("编辑玩家屏：皮肤预览的最终值已写回 PlayerData（\"" + skin + "\"）");
        }
      }
    }

    private void LogCountersIfDue()
    {
      long now = Environment.TickCount64;
      string text = m_counters.Describe();
      // Unchanged text is skipped. If ShouldLog refuses a change, m_lastCounterText is not
      // updated, so the same change is retried on later Ticks.
      if (string.Equals(text, m_lastCounterText, StringComparison.Ordinal))
      {
        return;
      }

      if (!m_counters.ShouldLog("edit-counters", now, 10000L))
      {
        return;
      }

      m_lastCounterText = text;
      Info("编辑玩家屏计数：" + text);
    }

    private void LogReasonRateLimited(string key, string message)
    {
      long now = Environment.TickCount64;
      long lastMs;
      // Example: a key logged at 5000 ms and seen again at 12000 ms gives 7000 < 10000, so it is
      // suppressed; at 15000 ms it is logged again.
      if (m_lastReasonLogMs.TryGetValue(key, out lastMs) && now - lastMs < 10000L)
      {
        return;
      }

      m_lastReasonLogMs[key] = now;
      m_warn?.Invoke(message);
    }

    private void Info(string message)
    {
      // Null or empty messages are dropped before the info action is called.
      if (!string.IsNullOrEmpty(message))
      {
        m_info?.Invoke(message);
      }
    }

    private static string DescribeSlots(PlayerEditSnapshot snapshot)
    {
      // A null snapshot, a null slot list or zero slots gives an empty string, which HandleEnter
      // then leaves out of its message.
      if (snapshot?.Slots == null || snapshot.Slots.Count == 0)
      {
        return string.Empty;
      }

      var builder = new StringBuilder(64);
      for (int i = 0; i < snapshot.Slots.Count; i++)
      {
        if (i > 0)
        {
          builder.Append("；");
        }

        builder.Append(snapshot.Slots[i].Describe());
      }

      return builder.ToString();
    }
  }
}
