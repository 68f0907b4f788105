// Stand-in for the game's UI (RoR2.UI): the pause screen with its exit button, tooltips and localized
// labels. HostScreen is stand-in only: the host's eyes and hands on whatever is shown.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace RoR2.UI
{
    public class TooltipProvider : MonoBehaviour
    {
        public Color titleColor;
        public Color bodyColor;
        public string titleToken;
        public string bodyToken;
        public string overrideTitleText;
        public string overrideBodyText;

        public string titleText
        {
            get { return !string.IsNullOrEmpty(overrideTitleText) ? overrideTitleText : Language.GetString(titleToken); }
        }
    }

    public class LanguageTextMeshController : MonoBehaviour
    {
        public string token;

        private void Start()
        {
            TextMeshProUGUI label = GetComponent<TextMeshProUGUI>();
            if (label != null)
            {
                label.text = Language.GetString(token);
            }
        }
    }

    public class PauseScreenController : MonoBehaviour
    {
        public RectTransform rootPanel;
        public RectTransform mainPanel;
        public RectTransform pausePanel;
        public RectTransform gameMenuPanel;
        public GameObject exitGameButton;
        private GameObject submenuObject;

        /// <summary>Stand-in only: the host opens the pause menu (any open one closes first).</summary>
        public static PauseScreenController Open()
        {
            foreach (PauseScreenController open in FindObjectsOfType<PauseScreenController>())
            {
                DestroyImmediate(open.gameObject);
            }
            return new GameObject("PauseScreen", typeof(RectTransform)).AddComponent<PauseScreenController>();
        }

        /// <summary>
        /// This stub builds the panels, the title label and the resume and quit buttons in code
        /// when it wakes. In the game, these objects come already laid out in the pause screen
        /// prefab and are assigned to these fields, rather than being created by Awake.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private void Awake()
        {
            rootPanel = Panel("RootPanel", transform);
            mainPanel = Panel("MainPanel", rootPanel);
            pausePanel = Panel("PausePanel", mainPanel);
            Label(pausePanel, "PAUSE_TITLE");
            gameMenuPanel = Panel("GameMenuPanel", mainPanel);
            MenuButton("PAUSE_RESUME").onClick.AddListener(() => Destroy(gameObject));
            Button exit = MenuButton("PAUSE_QUIT_TO_MENU");
            exit.onClick.AddListener(() =>
            {
                Destroy(gameObject);
                Session.EndRun();
            });
            exitGameButton = exit.gameObject;
        }

        private void Update()
        {
            // Once the submenu is gone the main panel shows again.
            if (submenuObject == null && !mainPanel.gameObject.activeSelf)
            {
                mainPanel.gameObject.SetActive(true);
                pausePanel.gameObject.SetActive(true);
            }
        }

        private static RectTransform Panel(string name, Transform parent)
        {
            RectTransform panel = (RectTransform)new GameObject(name, typeof(RectTransform)).transform;
            panel.SetParent(parent, false);
            return panel;
        }

        private static void Label(Transform parent, string token)
        {
            RectTransform rt = Panel("Label", parent);
            rt.gameObject.AddComponent<TextMeshProUGUI>().text = Language.GetString(token);
            rt.gameObject.AddComponent<LanguageTextMeshController>().token = token;
        }

        private Button MenuButton(string token)
        {
            RectTransform rt = Panel("Button " + token, gameMenuPanel);
            rt.gameObject.AddComponent<Image>();
            Button button = rt.gameObject.AddComponent<Button>();
            Label(rt, token);
            return button;
        }
    }

    /// <summary>Stand-in only: prints what is shown and clicks on it, as a player would.</summary>
    public static class HostScreen
    {
        private class Element
        {
            public GameObject go;
            public string label;
            public string line;
        }

        public static string Show()
        {
            return string.Join(Environment.NewLine, Elements().Select(e => e.line));
        }

        /// <summary>Clicks the first shown button or cell whose label (or item name) is the text, else the
        /// first that starts with it; false when none is shown.</summary>
        public static bool Click(string text, bool right, bool shift, bool ctrl)
        {
            List<Element> buttons = Elements().Where(e => e.label != null).ToList();
            Element target = buttons.FirstOrDefault(e => e.label == text) ?? buttons.FirstOrDefault(e => e.label.StartsWith(text, StringComparison.Ordinal));
            if (target == null)
            {
                return false;
            }
            Input.Hold(KeyCode.LeftShift, shift);
            Input.Hold(KeyCode.LeftControl, ctrl);
            PointerEventData data = new PointerEventData();
            data.button = right ? PointerEventData.InputButton.Right : PointerEventData.InputButton.Left;
            foreach (IPointerClickHandler handler in target.go.GetComponents<IPointerClickHandler>())
            {
                handler.OnPointerClick(data);
            }
            Input.Hold(KeyCode.LeftShift, false);
            Input.Hold(KeyCode.LeftControl, false);
            return true;
        }

        private static List<Element> Elements()
        {
            List<Element> found = new List<Element>();
            foreach (GameObject root in Engine.Roots())
            {
                Collect(root, found);
            }
            return found;
        }

        private static void Collect(GameObject go, List<Element> found)
        {
            if (!go.activeInHierarchy)
            {
                return;
            }
            List<string> texts = go.GetComponentsInChildren<TextMeshProUGUI>(false).Select(t => Plain(t.text)).Where(t => t.Length > 0).ToList();
            if (go.GetComponent<Button>() != null)
            {
                Element element = new Element();
                element.go = go;
                TooltipProvider tooltip = go.GetComponent<TooltipProvider>();
                if (tooltip != null)
                {
                    element.label = tooltip.titleText;
                    texts.Remove(element.label);
                    element.line = "{" + string.Join(" ", new[] { element.label }.Concat(texts)) + "}";
                }
                else
                {
                    element.label = string.Join(" ", texts);
                    element.line = "[" + element.label + "]";
                }
                found.Add(element);
                return;
            }
            TextMeshProUGUI own = go.GetComponent<TextMeshProUGUI>();
            if (own != null && Plain(own.text).Length > 0)
            {
                Element element = new Element();
                element.line = Plain(own.text);
                found.Add(element);
            }
            for (int i = 0; i < go.transform.childCount; i++)
            {
                Collect(go.transform.GetChild(i).gameObject, found);
            }
        }

        private static string Plain(string text)
        {
            return Regex.Replace(text ?? "", "<[^>]*>", "").Trim();
        }
    }
}
