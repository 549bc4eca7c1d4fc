/*
 * Stand-in for the Jötunn modding library, which no registry serves. Only what the mod calls: the
 * GUI manager's front canvas, its Create* helpers that build named UI game objects, and its input
 * block, which it records; and the command manager, which keeps custom console commands and
 * registers each one with the game's Terminal so that typing its name runs it.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Jotunn.Entities;
using UnityEngine;
using UnityEngine.UI;

namespace Jotunn.Entities
{
    public abstract class ConsoleCommand
    {
        public abstract string Name { get; }
        public abstract string Help { get; }
        public abstract void Run(string[] args, Terminal context);
        public virtual List<string> CommandOptionList() => new List<string>();
    }
}

namespace Jotunn.Managers
{
    public sealed class CommandManager
    {
        private static CommandManager? _instance;
        private readonly List<ConsoleCommand> _commands = new List<ConsoleCommand>();

        public static CommandManager Instance => _instance ??= new CommandManager();

        public ReadOnlyCollection<ConsoleCommand> CustomCommands => _commands.AsReadOnly();

        /// <summary>The command runs with the typed words after its name as its arguments.</summary>
        public void AddConsoleCommand(ConsoleCommand command)
        {
            _commands.Add(command);
            new Terminal.ConsoleCommand(command.Name, command.Help,
                args => command.Run(args.Args.Skip(1).ToArray(), args.Context));
        }
    }

    /// <summary>Builds plain UI objects parented and placed as asked; the front canvas spans the screen.</summary>
    public sealed class GUIManager
    {
        private static GUIManager? _instance;

        private GUIManager()
        {
            CustomGUIFront = new GameObject("CustomGUIFront", typeof(RectTransform));
            ((RectTransform)CustomGUIFront.transform).sizeDelta = new Vector2(1920f, 1080f);
        }

        public static GUIManager Instance => _instance ??= new GUIManager();
        public static GameObject? CustomGUIFront { get; private set; }

        /// <summary>True while a block asked for through BlockInput is in force.</summary>
        public static bool InputBlocked { get; private set; }

        /// <summary>
        /// A bare named font, where Jötunn hands back the game's own font asset.
        /// </summary>
        public Font AveriaSerifBold { get; } = new Font("AveriaSerifLibre-Bold");

        public static void BlockInput(bool state) { InputBlocked = state; }

        public GameObject CreateButton(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 position, float width = 150f, float height = 40f)
        {
            GameObject button = Create(text, parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Button));
            Create("Text", button.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f, typeof(Text))
                .GetComponent<Text>().text = text;
            return button;
        }

        public GameObject CreateInputField(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            InputField.ContentType contentType = InputField.ContentType.Standard, string placeholderText = "",
            int fontSize = 16, float width = 150f, float height = 30f)
        {
            // fontSize is ignored here and in CreateDropDown, while Jötunn applies it to the text
            // the control shows.
            GameObject field = Create("InputField", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(InputField));
            field.GetComponent<InputField>().contentType = contentType;
            Create("Placeholder", field.transform, Vector2.zero, Vector2.one, Vector2.zero, 0f, 0f, typeof(Text))
                .GetComponent<Text>().text = placeholderText;
            return field;
        }

        public GameObject CreateWoodpanel(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            float width = 0f, float height = 0f, bool draggable = true)
        {
            // The draggable argument is ignored here, so no panel can be dragged, unlike Jötunn,
            // which adds a drag handler when it is true.
            return Create("Woodpanel", parent, anchorMin, anchorMax, position, width, height, typeof(Image));
        }

        public GameObject CreateText(string text, Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            Font font, int fontSize, Color color, bool outline, Color outlineColor, float width, float height,
            bool addContentSizeFitter)
        {
            // Outline, outline colour and the content size fitter flag are ignored in this stub,
            // unlike Jötunn, which adds those components when asked.
            GameObject label = Create("Text", parent, anchorMin, anchorMax, position, width, height, typeof(Text));
            Text component = label.GetComponent<Text>();
            component.text = text;
            component.font = font;
            component.fontSize = fontSize;
            component.color = color;
            return label;
        }

        public GameObject CreateDropDown(Transform parent, Vector2 anchorMin, Vector2 anchorMax, Vector2 position,
            int fontSize = 16, float width = 150f, float height = 30f)
        {
            return Create("Dropdown", parent, anchorMin, anchorMax, position, width, height, typeof(Image), typeof(Dropdown));
        }

        public GameObject CreateToggle(Transform parent, float width, float height)
        {
            return Create("Toggle", parent, new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), Vector2.zero, width, height, typeof(Toggle));
        }

        private static GameObject Create(string name, Transform parent, Vector2 anchorMin, Vector2 anchorMax,
            Vector2 position, float width, float height, params System.Type[] components)
        {
            GameObject go = new GameObject(name, new[] { typeof(RectTransform) }.Concat(components).ToArray());
            go.transform.SetParent(parent, false);
            RectTransform rect = (RectTransform)go.transform;
            rect.anchorMin = anchorMin;
            rect.anchorMax = anchorMax;
            rect.anchoredPosition = position;
            rect.sizeDelta = new Vector2(width, height);
            return go;
        }
    }
}
