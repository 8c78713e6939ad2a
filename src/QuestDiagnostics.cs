/*
 * Writes a plain-text report into the BepInEx config directory that describes the game's
 * quest-related types and the live mission and notification UI. Export writes a header and then
 * runs three sections in a fixed order: a snapshot of notification-like UI, a reflection listing
 * of matching game types, and a dump of the live GlobalMissionMenu and its visual trees. The
 * sections append to one shared StringBuilder and check its length against Limit, so a large early
 * section shortens or skips the later ones. Reflection reads go through helpers that turn
 * exceptions into null or empty results, so one unreadable member does not abort the report.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using BepInEx;
using UnityEngine;

namespace StonewardsDailyQuestTracker
{
    internal static class QuestDiagnostics
    {
        /// <summary>
        /// Report file name under the config root; each export overwrites the previous file through
        /// File.WriteAllText.
        /// </summary>
        private static readonly string ReportName = "StonewardsDailyQuestTracker-diagnostic.txt";
        /// <summary>
        /// Covers instance and static, public and non-public members; callers add DeclaredOnly and
        /// walk base types themselves where they need every level.
        /// </summary>
        private const BindingFlags Flags = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Static;
        /// <summary>
        /// Soft cap on report characters. It is checked only between appends, so the final text can
        /// exceed it by whatever was appended after the last check.
        /// </summary>
        private const int Limit = 230000;

        /// <summary>
        /// Returns the full path of the written file. Only the notification section catches every
        /// exception itself, so failures in directory creation, the file write or the other
        /// sections reach the caller.
        /// </summary>
        public static string Export(string trigger)
        {
            string configRoot = Paths.ConfigPath;
            Directory.CreateDirectory(configRoot);
            string path = Path.Combine(configRoot, ReportName);
            // The capacity is only an initial size; the builder grows past it as needed.
            StringBuilder output = new StringBuilder(36000);
            output.AppendLine("Stonewards Daily Quest Tracker - API report v0.1.2");
            output.AppendLine("Triggered by: " + trigger);
            output.AppendLine("Timestamp (UTC): " + DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture));
            output.AppendLine("BepInEx config directory: " + configRoot);
            output.AppendLine("GlobalMissionMenu.Instance: " + (GlobalMissionMenu.Instance != null ? "available" : "missing"));
            // The short-circuit reads IsOpen only when an instance exists.
            output.AppendLine("GlobalMissionMenu.IsOpen: " + (GlobalMissionMenu.Instance != null && GlobalMissionMenu.Instance.IsOpen));
            output.AppendLine("This diagnostic contains runtime quest values and UI labels. Review before sharing.");
            output.AppendLine();

            // The order matters because every section shares the builder and its Limit, so the
            // mission-menu dump runs last and is the first to be cut.
            AppendNotificationUi(output);
            AppendGameTypes(output);
            AppendMissionMenu(output);
            File.WriteAllText(path, output.ToString(), Encoding.UTF8);
            return path;
        }

        private static void AppendNotificationUi(StringBuilder output)
        {
            output.AppendLine("=== NOTIFICATION UI / OVERLAY LAYER SNAPSHOT ===");
            try
            {
                // The game assembly is located through a known game type, FirstPersonController.
                Assembly game = typeof(FirstPersonController).Assembly;
                foreach (string typeName in new string[] { "NotificationHolder", "UINotification" })
                {
                    // Assembly.GetType expects a namespace-qualified name, so these simple names
                    // resolve only if the types have no namespace; otherwise null comes back and
                    // the type is reported missing.
                    Type type = game.GetType(typeName);
                    if (type == null)
                    {
                        output.AppendLine("Game type missing: " + typeName);
                        continue;
                    }
                    output.AppendLine("GAME TYPE " + type.FullName + " derives from " + (type.BaseType == null ? "?" : type.BaseType.FullName));
                    // GetAllFields walks the type and up to six base types, and only the first 45
                    // fields found are printed.
                    foreach (FieldInfo field in GetAllFields(type).Take(45))
                        output.AppendLine("  FIELD " + field.FieldType.Name + " " + field.Name);
                    if (typeof(UnityEngine.Object).IsAssignableFrom(type))
                    {
                        // FindObjectsOfTypeAll also returns inactive objects and assets. The loop
                        // below keeps only components that belong to a valid scene and are active
                        // in the hierarchy.
                        UnityEngine.Object[] loaded = Resources.FindObjectsOfTypeAll(type);
                        output.AppendLine("  LOADED INSTANCES " + loaded.Length);
                        int liveShown = 0;
                        foreach (UnityEngine.Object loadedObject in loaded)
                        {
                            Component component = loadedObject as Component;
                            if (component == null || !component.gameObject.scene.IsValid() || !component.gameObject.activeInHierarchy) continue;
                            output.AppendLine("  LIVE " + component.gameObject.name + " hierarchy=" + DescribeParents(component.transform));
                            RectTransform rect = component.GetComponent<RectTransform>();
                            if (rect != null)
                            {
                                Vector3[] corners = new Vector3[4];
                                rect.GetWorldCorners(corners);
                                // In Unity's GetWorldCorners order, index 0 is bottom-left and
                                // index 2 is top-right, so these two corners span the rect.
                                output.AppendLine("    RECT corners=" + corners[0] + " / " + corners[2]);
                            }
                            // The pre-increment counts the instance just printed, so at most 12
                            // live instances are shown per type.
                            if (++liveShown >= 12) break;
                        }
                    }
                }

                UnityEngine.UIElements.UIDocument[] documents = Resources.FindObjectsOfTypeAll<UnityEngine.UIElements.UIDocument>();
                output.AppendLine("LOADED UI DOCUMENTS " + documents.Length);
                // Both budgets are shared across all documents: 4500 visited nodes in total and
                // 220 printed nodes in total.
                int totalNodes = 4500;
                int reportedNodes = 0;
                foreach (UnityEngine.UIElements.UIDocument document in documents)
                {
                    if (totalNodes <= 0 || reportedNodes >= 220 || output.Length >= Limit) break;
                    if (document == null || !document.gameObject.scene.IsValid() || !document.gameObject.activeInHierarchy) continue;
                    UnityEngine.UIElements.VisualElement root = document.rootVisualElement;
                    // A root without a panel is not attached to a rendering panel, so its layout
                    // bounds are not meaningful.
                    if (root == null || root.panel == null) continue;
                    string sortOrder = document.panelSettings == null ? "none" : document.panelSettings.sortingOrder.ToString(CultureInfo.InvariantCulture);
                    output.AppendLine("DOCUMENT " + document.gameObject.name + " sorting=" + sortOrder + " root=" + SafeString(root.name));

                    // An explicit stack replaces recursion. Each entry pairs an element with its
                    // depth below the document root.
                    Stack<KeyValuePair<UnityEngine.UIElements.VisualElement, int>> stack = new Stack<KeyValuePair<UnityEngine.UIElements.VisualElement, int>>();
                    stack.Push(new KeyValuePair<UnityEngine.UIElements.VisualElement, int>(root, 0));
                    // The post-decrement spends budget on every popped element, including hidden
                    // ones. With totalNodes at 1, the test passes and leaves 0; the next test
                    // fails and leaves -1, and the outer check then stops the remaining documents.
                    while (stack.Count > 0 && totalNodes-- > 0 && reportedNodes < 220 && output.Length < Limit)
                    {
                        KeyValuePair<UnityEngine.UIElements.VisualElement, int> item = stack.Pop();
                        UnityEngine.UIElements.VisualElement element = item.Key;
                        // Skipping before the children are pushed prunes the entire subtree of a
                        // hidden, non-displayed or near-transparent element.
                        if (element == null || element.resolvedStyle.display == UnityEngine.UIElements.DisplayStyle.None || element.resolvedStyle.visibility == UnityEngine.UIElements.Visibility.Hidden || element.resolvedStyle.opacity <= 0.01f) continue;
                        string name = element.name ?? "";
                        string classes = string.Join(",", element.GetClasses().Take(8).ToArray());
                        string text = (element as UnityEngine.UIElements.TextElement)?.text ?? "";
                        // The name and the first eight classes are matched case-insensitively by
                        // substring, so "RewardPopupPanel" counts as semantic.
                        bool semantic = HasToken(name + " " + classes, "notification", "toast", "popup", "banner", "reward", "achievement", "alert");
                        Rect bounds;
                        bool hasBounds = GetScreenBounds(root, element, out bounds);
                        // The geometric test looks for boxes near the top-right, measured from the
                        // root's top edge. On a 1920x1080 screen this means xMax of at least
                        // 1382.4, yMin below 453.6, width between 8 and 1632 and height between 6
                        // and 540.
                        bool geometricCandidate = hasBounds && bounds.xMax >= Screen.width * 0.72f && bounds.yMin < Screen.height * 0.42f &&
                            bounds.yMax >= 0f && bounds.width > 8f && bounds.width < Screen.width * 0.85f && bounds.height > 6f && bounds.height < Screen.height * 0.5f;
                        if (semantic || geometricCandidate)
                        {
                            string boundsText = hasBounds ? bounds.x.ToString("F0", CultureInfo.InvariantCulture) + "," + bounds.y.ToString("F0", CultureInfo.InvariantCulture) + "," + bounds.width.ToString("F0", CultureInfo.InvariantCulture) + "," + bounds.height.ToString("F0", CultureInfo.InvariantCulture) : "?";
                            output.AppendLine("  UI depth=" + item.Value + " type=" + element.GetType().Name + " name=" + SafeString(name) + " classes=" + SafeString(classes) + " rect=" + boundsText + " text=" + SafeString(text));
                            reportedNodes++;
                        }
                        // Children are pushed in reverse so they pop in document order, which
                        // gives a pre-order walk.
                        for (int index = element.childCount - 1; index >= 0; index--) stack.Push(new KeyValuePair<UnityEngine.UIElements.VisualElement, int>(element.ElementAt(index), item.Value + 1));
                    }
                }
                output.AppendLine("UI nodes recorded: " + reportedNodes);
            }
            catch (Exception failure)
            {
                // Any failure ends the section at that point; lines already appended stay in the
                // report.
                output.AppendLine("Notification UI snapshot failed: " + failure);
            }
            output.AppendLine();
        }

        /// <summary>
        /// Maps an element's worldBound to screen pixels by scaling its offset from the root's
        /// worldBound, which treats the root as filling the screen. For example, a 960x540 root on
        /// a 1920x1080 screen gives a scale of 2, so an element at (800,20) sized 100x30 maps to
        /// (1600,40,200,60). Zero-size rects return false.
        /// </summary>
        private static bool GetScreenBounds(UnityEngine.UIElements.VisualElement root, UnityEngine.UIElements.VisualElement element, out Rect bounds)
        {
            bounds = default(Rect);
            Rect rootBounds = root.worldBound;
            Rect elementBounds = element.worldBound;
            if (rootBounds.width <= 0f || rootBounds.height <= 0f || elementBounds.width <= 0f || elementBounds.height <= 0f) return false;
            float scaleX = Screen.width / rootBounds.width;
            float scaleY = Screen.height / rootBounds.height;
            bounds = new Rect((elementBounds.xMin - rootBounds.xMin) * scaleX, (elementBounds.yMin - rootBounds.yMin) * scaleY, elementBounds.width * scaleX, elementBounds.height * scaleY);
            return !float.IsNaN(bounds.x) && !float.IsNaN(bounds.y);
        }

        private static string DescribeParents(Transform child)
        {
            List<string> names = new List<string>(6);
            // Collects at most seven names, starting with the child itself and moving up through
            // its parents.
            for (int depth = 0; child != null && depth < 7; depth++, child = child.parent) names.Add(child.name);
            return string.Join(" <- ", names.ToArray());
        }

        private static void AppendGameTypes(StringBuilder output)
        {
            output.AppendLine("=== Quest/Mission-related game types ===");
            Type[] types;
            // GetTypes throws ReflectionTypeLoadException when some types fail to load. The catch
            // keeps the loaded subset and drops the null entries.
            try { types = typeof(FirstPersonController).Assembly.GetTypes(); }
            catch (ReflectionTypeLoadException loading) { types = loading.Types.Where(type => type != null).ToArray(); }

            // A type is selected when its name contains quest, mission or daily, or when it has a
            // field named like a daily quest or daily mission. Results are ordered by simple name.
            foreach (Type type in types.Where(type => type != null && (Matches(type.Name) || ContainsDailyMember(type))).OrderBy(type => type.Name))
            {
                // The Limit check runs once per type, and returning here ends the whole types
                // section.
                if (output.Length >= Limit) return;
                output.AppendLine("TYPE: " + type.FullName + " : " + (type.BaseType == null ? "<none>" : type.BaseType.Name));
                FieldInfo[] fields;
                PropertyInfo[] properties;
                MethodInfo[] methods;
                try
                {
                    // DeclaredOnly keeps inherited members from being repeated under every derived
                    // type.
                    fields = type.GetFields(Flags | BindingFlags.DeclaredOnly);
                    properties = type.GetProperties(Flags | BindingFlags.DeclaredOnly);
                    methods = type.GetMethods(Flags | BindingFlags.DeclaredOnly);
                }
                catch (Exception failure)
                {
                    output.AppendLine("  Reflection error: " + failure.GetType().Name);
                    continue;
                }
                foreach (FieldInfo field in fields.Take(90)) output.AppendLine("  FIELD " + (field.IsStatic ? "static " : "") + DescribeType(field.FieldType) + " " + field.Name);
                // Indexed properties are skipped, and only the first 60 properties are considered.
                foreach (PropertyInfo property in properties.Take(60)) if (property.GetIndexParameters().Length == 0) output.AppendLine("  PROPERTY " + DescribeType(property.PropertyType) + " " + property.Name);
                foreach (MethodInfo method in methods.Where(m => HasToken(m.Name, "daily", "quest", "mission", "progress", "refresh", "complete", "load", "save", "update")).Take(45))
                {
                    string parameters;
                    try { parameters = string.Join(", ", method.GetParameters().Select(p => DescribeType(p.ParameterType) + " " + p.Name).ToArray()); }
                    catch { parameters = "?"; }
                    output.AppendLine("  METHOD " + DescribeType(method.ReturnType) + " " + method.Name + "(" + parameters + ")");
                }

                // Static state is read only for types with manager-like names. ScriptableObject
                // types are excluded.
                if (HasToken(type.Name, "manager", "tracker", "system", "progress", "controller") && !typeof(ScriptableObject).IsAssignableFrom(type))
                {
                    int staticStates = 0;
                    foreach (FieldInfo field in fields)
                    {
                        // A static field qualifies when its name matches at least one state-like
                        // token and none of database, definition or template.
                        if (!field.IsStatic || !HasToken(field.Name, "instance", "daily", "quest", "mission", "progress", "active", "current", "player") || HasToken(field.Name, "database", "definition", "template")) continue;
                        // A null target reads the static field. A read failure becomes null, and
                        // the field is skipped.
                        object value = SafeGet(field, null);
                        if (value == null) continue;
                        output.AppendLine("  STATIC STATE " + field.Name);
                        // Each static field gets its own visited set, so an object reachable from
                        // two statics is printed under both.
                        DumpObject(output, "  " + type.Name + "." + field.Name, value, 0, new HashSet<object>(ReferenceComparer.Instance), 0);
                        // At most four non-null static states are dumped per type.
                        if (++staticStates >= 4 || output.Length >= Limit) break;
                    }
                }
                output.AppendLine();
            }
        }

        private static void AppendMissionMenu(StringBuilder output)
        {
            output.AppendLine("=== Live GlobalMissionMenu data ===");
            GlobalMissionMenu menu = GlobalMissionMenu.Instance;
            if (menu == null)
            {
                output.AppendLine("No GlobalMissionMenu instance. Open Missions -> Daily and try again.");
                return;
            }
            // A single visited set covers the whole menu dump, so a shared object is expanded only
            // at its first path.
            HashSet<object> visited = new HashSet<object>(ReferenceComparer.Instance);
            DumpObject(output, "GlobalMissionMenu", menu, 0, visited, 0);
            output.AppendLine();

            output.AppendLine("=== UI Toolkit mission labels ===");
            List<UnityEngine.UIElements.VisualElement> roots = new List<UnityEngine.UIElements.VisualElement>();
            // Includes fields from up to six base types. Any VisualElement or UIDocument root
            // found becomes a tree to print.
            foreach (FieldInfo field in GetAllFields(menu.GetType()))
            {
                if (field.IsStatic) continue;
                object value = SafeGet(field, menu);
                UnityEngine.UIElements.VisualElement element = value as UnityEngine.UIElements.VisualElement;
                if (element != null && !roots.Contains(element)) roots.Add(element);
                UnityEngine.UIElements.UIDocument document = value as UnityEngine.UIElements.UIDocument;
                if (document != null && document.rootVisualElement != null && !roots.Contains(document.rootVisualElement)) roots.Add(document.rootVisualElement);
            }
            if (roots.Count == 0) output.AppendLine("No direct VisualElement/UIDocument fields found on GlobalMissionMenu.");
            int total = 0;
            // The node total is passed by ref, so its 300-node budget covers the first five roots
            // combined rather than each root separately.
            foreach (UnityEngine.UIElements.VisualElement root in roots.Take(5)) DumpVisualTree(output, root, 0, ref total);
        }

        /// <summary>
        /// Recursive reflection dump. The nodes argument is a rough position-based budget rather
        /// than a running count: item 5 of a list reached with nodes 0 receives nodes 6, and any
        /// call arriving with more than 80 returns at once.
        /// </summary>
        private static void DumpObject(StringBuilder output, string path, object value, int depth, HashSet<object> visited, int nodes)
        {
            if (value == null || depth > 3 || nodes > 80 || output.Length >= Limit) return;
            Type type = value.GetType();
            output.AppendLine(path + " : " + DescribeType(type));
            // Simple values are printed inline and never recursed into.
            if (IsSimple(type)) { output.AppendLine("    VALUE = " + SafeString(value)); return; }
            // Reference objects are tracked by identity to stop cycles. Value types are not
            // tracked, because boxing produces a new object on each read.
            if (!type.IsValueType && !visited.Add(value)) return;

            IEnumerable enumerable = value as IEnumerable;
            // Strings are IEnumerable too, so they are excluded from being enumerated as
            // characters.
            if (enumerable != null && !(value is string))
            {
                try
                {
                    int index = 0;
                    foreach (object item in enumerable)
                    {
                        // Only the first 12 entries are dumped. The marker line is written when a
                        // thirteenth entry exists.
                        if (index >= 12) { output.AppendLine("  [remaining entries omitted]"); break; }
                        DumpObject(output, path + "[" + index + "]", item, depth + 1, visited, nodes + index + 1);
                        index++;
                    }
                }
                catch (Exception failure) { output.AppendLine("  Enumeration error: " + failure.GetType().Name); }
                return;
            }

            int fieldCount = 0;
            foreach (FieldInfo field in GetAllFields(type))
            {
                if (field.IsStatic) continue;
                // The counter increments before the null check, so null fields also count toward
                // the 55-field cap.
                if (++fieldCount > 55) break;
                object child = SafeGet(field, value);
                if (child == null) continue;
                string childPath = path + "." + field.Name;
                Type childType = child.GetType();
                if (IsSimple(childType))
                {
                    output.AppendLine("  " + childPath + " = " + SafeString(child));
                    continue;
                }
                // Unity objects other than the menu, ScriptableObjects and VisualElements print
                // only their type, so scene objects are not walked field by field.
                if (child is UnityEngine.Object && !(child is GlobalMissionMenu) && !(child is UnityEngine.ScriptableObject) && !(child is UnityEngine.UIElements.VisualElement))
                {
                    output.AppendLine("  " + childPath + " : " + DescribeType(childType));
                    continue;
                }
                UnityEngine.UIElements.VisualElement element = child as UnityEngine.UIElements.VisualElement;
                if (element != null)
                {
                    UnityEngine.UIElements.TextElement text = element as UnityEngine.UIElements.TextElement;
                    output.AppendLine("  " + childPath + " : VisualElement (" + (text == null ? "" : "text=" + SafeString(text.text)) + ")");
                    continue;
                }
                if (child is UnityEngine.ScriptableObject)
                {
                    output.AppendLine("  " + childPath + " : ScriptableObject " + DescribeType(childType));
                    continue;
                }
                // The dump recurses only into fields judged relevant, and only below depth 3.
                // Every other object prints its type name alone.
                if (IsRelevant(field.Name, childType) && depth < 3) DumpObject(output, childPath, child, depth + 1, visited, nodes + fieldCount);
                else output.AppendLine("  " + childPath + " : " + DescribeType(childType));
                if (output.Length >= Limit) return;
            }
        }

        private static void DumpVisualTree(StringBuilder output, UnityEngine.UIElements.VisualElement element, int depth, ref int total)
        {
            // The pre-increment counts each visited element, so the 300th element is still printed
            // and the next one stops the walk. Depth is limited to 8 below the starting root.
            if (element == null || depth > 8 || ++total > 300 || output.Length >= Limit) return;
            UnityEngine.UIElements.TextElement text = element as UnityEngine.UIElements.TextElement;
            UnityEngine.UIElements.ProgressBar progress = element as UnityEngine.UIElements.ProgressBar;
            string textPart = text == null ? "" : " text=" + SafeString(text.text);
            string progressPart = progress == null ? "" : " progress=" + progress.value.ToString(CultureInfo.InvariantCulture) + " low=" + progress.lowValue.ToString(CultureInfo.InvariantCulture) + " high=" + progress.highValue.ToString(CultureInfo.InvariantCulture);
            output.AppendLine(new string(' ', depth * 2) + DescribeType(element.GetType()) + " name=" + SafeString(element.name) + textPart + progressPart);
            // At most 60 children are visited per element.
            int childCount = Math.Min(element.childCount, 60);
            for (int index = 0; index < childCount; index++) { if (total >= 300 || output.Length >= Limit) break; DumpVisualTree(output, element.ElementAt(index), depth + 1, ref total); }
        }

        /// <summary>
        /// A lazy iterator over the type and up to six base types. A level whose GetFields throws
        /// contributes no fields, and the walk continues to its base type.
        /// </summary>
        private static IEnumerable<FieldInfo> GetAllFields(Type type)
        {
            for (int depth = 0; type != null && depth < 7; depth++, type = type.BaseType)
            {
                FieldInfo[] fields;
                try { fields = type.GetFields(Flags | BindingFlags.DeclaredOnly); }
                catch { fields = new FieldInfo[0]; }
                foreach (FieldInfo field in fields) yield return field;
            }
        }

        private static object SafeGet(FieldInfo field, object value)
        {
            try { return field.GetValue(value); }
            catch { return null; }
        }

        private static bool ContainsDailyMember(Type type)
        {
            try
            {
                // Without DeclaredOnly, the search also sees fields that reflection exposes from
                // base types. Any exception means the type is not selected.
                return type.GetFields(Flags).Any(f => HasToken(f.Name, "dailyquest", "dailymission"));
            }
            catch { return false; }
        }

        private static bool Matches(string name) { return HasToken(name, "quest", "mission", "daily"); }

        /// <summary>
        /// A field is relevant by its name tokens, by its runtime type name matching quest, mission
        /// or daily, or by its type implementing IList.
        /// </summary>
        private static bool IsRelevant(string name, Type type)
        {
            return HasToken(name, "quest", "mission", "daily", "progress", "active", "current", "entry", "entries", "task", "objective", "data", "list", "items") ||
                Matches(type.Name) || typeof(IList).IsAssignableFrom(type);
        }

        /// <summary>
        /// Only primitives, enums, strings, decimal and DateTime count as simple. Other structs,
        /// such as vectors, are dumped field by field.
        /// </summary>
        private static bool IsSimple(Type type)
        {
            return type.IsPrimitive || type.IsEnum || type == typeof(string) || type == typeof(decimal) || type == typeof(DateTime);
        }

        private static bool HasToken(string value, params string[] tokens)
        {
            // Matching is a case-insensitive substring test, so "quest" also matches "Request". A
            // null value never matches.
            foreach (string token in tokens) if (value != null && value.IndexOf(token, StringComparison.OrdinalIgnoreCase) >= 0) return true;
            return false;
        }

        /// <summary>
        /// FullName can be null, for example for generic parameters, so the simple name is used as
        /// a fallback.
        /// </summary>
        private static string DescribeType(Type type) { return type == null ? "?" : type.FullName ?? type.Name; }

        /// <summary>
        /// Formats with the invariant culture and flattens line breaks so each value stays on one
        /// report line. Text longer than 150 characters is cut to 150 and followed by "...".
        /// </summary>
        private static string SafeString(object value)
        {
            if (value == null) return "<null>";
            string text;
            try { text = Convert.ToString(value, CultureInfo.InvariantCulture); }
            catch { return "<format-error>"; }
            if (text == null) return "<null>";
            text = text.Replace("\r", " ").Replace("\n", " ");
            return text.Length <= 150 ? text : text.Substring(0, 150) + "...";
        }

        /// <summary>
        /// Compares objects by reference. RuntimeHelpers.GetHashCode ignores overridden Equals and
        /// GetHashCode, so objects that compare equal by value are still tracked separately.
        /// </summary>
        private sealed class ReferenceComparer : IEqualityComparer<object>
        {
            public static readonly ReferenceComparer Instance = new ReferenceComparer();
            public bool Equals(object x, object y) { return x == y; }
            public int GetHashCode(object obj) { return RuntimeHelpers.GetHashCode(obj); }
        }
    }
}
