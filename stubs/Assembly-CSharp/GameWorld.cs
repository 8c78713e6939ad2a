// Part of the game stand-in: builds the game's side that the example and the tests share. The HUD
// document holds QuestNotificationHolder and, once asked, a currency badge at the top right; the
// mission menu document holds daily rows under dailyButtonListParent and global rows in a list of its
// own. Quests and missions are made as the commands of the example name them.
using UnityEngine;
using UnityEngine.UIElements;

public sealed class GameWorld
{
    private const float RowHeight = 70f, RowSpacing = 76f;
    private readonly QuestManager _manager;
    private readonly GlobalMissionMenu _menu;
    private readonly VisualElement _hud, _menuWindow, _globalList;
    private Label _currency;

    public GameWorld()
    {
        _manager = new GameObject("QuestManager").AddComponent<QuestManager>();
        _manager.QuestDatabaseSO = new QuestDatabaseSO { name = "QuestDatabase" };

        UIDocument hud = new GameObject("HUD").AddComponent<UIDocument>();
        hud.gameObject.AddComponent<NotificationHolder>();
        _hud = Place(new VisualElement { name = "Hud" }, hud.rootVisualElement, 0f, 0f, null, null);
        VisualElement notifications = Place(new VisualElement { name = "NotificationArea" }, _hud, null, 140f, 420f, 360f);
        notifications.style.right = 24f;
        Place(new VisualElement { name = "QuestNotificationHolder" }, notifications, 0f, 0f, null, null);

        UIDocument menu = new GameObject("MissionMenu").AddComponent<UIDocument>();
        _menu = menu.gameObject.AddComponent<GlobalMissionMenu>();
        _menuWindow = Place(new VisualElement { name = "MissionWindow" }, menu.rootVisualElement, 0f, 0f, null, null);
        _menu.dailyButtonListParent = Place(new VisualElement { name = "DailyList" }, _menuWindow, 160f, 120f, 760f, 840f);
        _globalList = Place(new VisualElement { name = "GlobalList" }, _menuWindow, 1000f, 120f, 760f, 840f);
        OpenMenu(false);
    }

    /// <summary>Shows the currency label, in its badge at the top right, with this text.</summary>
    public void ShowCurrency(string text)
    {
        if (_currency == null)
        {
            VisualElement badge = Place(new VisualElement { name = "Badge" }, _hud, null, 16f, 200f, 56f);
            badge.style.right = 24f;
            badge.AddToClassList("currency");
            _currency = Place(new Label { name = "Amount" }, badge, 56f, 12f, 132f, 32f);
        }
        _currency.text = text;
    }

    /// <summary>Adds a quest selected as today's daily quest, with its DAILY mission and menu row.</summary>
    public void AddDaily(string id, float current, float target, string title)
    {
        _manager.CurrentDailyQuests.Add(AddMission(id, current, target, title, MissionType.DAILY, _menu.dailyButtonListParent));
    }

    /// <summary>Adds a quest with its GLOBAL mission and menu row.</summary>
    public void AddGlobal(string id, float current, float target, string title)
    {
        AddMission(id, current, target, title, MissionType.GLOBAL, _globalList);
    }

    public void SetProgress(string id, float value)
    {
        FindMission(id).currentValue = value;
        FindRow(id).missionProgressBar.value = value;
    }

    /// <summary>From now on the game reports the quest as done.</summary>
    public void Complete(string id)
    {
        _manager.completedQuests.Add(FindMission(id).QuestSO);
    }

    public void OpenMenu(bool open)
    {
        _menu.IsOpen = open;
        _menuWindow.style.display = open ? DisplayStyle.Flex : DisplayStyle.None;
    }

    public RuntimeMission FindMission(string id) => _manager.runtimeMissions.Find(mission => mission.QuestSO.ID == id);

    public GlobalMissionButton FindRow(string id) => _menu.missionButtons.Find(row => row.questSO.ID == id);

    private QuestSO AddMission(string id, float current, float target, string title, MissionType type, VisualElement list)
    {
        QuestSO quest = new QuestSO { ID = id, name = id };
        _manager.QuestDatabaseSO.Quests.Add(quest);
        _manager.runtimeMissions.Add(new RuntimeMission { QuestSO = quest, missionType = type, currentValue = current, target = target, Description = title });
        GlobalMissionButton row = Place(new GlobalMissionButton { name = id, questSO = quest }, list, 0f, list.childCount * RowSpacing, null, RowHeight);
        row.missionDescription = Place(new Label { text = title }, row, 90f, 8f, 420f, 30f);
        row.missionProgressBar = Place(new ProgressBar { value = current, highValue = target }, row, 90f, 44f, 420f, 14f);
        row.validationIcon = Place(new VisualElement { name = "Validation" }, row, null, 11f, 48f, 48f);
        row.validationIcon.style.right = 24f;
        _menu.missionButtons.Add(row);
        return quest;
    }

    private static T Place<T>(T element, VisualElement parent, float? left, float? top, float? width, float? height) where T : VisualElement
    {
        element.style.position = Position.Absolute;
        element.style.left = left;
        element.style.top = top;
        element.style.width = width;
        element.style.height = height;
        parent.Add(element);
        return element;
    }
}
