// Stand-in for the game's types that the plugin reads, most of them by reflection, with only those
// members. It is not the game: the values are whatever the builder (GameWorld) or a test puts in.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class FirstPersonController : MonoBehaviour { }

public class NotificationHolder : MonoBehaviour { }

public class UINotification : MonoBehaviour { }

public enum MissionType { DAILY, GLOBAL }

public class QuestSO : ScriptableObject
{
    public string ID;
}

public class QuestDatabaseSO : ScriptableObject
{
    public List<QuestSO> Quests = new List<QuestSO>();
}

public class RuntimeMission
{
    public QuestSO QuestSO;
    public MissionType missionType;
    public float currentValue;
    public float target;
    public bool targetAlreadyReached;

    public string Description { get; set; }
    public string Title { get; set; }
}

public class QuestManager : MonoBehaviour
{
    public static QuestManager Instance;
    /// <summary>How many daily quests the game picks a day.</summary>
    public static int DAILY_QUESTS_COUNT = 3;

    public QuestDatabaseSO QuestDatabaseSO;
    public List<RuntimeMission> runtimeMissions = new List<RuntimeMission>();
    public List<QuestSO> completedQuests = new List<QuestSO>();

    public List<QuestSO> CurrentDailyQuests { get; } = new List<QuestSO>();

    public bool IsQuestCompleted(QuestSO quest) => completedQuests.Contains(quest);

    private void Awake() { Instance = this; }
}

public class GlobalMissionMenu : MonoBehaviour
{
    public static GlobalMissionMenu Instance;

    public List<GlobalMissionButton> missionButtons = new List<GlobalMissionButton>();
    public VisualElement dailyButtonListParent;

    public bool IsOpen { get; set; }

    private void Awake() { Instance = this; }
}

/// <summary>A row of the mission menu.</summary>
public class GlobalMissionButton : VisualElement
{
    public QuestSO questSO;
    public Label missionDescription;
    public VisualElement validationIcon;
    public ProgressBar missionProgressBar;
}
