/*
 * Reads the game's current daily quests through reflection and turns each one into a QuestView
 * with a title, rounded progress, target and completion flag. Handles to QuestManager,
 * RuntimeMission and QuestSO members are looked up by name once, in static fields, and the
 * constructor only logs whether the required ones were found. ReadDailyQuests fetches the manager
 * singleton and walks its selected daily quests. It pairs each quest with a DAILY runtime mission,
 * matching by reference or by ID, and skips any quest without a usable mission. WarnOnce and the
 * _reported flag limit repeated failures to a single warning until a read returns quests or
 * ResetSession clears the state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using UnityEngine;

namespace StonewardsDailyQuestTracker;

internal sealed class DailyQuestReader
{
    /// <summary>
    /// Static is included so these flags also find the static Instance and DAILY_QUESTS_COUNT
    /// fields.
    /// </summary>
    private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static;
    private readonly ManualLogSource _log;
    /// <summary>
    /// Set by WarnOnce and cleared by a read that returns quests or by ResetSession.
    /// </summary>
    private bool _reported;
    /// <summary>
    /// Every early exit returns this one instance, so those paths allocate nothing.
    /// </summary>
    private readonly List<QuestView> _empty = new(0);

    /// <summary>
    /// A type known at compile time locates the game assembly, so the other types can be looked up
    /// there by name.
    /// </summary>
    private static readonly Assembly GameAssembly = typeof(FirstPersonController).Assembly;
    private static readonly Type? ManagerType = GameAssembly.GetType("QuestManager");
    private static readonly Type? MissionType = GameAssembly.GetType("RuntimeMission");
    private static readonly Type? QuestType = GameAssembly.GetType("QuestSO");
    private static readonly FieldInfo? ManagerInstance = ManagerType?.GetField("Instance", Flags);
    private static readonly PropertyInfo? SelectedDaily = ManagerType?.GetProperty("CurrentDailyQuests", Flags);
    private static readonly FieldInfo? RuntimeMissions = ManagerType?.GetField("runtimeMissions", Flags);
    private static readonly FieldInfo? DailyQuestCount = ManagerType?.GetField("DAILY_QUESTS_COUNT", Flags);
    /// <summary>
    /// Picks the overload taking a single QuestSO argument, and stays null when either type is
    /// missing.
    /// </summary>
    private static readonly MethodInfo? IsQuestCompleted = ManagerType != null && QuestType != null
        ? ManagerType.GetMethod("IsQuestCompleted", Flags, null, new[] { QuestType }, null)
        : null;
    private static readonly FieldInfo? MissionQuest = MissionType?.GetField("QuestSO", Flags);
    private static readonly FieldInfo? MissionTypeField = MissionType?.GetField("missionType", Flags);
    private static readonly FieldInfo? MissionCurrent = MissionType?.GetField("currentValue", Flags);
    private static readonly FieldInfo? MissionTarget = MissionType?.GetField("target", Flags);
    private static readonly FieldInfo? MissionReached = MissionType?.GetField("targetAlreadyReached", Flags);
    private static readonly PropertyInfo? MissionDescription = MissionType?.GetProperty("Description", Flags);
    private static readonly PropertyInfo? MissionTitle = MissionType?.GetProperty("Title", Flags);
    private static readonly FieldInfo? QuestId = QuestType?.GetField("ID", Flags);

    public int TotalDailyQuests { get; private set; }
    public bool HasSeenDailyQuests { get; private set; }


    public DailyQuestReader(ManualLogSource log)
    {
        _log = log;
        // Only these seven members are required. The count field, IsQuestCompleted, the reached
        // flag, both title properties and the quest ID are optional, and a missing one just leaves
        // its default.
        if (ManagerInstance == null || SelectedDaily == null || RuntimeMissions == null ||
            MissionQuest == null || MissionTypeField == null || MissionCurrent == null || MissionTarget == null)
        {
            _log.LogError("Stonewards daily quest API fields missing. Please capture F9 diagnostics for the installed game version.");
            return;
        }
        _log.LogInfo("Daily quest API bound: QuestManager.CurrentDailyQuests + runtimeMissions (currentValue / target / missionType).");
    }

    public void ResetSession()
    {
        _reported = false;
        TotalDailyQuests = 0;
        HasSeenDailyQuests = false;
    }

    public List<QuestView> ReadDailyQuests()
    {
        // Repeats the constructor's check so that, after a failed bind, every call quietly returns
        // the empty list.
        if (ManagerInstance == null || SelectedDaily == null || RuntimeMissions == null ||
            MissionQuest == null || MissionTypeField == null || MissionCurrent == null || MissionTarget == null)
        {
            return _empty;
        }

        // A null instance reads the static singleton field.
        object? manager = Get(ManagerInstance, null);
        if (manager == null)
        {
            return _empty;
        }

        IList? selected = Get(SelectedDaily, manager) as IList;
        IList? runtime = Get(RuntimeMissions, manager) as IList;
        if (selected == null || runtime == null)
        {
            WarnOnce("Daily quest selection or runtime missions are not initialized yet.");
            return _empty;
        }

        // The configured count is used only between 1 and 64; for example, a count of 3 with 2
        // selected gives 3, and with 5 selected gives 5. Otherwise the total never drops below the
        // largest selection seen since ResetSession.
        if (Get(DailyQuestCount, null) is int configuredCount and > 0 and <= 64)
        {
            TotalDailyQuests = Math.Max(configuredCount, selected.Count);
        }
        else
        {
            TotalDailyQuests = Math.Max(TotalDailyQuests, selected.Count);
        }

        List<QuestView> result = new(selected.Count);
        for (int i = 0; i < selected.Count; i++)
        {
            object? quest = selected[i];
            if (quest == null)
            {
                continue;
            }

            string? stableId = Get(QuestId, quest) as string;
            object? mission = null;
            // The runtime list is scanned in full for each quest, and the first matching DAILY
            // mission wins.
            foreach (object? rawMission in runtime)
            {
                if (rawMission == null)
                {
                    continue;
                }
                object? type = Get(MissionTypeField, rawMission);
                // The mission type is compared through ToString, ignoring case, so an enum or a
                // string value both match.
                if (type == null || !string.Equals(type.ToString(), "DAILY", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                object? runtimeQuest = Get(MissionQuest, rawMission);
                // A reference match is tried first. The ID comparison (ordinal) is used only when
                // the selected quest has a non-empty ID.
                if (runtimeQuest != null && (ReferenceEquals(runtimeQuest, quest) ||
                    (!string.IsNullOrEmpty(stableId) &&
                     string.Equals(Get(QuestId, runtimeQuest) as string, stableId, StringComparison.Ordinal))))
                {
                    mission = rawMission;
                    break;
                }
            }

            if (mission == null)
            {
                continue;
            }

            object? currentValue = Get(MissionCurrent, mission);
            object? targetValue = Get(MissionTarget, mission);
            // Both values must be boxed floats. A NaN or non-positive target drops the quest.
            if (currentValue is not float current || targetValue is not float target ||
                float.IsNaN(current) || float.IsNaN(target) || target <= 0f)
            {
                continue;
            }

            bool reached = Get(MissionReached, mission) is bool b && b;
            bool completed = false;
            if (QuestType != null && QuestType.IsInstanceOfType(quest) && IsQuestCompleted != null)
            {
                completed = GetCompleted(manager, quest);
            }
            // Completed if any source says so: the manager, the mission's reached flag, or
            // progress at or past the target, such as 5 of 5.
            completed |= reached || current >= target;

            // Title falls back from Description to Title, then to the quest ID, then to a fixed
            // label.
            string? title = Get(MissionDescription, mission) as string;
            if (string.IsNullOrWhiteSpace(title))
            {
                title = Get(MissionTitle, mission) as string;
            }
            if (string.IsNullOrWhiteSpace(title))
            {
                title = stableId ?? "Daily quest";
            }

            // Id falls back to the title. Progress is rounded and kept at 0 or more, and the
            // target kept at 1 or more; a target of 0.4 rounds to 0 and becomes 1.
            result.Add(new QuestView
            {
                Id = stableId ?? title,
                Title = title,
                Progress = Mathf.Max(0, Mathf.RoundToInt(current)),
                Target = Mathf.Max(1, Mathf.RoundToInt(target)),
                Completed = completed
            });
        }

        // A non-empty result re-arms the warning so a later failure is logged again. Once quests
        // have been seen, empty results stay silent.
        if (result.Count > 0)
        {
            HasSeenDailyQuests = true;
            _reported = false;
        }
        else if (!HasSeenDailyQuests)
        {
            WarnOnce("No selected daily quests matched live DAILY runtime missions. Try opening Missions / Daily and press F9 if this persists.");
        }

        return result;
    }

    /// <summary>
    /// Any exception from the invoke counts as not completed, leaving the other two sources to
    /// decide.
    /// </summary>
    private bool GetCompleted(object manager, object quest)
    {
        try
        {
            object? result = IsQuestCompleted!.Invoke(manager, new object[] { quest });
            return result is bool b && b;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private void WarnOnce(string message)
    {
        if (_reported)
        {
            return;
        }
        _reported = true;
        _log.LogWarning(message);
    }

    /// <summary>
    /// Both Get overloads turn a missing member or any reflection exception into null, so callers
    /// only need a null or type check.
    /// </summary>
    private static object? Get(FieldInfo? field, object? instance)
    {
        if (field == null)
        {
            return null;
        }

        try
        {
            return field.GetValue(instance);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static object? Get(PropertyInfo? property, object? instance)
    {
        if (property == null)
        {
            return null;
        }

        try
        {
            return property.GetValue(instance, null);
        }
        catch (Exception)
        {
            return null;
        }
    }
}
